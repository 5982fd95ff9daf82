/*
 * Runs a small TCP server that handles HTTP GET and POST requests and passes any other incoming
 * data to the label printer. Start opens the listener and starts the accept loop on its own
 * thread, and each accepted connection is then handled on a separate thread. For each request, the
 * server reads the request line, headers and body, then passes the path to the handler registered
 * under it, and that handler returns the status code. The response is a status line, a Server
 * header, the handler's headers and its output. Stop sets a flag, stops the listener and then
 * waits for the accept loop to clear _listener.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

internal sealed class HttpServer
{
    /// <summary>
    /// Null while not listening; Listen sets it back to null when its loop ends, which is what Stop
    /// waits for.
    /// </summary>
    private TcpListener? _listener;
    private bool _stop;
    /// <summary>
    /// Keys are paths without the leading slash or query string, for example "data_in" for
    /// "/data_in?x=1".
    /// </summary>
    private Dictionary<string, ItemComparer> _routes = new Dictionary<string, ItemComparer>();
    /// <summary>
    /// Only these five codes have reason phrases for the status line.
    /// </summary>
    private Dictionary<int, string> _statusTexts = new Dictionary<int, string>();

    public HttpServer()
    {
        _statusTexts[200] = "OK";
        _statusTexts[301] = "Moved Permanently";
        _statusTexts[400] = "Bad Request";
        _statusTexts[403] = "Forbidden";
        _statusTexts[404] = "Not Found";
    }

    /// <summary>
    /// Returns 0 when there is no listener or its endpoint cannot be read, so after Start(0) it
    /// reports the port the system chose.
    /// </summary>
    public int GetPort()
    {
        if (_listener == null)
            return 0;

        try { return ((System.Net.IPEndPoint)_listener.Server.LocalEndPoint!).Port; } catch { return 0; }
    }

    public bool Start(int port)
    {
        // Restarting first blocks until the previous accept thread has exited.
        if (_listener != null)
            Stop();

        try
        {
            _listener = new TcpListener(System.Net.IPAddress.Any, port);
            _listener.Start();
        }
        catch (Exception)
        {
            // On failure, for example when the port is taken, this leaves GetPort returning 0 and
            // Stop returning at once.
            _listener = null;
            return false;
        }

        _stop = false;

        new Thread(Listen).Start();

        return true;
    }

    public void Stop()
    {
        if (_listener == null)
            return;

        // The flag is set before the listener stops so that the exception from the blocked
        // AcceptTcpClient is not logged.
        _stop = true;
        _listener?.Stop();

        // Polls every 100 ms until Listen leaves its loop and clears _listener.
        while (_listener != null)
        {
            Thread.Sleep(100);
        }
    }

    public void AddRoute(string url, ItemComparer handler)
    {
        // Registering the same path again replaces the earlier handler.
        _routes[url] = handler;
    }

    private void Listen()
    {
        while (!_stop)
        {
            var t = new Thread(HandleConnection);
            // The apartment state must be set before the thread starts, which is why it is set
            // here rather than inside HandleConnection.
            t.SetApartmentState(ApartmentState.STA);
            try
            {
                // AcceptTcpClient blocks; once Stop closes the listener it throws, and the loop
                // then exits on _stop.
                t.Start(_listener!.AcceptTcpClient());
            }
            catch (Exception ex)
            {
                if (!_stop)
                    Serilog.Log.Error($"Web server exception: {ex.Message}");
            }
        }

        _listener = null;
    }

    private void HandleConnection(object? arg)
    {
        // Each connection thread gets the invariant culture, so any number formatting done on it
        // does not depend on the machine locale.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

        var tcpClient = (TcpClient)arg!;

        try
        {
            var client = tcpClient.GetStream();
            int contentLen = 0;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            MemoryStream? contents = null;

            // The line is read byte by byte so that no header or body bytes are consumed early and
            // the rest of the stream is still there.
            var reqLine = GetNextLine(client);

            bool isHttpRequest = false;
            if (!string.IsNullOrWhiteSpace(reqLine))
            {
                if (reqLine.StartsWith("GET ") || reqLine.StartsWith("POST "))
                {
                    isHttpRequest = true;
                    // For "GET /data_in?a=1 HTTP/1.0" this gives "data_in?a=1", which the steps
                    // below split into url "data_in" and queryString "a=1".
                    var url = reqLine.Split(' ')[1].Substring(1);

                    int p = url.IndexOf('?');
                    string queryString;

                    if (p != -1)
                    {
                        queryString = url.Substring(p + 1);
                    } else
                    {
                        queryString = string.Empty;
                    }

                    if (p != -1)
                    {
                        url = url.Substring(0, p);
                    }

                    string line;

                    // Reads header lines until a blank line or end of stream; values keep the
                    // space after the colon, empty values are skipped and a repeated name keeps
                    // its last value.
                    while (!string.IsNullOrEmpty(line = GetNextLine(client)))
                    {
                        var sep = line.IndexOf(':');
                        if (sep > 0)
                        {
                            var name = line.Substring(0, sep);
                            if ((sep + 1) < line.Length)
                            {
                                string value = line.Substring(sep + 1);
                                headers[name] = value;
                            }
                        }
                    }

                    if (headers.ContainsKey("Content-Length"))
                    {
                        // Trim removes the leading space; a non-numeric value throws, which is
                        // caught below, where it is logged and the connection is closed.
                        contentLen = int.Parse(headers["Content-Length"].Trim());
                    }

                    if (contentLen > 0)
                    {
                        contents = new MemoryStream();

                        byte[] buffer = new byte[8192];
                        int totalRead = 0;

                        // Reads in 8192-byte chunks until contentLen bytes have arrived or the
                        // peer closes; 20000 reads as 8192, 8192 and 3616.
                        while (totalRead < contentLen)
                        {
                            int toRead = Math.Min(buffer.Length, contentLen - totalRead);

                            int read = client.Read(buffer, 0, toRead);
                            if (read == 0)
                                break;

                            contents.Write(buffer, 0, read);
                            totalRead += read;
                        }
                    }

                    var request = new HttpExchange(url, queryString);
                    // Only these two paths receive the body and the X-File header.
                    if (url == "data_in" || url == "file_in")
                    {
                        request.SetBody(contents);
                        if (headers.ContainsKey("X-File"))
                        {
                            request.GetHeaders().Add("X-File", headers["X-File"]);
                        }
                    }

                    request.SetHeader("callingFrom", "WebServer");

                    // A path with no registered handler gets 404 without any handler running.
                    int rStatus = _routes.ContainsKey(url) ? _routes[url].Invoke(request) : 404;

                    // A status code missing from _statusTexts throws here, and the outer catch
                    // logs it.
                    Write($"HTTP/1.0 {rStatus} {_statusTexts[rStatus]}\r\n", client);
                    Write($"Server: {Program.AppIdentifier}\r\n", client);
                    // Set after the handler has run so that the header matches the final output
                    // length.
                    request.SetHeader("Content-Length", request.GetOutput().Length.ToString());

                    for (int n = 0; n < request.GetHeaders().Count; n++)
                    {
                        Write(request.GetHeaders().GetKey(n) + ": " + request.GetHeaders().Get(n) + "\r\n", client);
                    }

                    // this is a normal web request, do not forget the last line break
                    Write("\r\n", client);

                    try
                    {
                        // Only the first Length bytes are sent, because the returned buffer can be
                        // larger than the written data.
                        client.Write(request.GetOutput().GetBuffer(), 0, (int)request.GetOutput().Length);
                    }
                    catch { }
                }
            }

            // data that is not an HTTP request is printed as a raw label
            if (!isHttpRequest)
            {
                // The first line has already been consumed, so it is prepended; ReadToEnd waits
                // until the sender closes the connection.
                using (var reader = new StreamReader(client))
                {
                    string dataFromSocket = reqLine + reader.ReadToEnd();

                    if (!string.IsNullOrWhiteSpace(dataFromSocket))
                    {
                        LabelPrintService.PrintZpl(dataFromSocket);
                    }
                }
            }

            contents?.Dispose();

            client.Flush();
            client.Close();
            tcpClient.Close();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error($"Web server exception: {ex.Message}");
            tcpClient.Close();
        }
    }

    private void Write(string data, Stream client)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data);
        try
        {
            client.Write(bytes, 0, bytes.Length);
        }
        catch (Exception)
        {
            // an error may occur when a client has aborted the connection without
            // waiting for the response that was just made, which means the Write operation will fail.
        }
    }

    /// <summary>
    /// Reads up to '\n' and drops every '\r'; at end of stream it returns the bytes gathered so
    /// far, or an empty string.
    /// </summary>
    private string GetNextLine(Stream stream)
    {
        List<byte> data = new List<byte>();
        int c;
        while ((c = stream.ReadByte()) != -1)
        {
            if (c == '\n')
                break;

            if (c != '\r')
                data.Add((byte)c);
        }

        return Encoding.UTF8.GetString(data.ToArray());
    }
}
