// Starts the release-server stand-in (see ReleaseServer.cs) from the command line:
//   dotnet run --project stubs/UpdateServer -- <folder> <port> [package.zip version notes]
// With a package it first publishes it (signed manifest.json) into the folder.
using System;
using System.IO;

namespace UpdateServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : "releases";
            int port = args.Length > 1 ? int.Parse(args[1]) : 8443;
            using (var server = new ReleaseServer(root, port))
            {
                if (args.Length > 3)
                {
                    string key = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dev-private-key.xml"));
                    server.Publish(args[2], args[3], args.Length > 4 ? args[4] : null, key);
                }
                Console.WriteLine("UpdateServer: " + server.ManifestUrl + " (certificate " + server.CertificatePath + ", "
                    + server.Certificate.Thumbprint + "); Enter stops it.");
                Console.ReadLine();
            }
        }
    }
}
