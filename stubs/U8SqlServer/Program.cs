// Starts the SQL Server stand-in (see TdsServer.cs) from the command line:
//   dotnet run --project stubs/U8SqlServer -- [data.json] [port]
using System;
using System.IO;

namespace U8SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample-data.json");
            int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
            using (var server = new TdsServer(dataFile, port))
            {
                Console.WriteLine("U8SqlServer listening on 127.0.0.1," + server.Port + " (" + dataFile + "); Enter stops it.");
                Console.ReadLine();
            }
        }
    }
}
