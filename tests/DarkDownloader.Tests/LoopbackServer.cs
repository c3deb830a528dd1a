/*
 * Acts as a small test peer. A TcpListener on a free loopback port accepts connections on one
 * background thread and serves each connection on its own background thread, in HTTP or FTP mode
 * as chosen at construction. In HTTP mode it reads the request line and headers, records them,
 * then writes the whole file, a 206 slice or a 404, and closes. In FTP mode it answers a minimal
 * command loop and sends files over passive data connections. Every connection thread appends to
 * the recorded lists under one lock. Dispose stops the listener, which ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DarkDownloader.Tests
{
    /// <summary>
    /// Serves Files by path on 127.0.0.1, over HTTP (with ranges unless IgnoreRanges) or as a
    /// passive-mode FTP peer; keeps every request line and Range header it receives.
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly bool _ftp;

        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> RequestLines = new List<string>();
        public readonly List<string> Ranges = new List<string>();
        /// <summary>
        /// This must be set before the download starts, because it is read when each request is
        /// served.
        /// </summary>
        public bool IgnoreRanges;

        public LoopbackServer(bool ftp = false)
        {
            _ftp = ftp;
            _listener.Start();
            // Background threads keep a blocked accept or an open connection from holding the test
            // process open.
            Thread accepting = new Thread(Accept) { IsBackground = true };
            accepting.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public string Url(string path)
        {
            return String.Format("{0}://127.0.0.1:{1}/{2}", _ftp ? "ftp" : "http", Port, path);
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    // AutoFlush and CRLF line ends make each FTP reply reach the client as soon as
                    // it is written.
                    StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                    if (_ftp)
                    {
                        ServeFtp(reader, writer);
                    }
                    else
                    {
                        ServeHttp(reader, client.GetStream());
                    }
                }
                catch (Exception)
                {
                    // The downloader may close a response before reading it all; nothing on a
                    // connection's thread may end the test run.
                }
            }
        }

        private void Record(string requestLine, string range)
        {
            // Connections are served on separate threads, so both lists are guarded by the lock on
            // RequestLines.
            lock (RequestLines)
            {
                RequestLines.Add(requestLine);
                if (range != null)
                {
                    Ranges.Add(range);
                }
            }
        }

        private void ServeHttp(StreamReader reader, Stream stream)
        {
            string requestLine = reader.ReadLine();
            string range = null;
            string line;
            // Headers end at the blank line. IsNullOrEmpty also stops the loop if the client
            // closes the stream early.
            while (!String.IsNullOrEmpty(line = reader.ReadLine()))
            {
                if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                {
                    // Substring(6) drops "Range:", so "Range: bytes=1000-" is stored as
                    // "bytes=1000-".
                    range = line.Substring(6).Trim();
                }
            }
            Record(requestLine, range);

            // A proxied request names the absolute URL; its path is served all the same.
            string path = new Uri(new Uri("http://localhost/"), requestLine.Split(' ')[1]).AbsolutePath;
            byte[] body;
            string status = "200 OK";
            if (!Files.TryGetValue(path, out body))
            {
                status = "404 Not Found";
                body = new byte[0];
            }
            else if (range != null && !IgnoreRanges)
            {
                // Only the open-ended form "bytes=N-" is parsed, so "bytes=1000-" gives 1000.
                int from = Int32.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                // Content-Range rides inside the status text and becomes its own header line. For
                // 1000 of 4096 bytes it reads "bytes 1000-4095/4096", and the body is 3096 bytes.
                status = String.Format("206 Partial Content\r\nContent-Range: bytes {0}-{1}/{2}", from, body.Length - 1, body.Length);
                body = body[from..];
            }
            // Connection: close and the exact Content-Length mean one request per connection, and
            // the body ends where the client expects.
            byte[] head = Encoding.ASCII.GetBytes(String.Format("HTTP/1.1 {0}\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n", status, body.Length));
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }

        private void ServeFtp(StreamReader reader, StreamWriter writer)
        {
            TcpListener data = null;
            writer.WriteLine("220 Ready");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                Record(line, null);
                string[] parts = line.Split(' ', 2);
                // The argument gets exactly one leading slash, so "RETR file.bin" looks up
                // "/file.bin" as the keys are stored.
                string argument = parts.Length > 1 ? "/" + parts[1].TrimStart('/') : "";
                switch (parts[0].ToUpperInvariant())
                {
                    case "USER":
                        writer.WriteLine("331 Password required");
                        break;
                    case "PASS":
                        writer.WriteLine("230 Logged in");
                        break;
                    case "PWD":
                        writer.WriteLine("257 \"/\"");
                        break;
                    case "PASV":
                        data = new TcpListener(IPAddress.Loopback, 0);
                        data.Start();
                        int port = ((IPEndPoint)data.LocalEndpoint).Port;
                        // The port is sent as its high and low bytes. For example, 50000 becomes
                        // 195,80, because 195 times 256 plus 80 is 50000.
                        writer.WriteLine(String.Format("227 Entering Passive Mode (127,0,0,1,{0},{1})", port / 256, port % 256));
                        break;
                    case "RETR":
                        writer.WriteLine(String.Format("150 Opening data connection ({0} bytes)", Files[argument].Length));
                        try
                        {
                            // The transfer uses the listener opened by the latest PASV and accepts
                            // a single connection on it.
                            using (TcpClient transfer = data.AcceptTcpClient())
                            {
                                transfer.GetStream().Write(Files[argument], 0, Files[argument].Length);
                            }
                        }
                        catch (IOException)
                        {
                            // The size request closes its transfer early.
                        }
                        // The data listener is stopped after each RETR, so every transfer needs a
                        // new PASV.
                        data.Stop();
                        writer.WriteLine("226 Transfer complete");
                        break;
                    case "QUIT":
                        writer.WriteLine("221 Bye");
                        return;
                    // Any other command is accepted with a plain 200 reply.
                    default:
                        writer.WriteLine("200 OK");
                        break;
                }
            }
        }

        public void Dispose()
        {
            // Stopping the listener makes the pending AcceptTcpClient throw, which ends the Accept
            // loop through its catch.
            _listener.Stop();
        }
    }
}
