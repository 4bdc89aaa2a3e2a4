// Stand-in for the picture blog http://sampleblog.example and its picture host
// https://images.sampleblog.example, which can't be reached here. It is an HTTP proxy on 127.0.0.1
// that serves both from a site folder, so the spider runs unchanged with HTTP_PROXY, HTTPS_PROXY and
// SSL_CERT_FILE pointing at it.
// Usage: SampleBlog PORT SITE_FOLDER CERTIFICATE.pem
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SampleBlog
{
    internal class Program
    {
        private static string siteDirectory;
        private static X509Certificate2 certificate;

        private static void Main(string[] args)
        {
            siteDirectory = args[1];
            var request = new CertificateRequest("CN=images.sampleblog.example", ECDsa.Create(), HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("images.sampleblog.example");
            request.CertificateExtensions.Add(names.Build());
            certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            File.WriteAllText(args[2], certificate.ExportCertificatePem());
            Console.WriteLine("Sample blog proxy on 127.0.0.1:" + args[0]);
            while (true)
            {
                new Thread(Serve).Start(listener.AcceptTcpClient());
            }
        }

        // Serves one connection: a plain request for the blog, or a CONNECT tunnel to the picture host
        // with one request inside it. Each answer closes its connection.
        private static void Serve(object obj)
        {
            using (var client = (TcpClient)obj)
            {
                try
                {
                    Stream stream = client.GetStream();
                    string[] requestLine = ReadHead(stream);
                    if (requestLine[0] == "CONNECT" && requestLine[1] == "images.sampleblog.example:443")
                    {
                        Write(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
                        var sslStream = new SslStream(stream);
                        sslStream.AuthenticateAsServer(certificate);
                        Answer(sslStream, Path.Combine(siteDirectory, "images"), ReadHead(sslStream)[1]);
                    }
                    else if (requestLine[1].StartsWith("http://sampleblog.example/"))
                    {
                        Answer(stream, siteDirectory, requestLine[1].Substring("http://sampleblog.example".Length));
                    }
                    else
                    {
                        Answer(stream, siteDirectory, string.Empty);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Connection dropped: " + e.Message);
                }
            }
        }

        // Reads the request line and the headers, and returns the request line's parts.
        private static string[] ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b == -1)
                {
                    throw new IOException("connection closed in the request head");
                }
                head.Append((char)b);
            }
            return head.ToString().Split(' ');
        }

        private static void Answer(Stream stream, string root, string path)
        {
            string file = Path.Combine(root, path.TrimStart('/'));
            if (!File.Exists(file))
            {
                Console.WriteLine("404 " + path);
                Write(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }
            byte[] body = File.ReadAllBytes(file);
            Write(stream, "HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(body, 0, body.Length);
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
