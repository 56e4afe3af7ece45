// Stand-in for the release server that the online update reads. Serves one folder over HTTPS on
// 127.0.0.1 with a self-signed certificate kept in that folder (server.pfx, made at the first start;
// server.cer is its public half to trust), and publishes a package zip by writing a
// signed manifest.json beside it (UpdateSignature.CreateSignedManifest with the development private
// key dev-private-key.xml, whose public half is 002's PublicKey.xml; a real release replaces both).
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using VisionBomTool.Update;

namespace UpdateServer
{
    public sealed class ReleaseServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _root;

        /// <summary>Serves root on 127.0.0.1; port 0 takes a free one (see Port).</summary>
        public ReleaseServer(string root, int port)
        {
            _root = Path.GetFullPath(root);
            Directory.CreateDirectory(_root);
            // A later start from the same folder serves the same certificate, so it is trusted once.
            string pfxPath = Path.Combine(_root, "server.pfx");
            Certificate = File.Exists(pfxPath) ? X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null) : null;
            if (Certificate == null || Certificate.NotAfter < DateTime.Now.AddDays(1))
            {
                using (RSA key = RSA.Create(2048))
                {
                    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var names = new SubjectAlternativeNameBuilder();
                    names.AddIpAddress(IPAddress.Loopback);
                    request.CertificateExtensions.Add(names.Build());
                    using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                    {
                        File.WriteAllBytes(pfxPath, created.Export(X509ContentType.Pfx));
                    }
                }
                Certificate = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null);
            }
            File.WriteAllText(CertificatePath, Certificate.ExportCertificatePem());
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        public int Port { get; }

        /// <summary>The self-signed certificate; whoever trusts the server trusts this one alone.</summary>
        public X509Certificate2 Certificate { get; }

        /// <summary>The certificate alone (PEM, no key), written into the folder for the program's machine to trust.</summary>
        public string CertificatePath => Path.Combine(_root, "server.cer");

        public string ManifestUrl => "https://127.0.0.1:" + Port + "/manifest.json";

        /// <summary>Copies the zip into the served folder and writes manifest.json signed for it.</summary>
        public ReleaseInfo Publish(string zipPath, string version, string notes, string privateKeyXml)
        {
            string name = Path.GetFileName(zipPath);
            string target = Path.Combine(_root, name);
            if (!string.Equals(Path.GetFullPath(zipPath), target, StringComparison.Ordinal)) File.Copy(zipPath, target, true);
            var release = new ReleaseInfo
            {
                Version = version,
                Package = name,
                Size = new FileInfo(target).Length,
                Sha256 = UpdateClient.Sha256File(target),
                Notes = notes
            };
            UpdateManifest manifest = UpdateSignature.CreateSignedManifest(release, null, "stable", 1, privateKeyXml);
            File.WriteAllBytes(Path.Combine(_root, "manifest.json"), UpdateClient.SerializeManifest(manifest));
            return release;
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        /// <summary>Answers one GET with the file under the root, or 404; then closes.</summary>
        private async Task Serve(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    await ssl.AuthenticateAsServerAsync(Certificate);
                    var head = new StringBuilder();
                    var buffer = new byte[1];
                    while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && await ssl.ReadAsync(buffer, 0, 1) == 1)
                    {
                        head.Append((char)buffer[0]);
                    }
                    string[] requestLine = head.ToString().Split(' ');
                    string relative = requestLine.Length > 1 ? Uri.UnescapeDataString(requestLine[1].Split('?')[0]).TrimStart('/') : "";
                    string path = Path.GetFullPath(Path.Combine(_root, relative));
                    bool found = requestLine[0] == "GET" && path.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(path)
                        && !path.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase); // the private key stays unserved
                    byte[] body = found ? File.ReadAllBytes(path) : Encoding.UTF8.GetBytes("not found");
                    string status = found ? "200 OK" : "404 Not Found";
                    byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/octet-stream\r\nContent-Length: "
                        + body.Length + "\r\nConnection: close\r\n\r\n");
                    await ssl.WriteAsync(header, 0, header.Length);
                    await ssl.WriteAsync(body, 0, body.Length);
                }
                catch (Exception)
                {
                    // a client that went away or refused the certificate
                }
            }
        }
    }
}
