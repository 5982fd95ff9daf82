/*
 * Exercises the macOS printer's Dispatch server from outside. Each test points HOME and TMPDIR at
 * a fresh temp folder, creates a Dispatch with 0, and saves settings whose Port is the port its
 * httpServer reports. Tests then send raw ZPL or JSON over a plain TCP socket, or HTTP requests to
 * the settings, font, log and resource pages. They check the files written under the fake home,
 * the stub spool folder under the fake temp folder, or the saved settings. Output files are polled
 * for rather than expected at once, and parallel runs are turned off because the environment
 * variables are process-wide.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using AppKit;
using Foundation;
using VirtualZPLPrinterMacOS;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DispatchTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own home folder.
    /// </summary>
    private readonly string home = Path.Combine(Path.GetTempPath(), "vzp-mac-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Kept so that Dispose can put the previous TMPDIR back.
    /// </summary>
    private readonly string oldTemp = Environment.GetEnvironmentVariable("TMPDIR");
    private readonly Dispatch dispatch;
    private readonly HttpClient http = new HttpClient();

    public DispatchTests()
    {
        // Registers the code-page encodings so that a value such as 1252 for CmdEncoding resolves
        // on .NET Core, which ships without them.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Directory.CreateDirectory(Path.Combine(home, "tmp"));
        Environment.SetEnvironmentVariable("HOME", home);
        // On Unix, Path.GetTempPath follows TMPDIR, so the spool folder of the printing stub lands
        // under home/tmp, where OtherActionsPrintPdfPagesToThePrinter looks for it.
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(home, "tmp"));
        dispatch = new Dispatch(0);
        // Writes the settings file once with the live port, so the Port that setsettings and the
        // settings page see matches the listening server.
        Save(s => { });
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TMPDIR", oldTemp);
    }

    private int Port => dispatch.httpServer.Port;

    /// <summary>
    /// Read-modify-write of the saved settings: Port is reset to the live port before the change
    /// runs, so a test only states the fields it cares about.
    /// </summary>
    private void Save(Action<Settings> change)
    {
        Settings settings = Settings.FromFile();
        settings.Port = Port;
        change(settings);
        settings.Save();
    }

    /// <summary>
    /// Opens a plain TCP connection to the same port the HTTP helpers use, writes the text and
    /// closes at once; there is no HTTP framing.
    /// </summary>
    private void SendRaw(string data)
    {
        using (var client = new TcpClient("127.0.0.1", Port))
            client.GetStream().Write(Encoding.UTF8.GetBytes(data));
    }

    /// <summary>
    /// Uses GET when there is no content and POST otherwise, and puts fileNames into the
    /// X-File-Names header that setfonts reads. It returns the status code, the media type (null
    /// when no Content-Type is sent) and the body.
    /// </summary>
    private (int Status, string Type, string Body) Send(string path, HttpContent content = null, string fileNames = null)
    {
        var request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, $"http://127.0.0.1:{Port}/{path}") { Content = content };
        if (fileNames != null)
            request.Headers.Add("X-File-Names", fileNames);
        HttpResponseMessage response = http.Send(request);
        return ((int)response.StatusCode, response.Content.Headers.ContentType?.MediaType, response.Content.ReadAsStringAsync().Result);
    }

    /// <summary>
    /// Polls up to 100 times, 100 ms apart (about 10 s), until the folder exists and holds at least
    /// count matching files. It returns them sorted, or an empty array if the folder never appears;
    /// it never fails by itself.
    /// </summary>
    private static string[] WaitForFiles(string folder, string pattern, int count)
    {
        for (int i = 0; i < 100 && (!Directory.Exists(folder) || Directory.GetFiles(folder, pattern).Length < count); i++)
            Thread.Sleep(100);
        return Directory.Exists(folder) ? Directory.GetFiles(folder, pattern).OrderBy(f => f).ToArray() : new string[0];
    }

    [Fact]
    public void RawZplIsWrittenToFilesNamedByTheTemplate()
    {
        // {Documents} expands to home/Documents and {Year} to the current year. The two labels
        // sent together come out with the suffixes _0 and _1, as the assertion expects.
        Save(s => s.FileFolder = "{Documents}/out/label_{Year}");
        SendRaw("^XA^FDOne^FS^XZ\n^XA^FDTwo^FS^XZ\n");

        string[] files = WaitForFiles(Path.Combine(home, "Documents", "out"), "*.png", 2);
        Assert.Equal(new[] { $"label_{DateTime.Now.Year}_0.png", $"label_{DateTime.Now.Year}_1.png" }, files.Select(Path.GetFileName));
    }

    [Fact]
    public void JsonPayloadAppliesItsSettingsKeepsTheOthersAndDecodesBase64Commands()
    {
        string commands = Convert.ToBase64String(Encoding.ASCII.GetBytes("^XA^FDHi^FS^XZ"));
        // The JSON keys are camelCase, and isZplCommandsBase64 makes the server decode zplCommands
        // before rendering.
        SendRaw("{\"dpi\": 300, \"fileFolder\": \"{Documents}/json/job\", \"isZplCommandsBase64\": true, \"zplCommands\": \"" + commands + "\"}\n");

        string[] files = WaitForFiles(Path.Combine(home, "Documents", "json"), "job.png", 1);
        // A PNG stores its width big-endian at byte 16, after the 8-byte signature, the chunk
        // length and "IHDR". The expected 1200 is 4 times the payload's dpi of 300, so the
        // payload's dpi was applied to an unchanged label width.
        Assert.Equal(4 * 300, BinaryPrimitives.ReadInt32BigEndian(File.ReadAllBytes(Assert.Single(files)).AsSpan(16)));
    }

    [Fact]
    public void OtherActionsPrintPdfPagesToThePrinter()
    {
        // Any action other than writing files sends the pages to the printer. With no printer name
        // set, the stub spools them into its Default folder.
        Save(s => s.Action = "printto");
        SendRaw("^XA^FDOne^FS^XZ");

        string[] pages = WaitForFiles(Path.Combine(home, "tmp", "zplprinter-spool", "Default"), "*.pdf", 1);
        Assert.Single(pages);
    }

    [Fact]
    public void SettingsPageShowsTheSavedValues()
    {
        // LabelWidth 2.5 must appear as "2.5" on the page, and the template must appear with its
        // braces unexpanded.
        Save(s => { s.Dpi = 300; s.LabelWidth = 2.5f; s.FileFolder = "/labels/x_{Ticks}"; });

        string page = Send("settings").Body;
        Assert.Contains("id=\"Dpi\" type=\"number\" value=\"300\"", page);
        Assert.Contains("id=\"LabelWidth\" value=\"2.5\"", page);
        Assert.Contains("\"/labels/x_{Ticks}\"", page);
        Assert.Contains($"value=\"{Port}\"", page);
    }

    [Fact]
    public void SetSettingsSavesTheValuesNeedsTheLabelSizeAndRefusesABusyPort()
    {
        // %23 is the URL encoding of '#'. The same query is reused below so that only the port
        // differs between the accepted and the refused request.
        string query = "&Dpi=300&LabelWidth=3&ForceLabelWidth=true&LabelHeight=2&ForceLabelHeight=false&RibbonColor=%23112233&BackColor=%23fefefe&Antialias=true&CmdEncoding=1252";
        Assert.Equal(200, Send($"setsettings?Port={Port}" + query).Status);
        Settings s = Settings.FromFile();
        Assert.Equal((300f, 3f, true, 2f, "#112233", "#fefefe", true, 1252), (s.Dpi, s.LabelWidth, s.ForceLabelWidth, s.LabelHeight, s.RibbonColor, s.BackColor, s.Antialias, s.CmdEncoding));

        // A listener on port 0 takes a free port and holds it, so asking setsettings to move there
        // must fail with 500.
        var busy = new TcpListener(System.Net.IPAddress.Any, 0);
        busy.Start();
        Assert.Equal(500, Send($"setsettings?Port={((System.Net.IPEndPoint)busy.LocalEndpoint).Port}" + query).Status);
        busy.Stop();

        // Each of these three requests drops one of Dpi, LabelWidth and LabelHeight, and each is
        // refused with 400.
        Assert.Equal(400, Send("setsettings?LabelWidth=3&LabelHeight=2").Status);
        Assert.Equal(400, Send("setsettings?Dpi=300&LabelHeight=2").Status);
        Assert.Equal(400, Send("setsettings?Dpi=300&LabelWidth=3").Status);
    }

    [Fact]
    public void SetActionSavesTheOutputAndRaisesCompressionQualityToOne()
    {
        // %2F and %7B/%7D encode '/' and the braces. CompressionQuality=0 is stored as 1, as the
        // assertion shows.
        Assert.Equal(200, Send("setaction?Action=printto&FileFolder=%2Fout%2Fa_%7BTicks%7D&FileFormat=PDF&CompressionQuality=0&PrintTo=Office").Status);
        Settings s = Settings.FromFile();
        Assert.Equal(("printto", "/out/a_{Ticks}", "PDF", 1, "Office"), (s.Action, s.FileFolder, s.FileFormat, s.CompressionQuality, s.PrintTo));
    }

    [Fact]
    public void SetLicenseHidesTheBuyLink()
    {
        // The license file lives outside the temp home, so its previous content is saved here and
        // restored or deleted in finally.
        string licenseFile = Path.Combine("/Users/Shared", MainProgram.NAME, "license");
        string old = File.Exists(licenseFile) ? File.ReadAllText(licenseFile) : null;
        try
        {
            // An empty key leaves the buy link visible; the non-empty key below hides it.
            Assert.Equal(200, Send("setlicense?LicenseKey=").Status);
            Assert.Contains("visibility:visible", Send("settings").Body);
            Assert.Equal(200, Send("setlicense?LicenseKey=OWNER-KEY").Status);
            Assert.Contains("visibility:hidden", Send("settings").Body);
        }
        finally
        {
            if (old == null) File.Delete(licenseFile); else File.WriteAllText(licenseFile, old);
        }
    }

    [Fact]
    public void SetFontsStoresTheUploadedFilesAndEmptyListClearsThem()
    {
        var body = new MemoryStream();
        foreach (string content in new[] { "font one", "font two!" })
        {
            // Each uploaded file is a 4-byte big-endian length followed by its bytes. The lengths
            // here are 8 and 9, so only the low byte is non-zero.
            body.Write(new byte[] { 0, 0, 0, (byte)content.Length });
            body.Write(Encoding.ASCII.GetBytes(content));
        }
        // The names in X-File-Names pair with the bodies in order: the second body becomes
        // two.ttf.
        string names = "[{\"name\":\"one.ttf\"},{\"name\":\"two.ttf\"}]";

        Assert.Equal(200, Send("setfonts", new ByteArrayContent(body.ToArray()), names).Status);
        Assert.Equal(names, Settings.FromFile().JsonCustomFonts);
        Assert.Equal("font two!", File.ReadAllText(Path.Combine(Settings.GetFontsFolder, "two.ttf")));

        // An empty body with the name list "[]" empties the fonts folder and saves "[]".
        Assert.Equal(200, Send("setfonts", new ByteArrayContent(new byte[0]), "[]").Status);
        Assert.Equal("[]", Settings.FromFile().JsonCustomFonts);
        Assert.Empty(Directory.GetFiles(Settings.GetFontsFolder));
    }

    [Fact]
    public void LogsListsTheLogFilesAndViewLogsReturnsOne()
    {
        // The log file is written straight into the logs folder. logs lists it by name, logs?log=
        // shows it inside the page, and viewlogs returns only its text.
        File.WriteAllText(Path.Combine(Settings.GetLogsFolder, "log-20260101.txt"), "first entry");

        Assert.Contains(">log-20260101.txt<", Send("logs").Body);
        Assert.Contains("first entry", Send("logs?log=log-20260101.txt").Body);
        Assert.Equal("first entry", Send("viewlogs?LogDay=log-20260101.txt").Body);
    }

    [Fact]
    public void ResourcesComeWithTheirContentTypes()
    {
        Assert.Equal("image/x-icon", Send("favicon.ico").Type);
        var css = Send("hiq.min.css");
        Assert.Equal("text/css", css.Type);
        Assert.Contains("body", css.Body);
        Assert.Equal(404, Send("nothing").Status);
    }

    [Fact]
    public void StatusBarMenuHoldsItsItemsAndShowsTheAddress()
    {
        // The delegate is built and launched directly, without NSApplication.Main, and its status
        // item is read from the private _statusBar field.
        var appDelegate = new AppDelegate();
        appDelegate.DidFinishLaunching(new NSNotification());
        var statusItem = (NSStatusItem)typeof(AppDelegate).GetField("_statusBar", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(appDelegate);
        NSMenuItem[] items = statusItem.Menu.Items;
        // Titles starting with "Buy" are left out of the comparison, so the check does not depend
        // on them.
        Assert.Equal(new[] { "IP Address", "Help", "Logs", "Settings", "Quit" }, items.Where(i => !i.IsSeparatorItem && !i.Title.StartsWith("Buy")).Select(i => i.Title));

        var output = new StringWriter();
        TextWriter console = Console.Out;
        // The first item's action writes the address to the console. Console.Out is swapped for a
        // StringWriter to capture it, and restored in finally even if the action throws.
        Console.SetOut(output);
        try { statusItem.Menu.PerformActionForItem(0); }
        finally { Console.SetOut(console); }
        Assert.Contains($"IP Address: 127.0.0.1:{Port}", output.ToString());
    }

    [Fact]
    public void ResolvePathFillsThePlaceholdersAndRefusesRelativePaths()
    {
        DateTime now = DateTime.Now;
        Assert.Equal(Path.Combine(home, "Documents", $"a_{now.Year}_{Environment.UserName}"), Utils.ResolvePath("{Documents}/a_{Year}_{UserName}"));
        // A relative template gives a string starting with "Error: " rather than an exception.
        Assert.StartsWith("Error: ", Utils.ResolvePath("labels/{Ticks}"));
    }
}
