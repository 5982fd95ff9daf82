using System.Text;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Web;
using Serilog;

namespace VirtualZPLPrinterMacOS
{
    /// <summary>
    /// Answers GET and POST requests with the handler named by the path; anything else that comes
    /// on the socket is raw print data.
    /// </summary>
    class HttpServer
    {
        private static readonly Dictionary<int, string> StatusTexts = new Dictionary<int, string>
        {
            { 200, "OK" }, { 400, "Bad Request" }, { 404, "Not Found" }, { 500, "Internal Server Error" }
        };

        private readonly Dictionary<string, Func<HttpReqResp, int>> _handlers = new Dictionary<string, Func<HttpReqResp, int>>();
        private TcpListener? _listener;

        public int Port => _listener == null ? 0 : ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void AddHandler(string name, Func<HttpReqResp, int> handler)
        {
            _handlers[name] = handler;
        }

        /// <summary>
        /// Listens on the port (0: any free port); called again, it moves to the new port. False
        /// when the port cannot be opened, and the old one is kept.
        /// </summary>
        public bool Start(int port)
        {
            if (port != 0 && port == Port)
                return true;
            TcpListener listener = new TcpListener(IPAddress.Any, port);
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                Log.Error($"Could not listen on port {port}: {ex.Message}");
                return false;
            }

            TcpListener? old = _listener;
            _listener = listener;
            old?.Stop();
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
            return true;
        }

        private void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch
                {
                    return; // stopped
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte[] firstLine = ReadLine(stream);
                    string requestLine = Encoding.ASCII.GetString(firstLine).TrimEnd();
                    if (requestLine.StartsWith("GET ") || requestLine.StartsWith("POST "))
                    {
                        Answer(requestLine, stream);
                    }
                    else
                    {
                        MemoryStream data = new MemoryStream();
                        data.Write(firstLine, 0, firstLine.Length);
                        stream.CopyTo(data);
                        Print(data.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"On connection: {ex.Message}");
                }
            }
        }

        private void Answer(string requestLine, NetworkStream stream)
        {
            string url = requestLine.Split(' ')[1].TrimStart('/');
            int queryStart = url.IndexOf('?');
            string path = queryStart < 0 ? url : url.Substring(0, queryStart);
            string query = queryStart < 0 ? "" : url.Substring(queryStart + 1);

            NameValueCollection headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            string line;
            while ((line = Encoding.ASCII.GetString(ReadLine(stream)).TrimEnd()) != "")
            {
                int separator = line.IndexOf(':');
                if (separator > 0)
                    headers[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }

            MemoryStream body = new MemoryStream();
            int length = int.TryParse(headers["Content-Length"], out int contentLength) ? contentLength : 0;
            byte[] buffer = new byte[8192];
            int read;
            while (body.Length < length && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, length - body.Length))) > 0)
                body.Write(buffer, 0, read);
            body.Position = 0;

            HttpReqResp reqResp = new HttpReqResp(HttpUtility.UrlDecode(path), query, headers, body);
            int status = _handlers.TryGetValue(reqResp.ResourceFile, out var handler) ? handler(reqResp) : 404;

            StringBuilder head = new StringBuilder($"HTTP/1.1 {status} {(StatusTexts.TryGetValue(status, out string? text) ? text : "Error")}\r\n");
            if (reqResp.ResponseHeaders["Content-Type"] == null)
                reqResp.SetHeader("Content-Type", "text/html; charset=utf-8");
            foreach (string name in reqResp.ResponseHeaders.AllKeys)
                head.Append($"{name}: {reqResp.ResponseHeaders[name]}\r\n");
            head.Append($"Content-Length: {reqResp.Response.Length}\r\nConnection: close\r\n\r\n");

            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(reqResp.Response.GetBuffer(), 0, (int)reqResp.Response.Length);
        }

        /// <summary>Prints raw data: JSON as UTF-8, anything else in the settings' code page.</summary>
        private static void Print(byte[] data)
        {
            Encoding encoding = Encoding.UTF8;
            string text = encoding.GetString(data).Trim();
            if (!PrinterProcessing.IsJsonPayload(text))
            {
                try { encoding = Encoding.GetEncoding(Settings.FromFile().CmdEncoding); } catch { }
                text = encoding.GetString(data);
            }

            if (!string.IsNullOrWhiteSpace(text))
                PrinterProcessing.Process(text);
        }

        /// <summary>Reads up to and including the next line feed.</summary>
        private static byte[] ReadLine(Stream stream)
        {
            List<byte> line = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                line.Add((byte)b);
                if (b == '\n')
                    break;
            }
            return line.ToArray();
        }
    }
}
