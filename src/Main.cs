/*
 * Runs a small TCP server that treats each connection either as an HTTP request, routed to a
 * registered handler by path, or as raw text passed to LabelPrintService.PrintZpl. It also shows a
 * tray icon whose menu opens pages on the configured port. WebServer.Start binds a listener and
 * runs an accept loop on its own thread, giving each accepted client a new STA thread. Stop sets a
 * flag, stops the listener, and waits for that loop to clear the socket field. For each HTTP
 * request an HttpExchange is built; the handler fills in its headers and output, and the server
 * then writes the response. AssemblyResolver answers AppDomain resource-resolve requests from this
 * assembly using a name table built once on first use, and TrayForm stays hidden and keeps running
 * when its window is closed.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Numerics;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web;
using System.Windows;
using System.Reflection;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System;

/// <summary>
/// Accepts connections and answers them. Handlers must be registered before requests arrive,
/// because client threads read the handler table without locking.
/// </summary>
sealed class WebServer
{
    /// <summary>
    /// The socket this <see cref="WebServer"/> is using.
    /// </summary>
    private TcpListener socket;

    /// <summary>
    /// Should the accept loop stop?
    /// </summary>
    private bool shouldStop;

    /// <summary>
    /// The request handlers.
    /// </summary>
    private Dictionary<string, ItemComparer> requestHandlerBy = new Dictionary<string, ItemComparer>();

    /// <summary>
    /// Maps <see cref="System.Net.HttpStatusCode"/> values to status text.
    /// </summary>
    private Dictionary<int, string> statusCodeToStatusTextBy = new Dictionary<int, string>();

    /// <summary>
    /// Only these five codes have status text, so a handler must return one of them. Any other code
    /// makes the status-text lookup throw while the response is being written, and the client
    /// thread's catch then logs the error and closes the connection.
    /// </summary>
    public WebServer()
    {
        this.statusCodeToStatusTextBy[200] = StringDecoder.Decode(2077292157);
        this.statusCodeToStatusTextBy[301] = StringDecoder.Decode(2077292150);
        this.statusCodeToStatusTextBy[400] = StringDecoder.Decode(2077292126);
        this.statusCodeToStatusTextBy[403] = StringDecoder.Decode(2077292096);
        this.statusCodeToStatusTextBy[404] = StringDecoder.Decode(2077292208);
    }
    /// <summary>
    /// Reads the bound port from the listener, which matters when Start was given port 0. It
    /// returns 0 when the server is not started or the endpoint cannot be read.
    /// </summary>
    public int GetPort()
    {
        if (this.socket != null)
        {
            try { return ((IPEndPoint)this.socket.Server.LocalEndPoint).Port; }
            catch { return 0; }
        }
        return 0;
    }

    /// <summary>
    /// Returns false only if binding fails; otherwise it returns at once while the accept loop runs
    /// in the background. Calling it again stops the previous listener first.
    /// </summary>
    public bool Start(int port)
    {
        if (this.socket != null)
            this.Stop();

        try
        {
            // Binds on all IPv4 interfaces, not only loopback.
            this.socket = new TcpListener(IPAddress.Any, port);
            this.socket.Start();
        }
        catch (Exception)
        {
            this.socket = null;
            return false;
        }

        // The flag is cleared only after a successful bind, so a failed Start leaves the previous
        // stop request in place.
        shouldStop = false;

        new Thread(() =>
        {
            while (!this.shouldStop)
            {
                // One thread per connection. The request is read, handled and answered entirely on
                // that thread, so a slow client never blocks the accept loop.
                Thread clientThread = new Thread(state =>
                {
                    // Invariant culture keeps number formatting in the status line and length
                    // header independent of the machine locale.
                    Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

                    TcpClient client = (TcpClient)state;

                    try
                    {

                        NetworkStream stream = client.GetStream();

                        int contentLength = 0;
                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        MemoryStream body = null;
                        // Keeps the raw bytes as well as the text, because a non-HTTP connection
                        // reuses these bytes as the start of its payload.
                        byte[] firstLineBytes = ReadLineBytes(stream);
                        string firstLine = Encoding.UTF8.GetString(firstLineBytes);

                        bool isHttpRequest = false;

                        if (!string.IsNullOrWhiteSpace(firstLine))
                        {
                            // Only first lines with one of these two prefixes are handled as HTTP.
                            // Anything else, including an empty first line, falls through to the
                            // raw printing path.
                            if (firstLine.StartsWith(StringDecoder.Decode(2077292280)) || firstLine.StartsWith(StringDecoder.Decode(2077292275)))
                            {
                                isHttpRequest = true;

                                // Takes the second space-separated token. A line with no space, or
                                // with an empty target, throws here and ends in the catch below.
                                string path = firstLine.Split(new char[] { ' ' })[1].Substring(1); // remove leading "/"

                                // For example "print?x=1" splits into the path "print" and the
                                // query "x=1"; with no '?' the query is empty and the path is
                                // unchanged.
                                int queryIndex = path.IndexOf('?');
                                var queryString = queryIndex == -1 ? string.Empty : path.Substring(queryIndex + 1);

                                if (queryIndex != -1)
                                    path = path.Substring(0, queryIndex);

                                string line;
                                // Reads header lines until the first empty line or the end of the
                                // stream.
                                while (!string.IsNullOrEmpty(line = ReadLine(stream)))
                                {
                                    int separatorIndex = line.IndexOf(':');

                                    // Lines whose colon is at index 0 or missing are skipped.
                                    // Values keep any whitespace after the colon, and a repeated
                                    // header name keeps its last value.
                                    if (separatorIndex > 0)
                                    {
                                        string headerName = line.Substring(0, separatorIndex);
                                        if (separatorIndex + 1 < line.Length)
                                            headers[headerName] = line.Substring(separatorIndex + 1);
                                    }

                                }

                                // The value is trimmed because header values keep their leading
                                // space. A non-numeric value makes int.Parse throw, which ends the
                                // request in the catch.
                                if (headers.ContainsKey(StringDecoder.Decode(2077292271)))
                                    contentLength = int.Parse(headers[StringDecoder.Decode(2077292271)].Trim());

                                if (contentLength > 0)
                                {
                                    body = new MemoryStream();
                                    var buffer = new byte[8192];
                                    int totalRead = 0;
                                    // Reads in chunks of at most 8192 bytes. For a length of 20000
                                    // the reads ask for 8192, 8192 and then 3616 bytes. The loop
                                    // stops early if the client closes, so the body can be shorter
                                    // than declared.
                                    while (totalRead < contentLength)
                                    {
                                        int toRead = Math.Min(buffer.Length, contentLength - totalRead);
                                        int read = stream.Read(buffer, 0, toRead);
                                        if (read == 0)
                                            break;
                                        body.Write(buffer, 0, read);
                                        totalRead += read;
                                    }
                                }

                                // The body is always drained from the stream, but it is attached
                                // to the exchange only for the two paths below, so other handlers
                                // see a null body.
                                var exchange = new HttpExchange(path, queryString);

                                // For these paths one request header is also copied into the
                                // exchange's headers. Because those headers are written back in
                                // the response, it is echoed to the client.
                                if (path == StringDecoder.Decode(2077294403) || path == StringDecoder.Decode(2077294514))
                                {
                                    exchange.SetBody(body);
                                    if (headers.ContainsKey(StringDecoder.Decode(2077292954)))
                                        exchange.GetHeaders().Add(StringDecoder.Decode(2077292954), headers[StringDecoder.Decode(2077292954)]);
                                }

                                exchange.SetHeader(StringDecoder.Decode(2077292244), StringDecoder.Decode(2077292344));

                                // An unregistered path gets 404 without any handler running. A
                                // handler that throws ends the request in the catch, and no
                                // response is sent.
                                int statusCode = this.requestHandlerBy.ContainsKey(path) ? this.requestHandlerBy[path](exchange) : 404;

                                // Writes the status line, then a header carrying Program.AppName.
                                // Everything after these comes from the exchange's header
                                // collection.
                                WriteString(StringDecoder.Decode(2077292343) + statusCode + StringDecoder.Decode(2077292327) 
                                    + this.statusCodeToStatusTextBy[statusCode] + StringDecoder.Decode(2077292036), stream);
                                WriteString(StringDecoder.Decode(2077292319) + Program.AppName + StringDecoder.Decode(2077292036), stream);
                                // Set after the handler runs, so the length covers everything the
                                // handler wrote. The header name is the same one used to read the
                                // request length.
                                exchange.SetHeader(StringDecoder.Decode(2077292271), exchange.GetOutput().Length.ToString());

                                for (int i = 0; i < exchange.GetHeaders().Count; i++)
                                    WriteString(exchange.GetHeaders().GetKey(i) + StringDecoder.Decode(2077292302) + exchange.GetHeaders().Get(i) + StringDecoder.Decode(2077292036), stream);

                                WriteString(StringDecoder.Decode(2077292036), stream);

                                // GetBuffer can return a larger array than the data, so only
                                // Length bytes are sent. Write errors are ignored, just as
                                // WriteString ignores them.
                                try { stream.Write(exchange.GetOutput().GetBuffer(), 0, (int)exchange.GetOutput().Length); }
                                catch { }
                            }
                        }

                        // Raw connections have no framing: CopyTo below reads until the peer ends
                        // its sending side. A raw client must therefore close or shut down its
                        // output before anything is printed.
                        if (!isHttpRequest)
                        {
                            byte[] rest;
                            using (var restStream = new MemoryStream())
                            {
                                stream.CopyTo(restStream);
                                rest = restStream.ToArray();
                            }

                            // The first line's line feed and carriage returns were stripped by
                            // ReadLineBytes, so the rebuilt payload lacks them; only the bytes
                            // after that first line feed arrive unchanged.
                            byte[] data = new byte[firstLineBytes.Length + rest.Length];
                            Buffer.BlockCopy(firstLineBytes, 0, data, 0, firstLineBytes.Length);
                            Buffer.BlockCopy(rest, 0, data, firstLineBytes.Length, rest.Length);

                            Encoding encoding;

                            // A payload that looks like JSON is always decoded as UTF-8. Anything
                            // else uses the configured encoding, falling back to UTF-8 if loading
                            // the settings or looking up the encoding throws.
                            if (this.IsJson(data))
                                encoding = Encoding.UTF8;
                            else
                            {
                                try { encoding = Encoding.GetEncoding((AppSettings.Load()).GetCmdEncoding()); }
                                catch { encoding = Encoding.UTF8; }
                            }

                            string content = encoding.GetString(data);

                            // Whitespace-only payloads are dropped without printing.
                            if (!string.IsNullOrWhiteSpace(content))
                            {
                                LabelPrintService.PrintZpl(content);
                            }
                        }

                        body?.Dispose();

                        stream.Flush();
                        stream.Close();

                        client.Close();

                    }
                    catch (Exception ex)
                    {
                        // Any failure while reading, handling or writing ends here; the client is
                        // closed without a response.
                        Serilog.Log.Error(StringDecoder.Decode(2077292192) + ex.Message);
                        client.Close();
                    }

                });

                // Each client thread is STA, as any UI or COM work done by handlers or the print
                // service on that thread needs.
                clientThread.SetApartmentState(ApartmentState.STA);
                // AcceptTcpClient blocks until a client connects. Stop makes it throw by stopping
                // the listener, and that exception is only logged when no stop was requested.
                try { clientThread.Start(this.socket.AcceptTcpClient()); }
                catch (System.Exception ex)
                {
                    if (!this.shouldStop)
                    {
                        string message = StringDecoder.Decode(2077292192) + ex.Message;
                        Serilog.Log.Error(message);
                    }
                }
            }

            // Clearing the field is the signal that Stop waits for.
            this.socket = null;
        }).Start();

        return true;
    }

    /// <summary>
    /// Blocks until the accept thread has left its loop, polling every 100 ms. It returns at once
    /// if the server was never started.
    /// </summary>
    public void Stop()
    {
        if (this.socket == null)
            return;

        this.shouldStop = true;
        if (this.socket != null)
            this.socket.Stop();
        while (this.socket != null)
            Thread.Sleep(100);
    }

    /// <summary>
    /// Registering the same name again replaces the earlier handler. Names are compared ordinally
    /// against the path without its leading slash or query.
    /// </summary>
    public void RegisterHandler(string name, ItemComparer handler)
    {
        this.requestHandlerBy[name] = handler;
    }

    /// <summary>
    /// Checks only the first and last byte. For example "{}" is true, while "{}\n" is false because
    /// of the trailing line feed, and a single "{" is false.
    /// </summary>
    private bool IsJson(byte[] buffer)
    {
        if (buffer.Length == 0)
            return false;
        if (buffer[0] != (byte)'{')
            return false;
        return buffer[buffer.Length - 1] == (byte)'}';
    }

    private void WriteString(string s, Stream outStream)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(s);
        try { outStream.Write(bytes, 0, bytes.Length); }
        catch (Exception) { }
    }

    /// <summary>
    /// Decodes as ASCII, so any non-ASCII byte in a request or header line becomes '?'.
    /// </summary>
    private string ReadLine(Stream inputStream)
    {
        return Encoding.ASCII.GetString(ReadLineBytes(inputStream));
    }

    /// <summary>
    /// Returns an empty array both for an empty line and at end of stream, so callers cannot tell
    /// the two apart.
    /// </summary>
    private byte[] ReadLineBytes(Stream inputStream)
    {
        // Reads up to the next line feed, skipping carriage returns.

        List<byte> lineBytes = new List<byte>();
        int next;
        while ((next = inputStream.ReadByte()) != -1)
        {
            if (next == '\n')
                break;
            // Carriage returns are dropped anywhere in the line, not only before the line feed.
            // For example "a\rb\n" yields "ab".
            if (next == '\r')
                continue;

            lineBytes.Add((byte)next);
        }

        return lineBytes.ToArray();
    }
}

/// <summary>
/// Holds one request's path, query, optional body and response headers, plus an output buffer that
/// the server sends after the handler returns.
/// </summary>
sealed class HttpExchange
{
    private string path;

    private NameValueCollection query;
    private NameValueCollection headers;

    private MemoryStream output;
    private MemoryStream body;

    internal HttpExchange(string command, string queryString)
    {
        this.path = command;
        // Parses the already-split query string; an empty string gives an empty collection.
        this.query = HttpUtility.ParseQueryString(queryString);
        this.headers = new NameValueCollection();
        this.output = new MemoryStream();
    }

    public string GetPath()
    {
        return this.path;
    }

    /// <summary>
    /// Returns the decoded query value for a name, or null when the query does not contain it.
    /// </summary>
    public string this[string name]
    {
        get
        {
            return this.query[name];
        }
    }

    internal NameValueCollection GetHeaders()
    {
        return this.headers;
    }

    public MemoryStream GetOutput()
    {
        return this.output;
    }

    public MemoryStream GetBody()
    {
        return this.body;
    }

    public void SetBody(MemoryStream value)
    {
        this.body = value;
    }

    /// <summary>
    /// Uses Add, so setting the same name twice joins both values with a comma rather than
    /// replacing the first.
    /// </summary>
    public void SetHeader(string name, string value)
    {
        this.headers.Add(name, value);
    }

    public void Write(byte[] buffer)
    {
        this.output.Write(buffer, 0, buffer.Length);
    }

    public void Write(string data)
    {
        this.Write(System.Text.Encoding.UTF8.GetBytes(data));
    }

    /// <summary>
    /// Appends the same line terminator the server uses in response headers, encoded as UTF-8.
    /// </summary>
    public void WriteLine(string data)
    {
        this.Write(data + StringDecoder.Decode(2077292036));
    }

}

static partial class AssemblyResolver
{
    /// <summary>
    /// Also serves as the lock object for building the name table.
    /// </summary>
    private static readonly Assembly ownAssembly;

    /// <summary>
    /// Volatile so the double-checked read in EnsureEntries sees a fully built dictionary once it
    /// is published.
    /// </summary>
    private static volatile Dictionary<string, AssemblyEntry> entries;

    /// <summary>
    /// Set while a lookup runs on the current thread.
    /// </summary>
    [ThreadStatic()]
    private static bool isResolving;

    /// <summary>
    /// Captures the assembly once, so OnResourceResolve can compare by reference.
    /// </summary>
    static AssemblyResolver()
    {
        ownAssembly = typeof(AssemblyResolver).Assembly;
    }

    /// <summary>
    /// Attaches the resolve handler to the current AppDomain.
    /// </summary>
    internal static void RegisterResolver()
    {
        AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(OnResourceResolve);
    }

    /// <summary>
    /// Handles an AppDomain.ResourceResolve event raised for this assembly.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
    {
        // Requests from other assemblies are left to other handlers.
        if (args.RequestingAssembly != ownAssembly) { return null; }
        // A lookup that triggers another resolve on the same thread returns null instead of
        // recursing.
        if (isResolving) { return null; }

        return Resolve(args.Name);
    }

    /// <summary>
    /// Returns the mapped assembly, or null if the name is not mapped.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Assembly Resolve(string name)
    {
        // The flag is reset in finally, so an exception during lookup cannot leave this thread
        // permanently blocked from resolving.
        isResolving = true;
        try
        {
            EnsureEntries();

            AssemblyEntry entry;
            if (!entries.TryGetValue(name, out entry)) { return null; }

            return entry.GetAssembly();
        }
        finally { isResolving = false; }
    }

    /// <summary>
    /// Builds the table once, with a second check inside the lock so that threads racing here do
    /// not both build it.
    /// </summary>
    private static void EnsureEntries()
    {
        if (entries != null) { return; }

        lock (ownAssembly)
        {
            if (entries != null) { return; }

            Dictionary<string, AssemblyEntry> dictionary = new Dictionary<string, AssemblyEntry>(1, StringComparer.Ordinal);
            var value = StringDecoder.Decode(2077640603);
            const char separator = ':';
            const char valuesSeparator = '|';
            // The decoded text holds ':'-separated groups. In each group the first '|' field is
            // the assembly name passed to AssemblyEntry, and every later field is a lookup key
            // mapped to that same entry. A key repeated across groups makes Dictionary.Add throw,
            // and the table is then not published.
            var parts = value.Split(separator);
            for (var index = 0; index < parts.Length; index++)
            {
                var part = parts[index];
                var valueParts = part.Split(valuesSeparator);
                var mapping = new AssemblyEntry(valueParts[0]);
                for (var valueIndex = 1; valueIndex < valueParts.Length; valueIndex++)
                {
                    var key = valueParts[valueIndex];
                    dictionary.Add(key, mapping);
                }
            }
            entries = dictionary;
        }
    }

    /// <summary>
    /// A mapping to the assembly that is loaded instead.
    /// </summary>
    private sealed partial class AssemblyEntry
    {
        /// <summary>
        /// Name passed to LoadAssembly.
        /// </summary>
        private readonly string name;
        /// <summary>
        /// Volatile so a loaded assembly stored by one thread is seen by others.
        /// </summary>
        private volatile Assembly assembly;

        internal AssemblyEntry(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Loads the assembly with the given name.
        /// </summary>
        private static Assembly LoadAssembly(string name)
        {
            // Prefers an assembly already found by AssemblyLocator.FindLoaded; Assembly.Load is
            // used only when that returns null.
            var assembly = AssemblyLocator.FindLoaded(name);
            if (assembly != null) { return assembly; }

            return Assembly.Load(name);
        }
    }
}

/// <summary>
/// Hidden window whose only visible part is the tray icon and its context menu.
/// </summary>
public sealed class TrayForm : Form
{
    private IContainer components;

    private NotifyIcon notifyIcon;

    public TrayForm()
    {
        InitializeComponent();
        this.Visible = false;
        this.ShowInTaskbar = false;
        // Minimized and kept out of the taskbar, so only the tray icon is visible.
        this.WindowState = FormWindowState.Minimized;

        this.notifyIcon.Text = this.Text = StringDecoder.Decode(2077292530);

        this.notifyIcon.Visible = true;
        StatusNotifier.SetIcon(this.notifyIcon);

        var mnu_contextmenu = new ContextMenuStrip();
        // Entries with a null click handler do nothing when clicked.
        mnu_contextmenu.Items.Add(StringDecoder.Decode(2077292507), null, this.OnStatusClick);
        mnu_contextmenu.Items.Add(StringDecoder.Decode(2077292492), null, null);

        var _sc = new AppSettings();
        // The activation entry is offered only when the configuration text is empty or whitespace.
        if (string.IsNullOrWhiteSpace(_sc.ReadConfigText()))
        {
            mnu_contextmenu.Items.Add(StringDecoder.Decode(2077292484), null, this.OnActivateClick);
            mnu_contextmenu.Items.Add(StringDecoder.Decode(2077292492), null, null);
        }

        mnu_contextmenu.Items.Add(StringDecoder.Decode(2077291561), null, this.OnThirdPageClick);
        mnu_contextmenu.Items.Add(StringDecoder.Decode(2077291556), null, this.OnSecondPageClick);
        mnu_contextmenu.Items.Add(StringDecoder.Decode(2077291551), null, this.OnFirstPageClick);
        mnu_contextmenu.Items.Add(StringDecoder.Decode(2077292492), null, null);

        mnu_contextmenu.Items.Add(StringDecoder.Decode(2077291534), null, this.OnExitClick);
        this.notifyIcon.ContextMenuStrip = mnu_contextmenu;

        this.Resize += this.OnFormResize;

        this.FormClosing += this.OnFormClosing;
    }

    /// <summary>
    /// Reports the configured port, or an error box when the port is not above zero or loading the
    /// settings throws.
    /// </summary>
    private void OnStatusClick(object sender, EventArgs e)
    {

        try
        {
            var settings = AppSettings.Load();
            if (settings.GetPort() > 0)
            {
                MessageBox.Show($"{StringDecoder.Decode(2077291641)}{settings.GetPort()}", 
                    Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
                throw new Exception(StringDecoder.Decode(2077291622));
        }
        catch(Exception ex)
        {
            MessageBox.Show(StringDecoder.Decode(2077291708) + Program.AppName + StringDecoder.Decode(2077291685) + ex.Message,
                Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OnExitClick(object sender, EventArgs e)
    {
        // Exits only after the user answers Yes. Environment.Exit ends the process even if other
        // threads, such as the server threads, are still running.
        if (MessageBox.Show(StringDecoder.Decode(2077291648), Program.AppName,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            Serilog.Log.Information(StringDecoder.Decode(2077291749));
            this.notifyIcon.Visible = false;
            Application.Exit();
            Environment.Exit(0);
        }

    }

    private void OnFormResize(object sender, EventArgs e)
    {
        // Minimizing hides the window, so it never stays in the taskbar.
        if (this.WindowState == FormWindowState.Minimized)
        {
            Hide();
        }
    }

    private void OnFormClosing(object sender, FormClosingEventArgs e)
    {
        // Closing is always cancelled, so the window can only be hidden; the process ends through
        // the exit menu entry.
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// This and the two similar handlers open a target built from a fixed prefix, the configured
    /// port and a page-specific suffix. A port of zero or less raises an exception, which is shown
    /// in an error box.
    /// </summary>
    private void OnFirstPageClick(object sender, EventArgs e)
    {
        try
        {
            var settings = AppSettings.Load();
            if (settings.GetPort() > 0)
            {
                SystemHelper.OpenTarget($"{StringDecoder.Decode(2077291720)}{settings.GetPort()}{StringDecoder.Decode(2077291824)}");
            }
            else
                throw new System.Exception(StringDecoder.Decode(2077291622));
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(StringDecoder.Decode(2077291808) + ex.Message, 
                Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OnSecondPageClick(object sender, EventArgs e)
    {
        try
        {
            var settings = AppSettings.Load();
            if (settings.GetPort() > 0)
            {
                SystemHelper.OpenTarget($"{StringDecoder.Decode(2077291720)}{settings.GetPort()}{StringDecoder.Decode(2077291903)}");
            }
            else
                throw new System.Exception(StringDecoder.Decode(2077291622));

        }
        catch (System.Exception ex)
        {
            MessageBox.Show(StringDecoder.Decode(2077291883) + ex.Message, 
                Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Builds the target from EntryCatalog.PrimaryLabel, a fixed separator and the value from
    /// ComputeMachineId, without reading the port.
    /// </summary>
    private void OnActivateClick(object sender, EventArgs e)
    {
        try
        {
            var _sc = new AppSettings();
            string url = $"{EntryCatalog.PrimaryLabel}{StringDecoder.Decode(2077293219)}{_sc.ComputeMachineId()}";

            SystemHelper.OpenTarget(url);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(StringDecoder.Decode(2077291846) + ex.Message, 
                Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OnThirdPageClick(object sender, EventArgs e)
    {
        try
        {
            var settings = AppSettings.Load();
            if (settings.GetPort() > 0)
            {
                SystemHelper.OpenTarget($"{StringDecoder.Decode(2077291720)}{settings.GetPort()}{StringDecoder.Decode(2077291927)}");
            }
            else
                throw new System.Exception(StringDecoder.Decode(2077291622));
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(StringDecoder.Decode(2077291907) + ex.Message, 
                Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Disposes the container that owns the tray icon, so the icon is released with the form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();

        base.Dispose(disposing);
    }

    /// <summary>
    /// Creates the tray icon inside the components container and loads its image from the form's
    /// resources.
    /// </summary>
    [DebuggerStepThrough()]
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        var resources = new System.ComponentModel.ComponentResourceManager(typeof(TrayForm));
        this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
        this.SuspendLayout();

        this.notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
        this.notifyIcon.Icon = (System.Drawing.Icon)resources.GetObject(StringDecoder.Decode(2077291976));
        this.notifyIcon.Visible = true;

        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;

        this.ClientSize = new System.Drawing.Size(284, 211);
        this.Name = StringDecoder.Decode(2077291058);
        this.Text = StringDecoder.Decode(2077291041);

        this.ResumeLayout(false);
    }
}
