// Stand-in for the SMTP server the service sends its mail through (SMTP_HOST_SERVER "host:port"):
// a loopback server that answers the SMTP dialogue of a client and stores each message it
// receives, as sent (headers and body), in a file of its own <folder>/<guid>.eml. It relays nothing.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SmtpStandIn
{
    public sealed class SmtpSink : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _folder;

        /// <summary>Listens on pHost:pPort (port 0: any free port, see Port) and stores into pFolder.</summary>
        public SmtpSink(string pHost, int pPort, string pFolder)
        {
            _folder = pFolder;
            Directory.CreateDirectory(pFolder);
            _listener = new TcpListener(IPAddress.Parse(pHost), pPort);
            _listener.Start();
            new Thread(_Accept) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        /// <summary>Keeps the calling thread serving until the process ends.</summary>
        public void Wait()
        {
            Thread.Sleep(Timeout.Infinite);
        }

        private void _Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => _Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void _Serve(TcpClient pClient)
        {
            using (pClient)
            using (NetworkStream stream = pClient.GetStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
            using (StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                writer.WriteLine("220 localhost SMTP sink");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                    if (verb == "EHLO" || verb == "HELO")
                        writer.WriteLine("250 localhost");
                    else if (verb == "DATA")
                    {
                        writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                        StringBuilder message = new StringBuilder();
                        while ((line = reader.ReadLine()) != null && line != ".")
                            message.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                        File.WriteAllText(Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".eml"), message.ToString());
                        writer.WriteLine("250 OK");
                    }
                    else if (verb == "QUIT")
                    {
                        writer.WriteLine("221 Bye");
                        return;
                    }
                    else
                        writer.WriteLine("250 OK");
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
