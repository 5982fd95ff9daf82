/*
 * Tests the Windows printer program against the spool stub. The constructor points XDG_DATA_HOME
 * at a fresh temp folder, starts a LabelPrinterHandler with 0, and snapshots the Default spool
 * folder so that each test counts only the pages it added. Jobs go in as raw TCP, as an HTTP POST
 * to data_in, or as direct calls to LabelPrintService, and pages are checked by count and by PNG
 * width. Parallel runs are turned off because every test shares the Default spool folder.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PrinterTests : IDisposable
{
    /// <summary>
    /// This is the folder the printing stub writes to when the default printer is used or no
    /// printer name is given.
    /// </summary>
    private static readonly string DefaultPrinter = Path.Combine(Path.GetTempPath(), "zplprinter-spool", "Default");
    private readonly LabelPrinterHandler handler;
    private readonly string[] before;

    public PrinterTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "vzp-tests-" + Guid.NewGuid().ToString("N")));
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        handler = new LabelPrinterHandler(0);
        Directory.CreateDirectory(DefaultPrinter);
        before = Directory.GetFiles(DefaultPrinter);
    }

    public void Dispose()
    {
        // Stops the handler's router after each test, since every test starts its own handler.
        handler.Router.Stop();
    }

    /// <summary>
    /// Polls up to 100 times, 100 ms apart, for at least count new pages. With count 0 it returns
    /// on the first pass, which is what the Assert.Empty check on the JSON job relies on.
    /// </summary>
    private string[] WaitForPages(int count)
    {
        for (int i = 0; i < 100; i++)
        {
            var pages = Directory.GetFiles(DefaultPrinter).Except(before).OrderBy(p => p).ToArray();
            if (pages.Length >= count)
                return pages;
            Thread.Sleep(100);
        }
        return Directory.GetFiles(DefaultPrinter).Except(before).ToArray();
    }

    private static int PngWidth(string path)
    {
        byte[] png = File.ReadAllBytes(path);
        // Reads the big-endian IHDR width at bytes 16 to 19 of the PNG.
        return (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
    }

    [Fact]
    public void RawZplOverTcpPrintsOnePagePerLabel()
    {
        using (var client = new TcpClient("127.0.0.1", handler.Router.GetPort()))
        {
            // Two labels separated by CRLF must give two pages, each 812 pixels wide.
            byte[] data = Encoding.ASCII.GetBytes("^XA^FO50,50^FDHello^FS^XZ\r\n^XA^FDTwo^FS^XZ");
            client.GetStream().Write(data, 0, data.Length);
        }

        var pages = WaitForPages(2);
        Assert.Equal(2, pages.Length);
        Assert.All(pages, p => Assert.Equal(812, PngWidth(p)));
    }

    [Fact]
    public void JsonWrappedJobAppliesItsSettingsKeepsTheOthersAndDecodesBase64Commands()
    {
        // The stub treats each folder under the spool as an installed printer, so creating this
        // uniquely named folder makes it a printer the JSON job can name.
        string printer = Path.Combine(Path.GetTempPath(), "zplprinter-spool", "Json" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(printer);
        string commands = Convert.ToBase64String(Encoding.ASCII.GetBytes("^XA^FDOne^FS^XZ\n^XA^FDTwo^FS^XZ"));
        // PrintZpl returns once the pages are written, so they are read without polling. Its Dpi
        // of 300 gives pages 1200 wide, and none of them may reach the Default folder.
        LabelPrintService.PrintZpl("{\"OutputPrinterName\": \"" + Path.GetFileName(printer) + "\", \"Dpi\": 300, \"Encoded\": true, \"Commands\": \"" + commands + "\"}");

        Assert.Equal(new[] { 1200, 1200 }, Directory.GetFiles(printer).Select(PngWidth));
        Assert.Empty(WaitForPages(0));
        Directory.Delete(printer, true);
    }

    [Fact]
    public void DataInPrintsAndAnswersErrorsForMissingBodyAndUnknownPath()
    {
        using (var http = new HttpClient())
        {
            string root = $"http://127.0.0.1:{handler.Router.GetPort()}/";
            Assert.Equal(200, (int)http.PostAsync(root + "data_in", new StringContent("^XA^FDHello^FS^XZ")).Result.StatusCode);
            Assert.Single(WaitForPages(1));

            // An empty body posted to data_in is refused with 400.
            Assert.Equal(400, (int)http.PostAsync(root + "data_in", new ByteArrayContent(new byte[0])).Result.StatusCode);
            Assert.Equal(404, (int)http.GetAsync(root + "nothing").Result.StatusCode);
        }
    }

    [Fact]
    public void SettingsKeepTheirValuesUnderTheSettingsKeys()
    {
        var settings = AppSettings.Load();
        settings.SetPort(9123);
        settings.SetLabelWidth(3.5f);
        settings.SetAction("writetofile");
        // SetCompressionQuality(0) reads back as 1 after the save and reload.
        settings.SetCompressionQuality(0);
        settings.Save();

        var table = AppSettings.ToHashtable(AppSettings.Load());
        Assert.Equal(9123, table["Port"]);
        Assert.Equal(3.5f, table["LabelWidth"]);
        Assert.Equal("writetofile", table["Action"]);
        Assert.Equal(1, table["CompressionQuality"]);
    }

    [Fact]
    public void TrayFormBuildsItsMenuAndIcon()
    {
        using (var form = new TrayForm())
        {
            var icon = (NotifyIcon)typeof(TrayForm).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Assert.NotNull(icon.Icon);
            // At least 8 menu entries are expected.
            Assert.True(icon.ContextMenuStrip.Items.Count >= 8);
            // The icon is hidden before the form is disposed.
            icon.Visible = false;
        }
    }

    [Fact]
    public void JoinLinesKeepsEachLabelStart()
    {
        // Line breaks and the leading spaces of the next line are dropped, so the labels run
        // together while each ^XA stays intact.
        Assert.Equal("^XA^FDOne^FS^XZ^XA^FDTwo^FS^XZ", LabelPrintService.JoinLines("^XA^FDOne^FS^XZ\r\n  ^XA^FDTwo^FS^XZ\n"));
    }
}
