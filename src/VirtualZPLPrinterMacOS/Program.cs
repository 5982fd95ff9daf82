/*
 * Runs a macOS status-bar app that hosts a local HTTP server for a virtual ZPL printer's settings,
 * logs and help pages. Main sets up a daily rolling log file and handles command-line switches
 * that open pages of an already running instance or remove printers. Otherwise it takes a named
 * mutex so only one instance runs, starts the service and enters the AppKit event loop, where
 * AppDelegate builds the status menu. CUPS runs the lpstat and lpadmin command-line tools to list,
 * add, remove and inspect print queues. Dispatch maps request paths to handlers that read Settings
 * from file, apply the posted values, save them and return an HTTP status code.
 */
using AppKit;
using Foundation;
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Neodynamic.SDK.ZPLPrinter;
using Neodynamic.SDK.ZPLPrinter.Printing;
using System.Web;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

namespace VirtualZPLPrinterMacOS;

internal class Program
{
    private static void Main(string[] args)
    {
        // Registers the code-page encoding provider first, so encodings beyond the few built into
        // .NET can be looked up by any later code, including the encoding list built in OnSettings
        // and the stored CmdEncoding code page.
        Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        // Logs Information and above to a file that rolls daily and keeps 31 files, each capped at
        // 1024 * 1024 * 1024 = 1,073,741,824 bytes. With no roll-on-size option set, the sink
        // stops writing for the rest of that day once the cap is hit.
        Serilog.Log.Logger = new Serilog.LoggerConfiguration()
           .MinimumLevel.Information()
           .WriteTo.File(Settings.GetLogsFile,
               retainedFileCountLimit: 31,
               rollingInterval: Serilog.RollingInterval.Day,
               outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
               fileSizeLimitBytes: 1024 * 1024 * 1024)
           .CreateLogger();

        if (args.Length > 0)
        {
            // A switch may start with '/' or '-', so "-logs" and "/logs" both reduce to "logs"
            // after Substring(1). Arguments that start with neither fall through to a normal
            // start.
            if (args[0][0] == '/' || args[0][0] == '-')
            {
                // Only the port is needed here; each page switch opens a page served by an
                // instance that is already running on that port.
                Settings s = Settings.FromFile();

                switch (args[0].Substring(1))
                {
                    case "setup":
                    case "settings":
                        Utils.OpenURL($"http://localhost:{s.Port}/settings");
                        return;

                    case "logs":
                        Utils.OpenURL($"http://localhost:{s.Port}/logs");
                        return;

                    case "help":
                        Utils.OpenURL($"http://localhost:{s.Port}/help");
                        return;
                    case "uninstall":
                        // Removes the printers without starting the server or the UI.
                        PrinterManager.RemoveAllVirtualZPLPrinter();
                        return;
                }

                // An unrecognised switch also exits, so any argument starting with '/' or '-'
                // never launches the app.
                return;
            }
        }

        var createdNew = false;
        // Asks for initial ownership of a mutex named by MainProgram.NAME. createdNew comes back
        // false when another process already holds that name. The mutex is kept in a static field
        // so it stays reachable while the app runs.
        MainProgram.mutex = new System.Threading.Mutex(true, MainProgram.NAME, out createdNew);
        if (!createdNew)
        {
            //  App is already running here, exit 
            return;
        }

        // Number and date formatting on this thread uses the invariant culture from here on,
        // whatever the user's locale is.
        System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(MainProgram.UnhandledException);

        // If the service does not start, the process ends before any UI is created.
        if (!MainProgram.StartService())
        {
            return;
        }

        // Init must run before any AppKit object is used. Main then runs the event loop and does
        // not return until the app terminates.
        NSApplication.Init();

        NSApplication.Main(args);
    }
}

/// <summary>
/// This prevents spawning another app instance when the user clicks the tray icon ...
/// </summary>
public class MyMenuDelegate : NSObject, INSMenuDelegate
{
    /// <summary>
    /// Both callbacks do nothing. The type only has to exist as an object that can be set as the
    /// status menu's delegate.
    /// </summary>
    public void MenuWillHighlightItem(NSMenu menu, NSMenuItem item)
    {
    }

    /// <summary>
    /// Export binds this method to the Objective-C selector menuWillOpen:, so AppKit can call it on
    /// the delegate.
    /// </summary>
    [Export("menuWillOpen:")]
    public void MenuWillOpen(NSMenu menu)
    {
    }
}

/// <summary>
/// Register exposes this class to the Objective-C runtime under the name AppDelegate.
/// </summary>
[Register("AppDelegate")]
public class AppDelegate : NSApplicationDelegate
{
    /// <summary>
    /// These fields hold strong references to the status item and the menu delegate. AppKit does
    /// not retain a menu's delegate, so a delegate held only by the menu could be collected.
    /// </summary>
    private NSStatusItem _statusBar;
    private MyMenuDelegate _menuDel;

    /// <summary>
    /// Builds the status menu once at launch in this order: IP Address, separator, Buy license and
    /// a separator when there is no key, then Help, Logs, Settings, a separator and Quit. Every
    /// handler rereads the settings when it is clicked, so a port changed through the web page
    /// takes effect without a restart.
    /// </summary>
    public override void DidFinishLaunching(NSNotification notification)
    {
        //  Create the status bar item
        _statusBar = NSStatusBar.SystemStatusBar.CreateStatusItem(NSStatusItemLength.Variable);
        _statusBar.Menu = new NSMenu("MyApp");
        // Loads the icon by name from the app bundle's resources.
        _statusBar.Image = NSImage.ImageNamed("VZPL18x18.ico");
        _menuDel = new MyMenuDelegate(); //  Used to prevent spawning another app instance when the user clicks the tray icon...
        _statusBar.Menu.Delegate = _menuDel;

        //  IP Address menu item(starting point of settings for the user)...
        NSMenuItem ipMenuItem = new NSMenuItem("IP Address");
        // A port of zero or less is raised as an exception, so it is reported through the same
        // critical alert as a failure to read the settings file.
        ipMenuItem.Activated += (sender, e) =>
        {
            try
            {
                Settings s = Settings.FromFile();
                if (s.Port > 0)
                    MessageBox.Show($"IP Address: 127.0.0.1:{s.Port}", NSAlertStyle.Informational);
                else throw new Exception("Printer port is not configured.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not get the Virtual ZPLPrinter IP Address! Error: " + ex.Message, NSAlertStyle.Critical);
            }
        };
        _statusBar.Menu.AddItem(ipMenuItem);

        _statusBar.Menu.AddItem(NSMenuItem.SeparatorItem);

        //  Buy License (only visible when settings.LicenseKey is not provided)
        Settings settings = new Settings();
        // This check runs only at launch. A license key entered later leaves the item in the menu
        // until the app is started again.
        if (string.IsNullOrWhiteSpace(settings.LicenseKey))
        {
            NSMenuItem buyLicMenuItem = new NSMenuItem("Buy license...");
            buyLicMenuItem.Activated += (sender, e) =>
            {
                try
                {
                    Settings s = new Settings();
                    // Builds the same purchase URL that OnSettings puts in PRODUCT_BUY_URL,
                    // carrying the device ID and os=mac.
                    Utils.OpenURL(StaticResources.PRODUCT_URL + "/buy?deviceId=" + s.DeviceID + "&os=mac");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not open the `Buy` URL link! Error: " + ex.Message, NSAlertStyle.Critical);
                }
            };
            _statusBar.Menu.AddItem(buyLicMenuItem);

            _statusBar.Menu.AddItem(NSMenuItem.SeparatorItem);
        }

        //  Help menu item(open your local help web page)...
        NSMenuItem helpMenuItem = new NSMenuItem("Help");
        // Follows the IP Address pattern: rereads the port, opens the local help page, and shows
        // an alert for a missing port or any error.
        helpMenuItem.Activated += (sender, e) =>
        {
            try
            {
                Settings s = Settings.FromFile();
                if (s.Port > 0)
                    Utils.OpenURL($"http://localhost:{s.Port}/help");
                else throw new Exception("Printer port is not configured.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the help documentation! Error: " + ex.Message, NSAlertStyle.Critical);
            }
        };
        _statusBar.Menu.AddItem(helpMenuItem);

        //  Logs menu item(open your local logs web page)...
        NSMenuItem logsMenuItem = new NSMenuItem("Logs");
        logsMenuItem.Activated += (sender, e) =>
        {
            try
            {
                Settings s = Settings.FromFile();
                if (s.Port > 0)
                    Utils.OpenURL($"http://localhost:{s.Port}/logs");
                else throw new Exception("Printer port is not configured.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open printer logs! Error: " + ex.Message, NSAlertStyle.Critical);
            }
        };
        _statusBar.Menu.AddItem(logsMenuItem);

        //  Settings menu item(open your local web settings)...
        NSMenuItem settingsMenuItem = new NSMenuItem("Settings");
        settingsMenuItem.Activated += (sender, e) =>
        {
            try
            {
                Settings s = Settings.FromFile();
                if (s.Port > 0)
                    Utils.OpenURL($"http://localhost:{s.Port}/settings");
                else throw new Exception("Printer port is not configured.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open printer settings! Error: " + ex.Message, NSAlertStyle.Critical);
            }
        };
        _statusBar.Menu.AddItem(settingsMenuItem);

        _statusBar.Menu.AddItem(NSMenuItem.SeparatorItem);

        //  Quit menu item...
        NSMenuItem quitMenuItem = new NSMenuItem("Quit");
        quitMenuItem.Activated += (sender, e) =>
        {
            // Quits only after a Yes answer. Environment.Exit(0) ends the whole process, which
            // also stops the HTTP server.
            if (MessageBox.ShowYesNo("Are you sure you want to quit " + MainProgram.NAME + "?", NSAlertStyle.Informational) == MessageBox.DialogResult.Yes)
            {
                Serilog.Log.Information("Manual quit!");
                Environment.Exit(0);
            }
        };
        _statusBar.Menu.AddItem(quitMenuItem);
    }
}

/// <summary>
/// Each method starts a CUPS command-line tool as a child process and waits for it to exit before
/// returning.
/// </summary>
internal class CUPS
{
    public static string[] GetInstalledPrinters()
    {
        try
        {
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = "lpstat",
                Arguments = "-v",
                UseShellExecute = false,
                CreateNoWindow = false,
                RedirectStandardOutput = true,
            };
            Process p = new Process();
            p.StartInfo = info;

            using (Process process = p)
            {
                List<string> installedPrinters = new List<string>();
                process.OutputDataReceived += (sender, data) =>
                {
                    // A null Data marks the end of the redirected output stream.
                    if (data.Data == null) return;
                    string printerName = data.Data.Replace("device for ", "");
                    printerName = printerName.Substring(0, printerName.IndexOf(':'));

                    installedPrinters.Add(printerName);
                };
                process.Start();
                // BeginOutputReadLine is only valid after Start. The parameterless WaitForExit
                // also waits until the asynchronous output has been fully read, so the list is
                // complete when it is returned.
                process.BeginOutputReadLine();
                process.WaitForExit();
                return installedPrinters.ToArray();
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Runs lpadmin -x with the queue name. ArgumentList passes the name as a single argument, so a
    /// name containing spaces is not split. The exit code is not checked.
    /// </summary>
    public static void RemovePrinter(string printerName)
    {
        ProcessStartInfo info = new ProcessStartInfo
        {
            FileName = "lpadmin",
            UseShellExecute = false,
            CreateNoWindow = false,
            RedirectStandardOutput = true,
        };
        info.ArgumentList.Add("-x");
        info.ArgumentList.Add(printerName);
        Process p = new Process();
        p.StartInfo = info;

        using (Process process = p)
        {
            process.Start();
            process.WaitForExit();
        }
    }

    public static void AddPrinter(string printerName, string printerPort)
    {
        ProcessStartInfo info = new ProcessStartInfo
        {
            FileName = "lpadmin",
            UseShellExecute = false,
            CreateNoWindow = false,
            RedirectStandardOutput = true,
        };
        info.ArgumentList.Add("-p");
        info.ArgumentList.Add(printerName);
        info.ArgumentList.Add("-E");
        info.ArgumentList.Add("-v");
        info.ArgumentList.Add($"socket://127.0.0.1:{printerPort}");
        info.ArgumentList.Add("-m");
        info.ArgumentList.Add("drv:///sample.drv/generpcl.ppd");
        Process p = new Process();
        p.StartInfo = info;

        using (Process process = p)
        {
            process.Start();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// lpadmin -p changes a queue that already exists, so updating simply runs the add command
    /// again with the new port.
    /// </summary>
    public static void UpdatePrinter(string printerName, string printerPort)
    {
        AddPrinter(printerName, printerPort);
    }

    public static string? GetPrinterPort(string printerName)
    {
        try
        {
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = "lpstat",
                Arguments = "-v",
                UseShellExecute = false,
                CreateNoWindow = false,
                RedirectStandardOutput = true,
            };
            Process p = new Process();
            p.StartInfo = info;

            using (Process process = p)
            {
                string? printerPort = null;
                process.OutputDataReceived += (sender, data) =>
                {
                    if (data.Data == null) return;
                    // Every matching line overwrites printerPort, so the last matching line that
                    // is read decides the result.
                    if (data.Data.StartsWith("device for " + printerName))
                    {
                        int i = data.Data.IndexOf("socket://127.0.0.1:");
                        // The prefix can never sit at index 0 of such a line because the line
                        // starts with "device for ", so i > 0 means it was found.
                        if (i > 0)
                            printerPort = data.Data.Substring(i + "socket://127.0.0.1:".Length);
                    }
                };
                process.Start();
                process.BeginOutputReadLine();
                process.WaitForExit();
                return printerPort;
            }
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Serves the local web UI. Each handler receives the request and response object and returns the
/// HTTP status code to send.
/// </summary>
internal class Dispatch
{
    private bool writeAjax;
    private int importProcessId;
    /// <summary>
    /// The one server object serves the whole lifetime of this instance. OnSetSettings calls Start
    /// on it again to move it to a new port.
    /// </summary>
    internal HttpServer httpServer = new HttpServer();
    private StaticResources _resources = new StaticResources();

    /// <summary>
    /// Registers every handler before Start, so the first request already finds its route. "setup"
    /// and "settings" share a page, matching the command-line switches. Both static files go to
    /// OnResource, which picks content by the requested file name. If Start fails, the error is
    /// logged, caught, logged again and rethrown, so the caller sees the failure.
    /// </summary>
    internal Dispatch(int port)
    {
        try
        {
            this.writeAjax = false;
            this.importProcessId = -1;

            httpServer.AddHandler("setup", OnSettings);
            httpServer.AddHandler("settings", OnSettings);
            httpServer.AddHandler("setsettings", OnSetSettings);
            httpServer.AddHandler("setaction", OnSetAction);
            httpServer.AddHandler("setlicense", OnSetLicense);
            httpServer.AddHandler("favicon.ico", OnResource);
            httpServer.AddHandler("hiq.min.css", OnResource);
            httpServer.AddHandler("logs", OnLogs);
            httpServer.AddHandler("viewlogs", OnViewLogs);
            httpServer.AddHandler("help", OnHelp);
            httpServer.AddHandler("setfonts", OnSetFonts);
            httpServer.AddHandler("setgraphics", OnSetGraphics);

            if (!httpServer.Start(port))
            {
                Serilog.Log.Error($"Could not start server. Another instance already running");
                throw new Exception("Another instance already running");
            }
            Serilog.Log.Information($"Started printer server at port {httpServer.Port}");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex.Message);
            throw ex;
        }
    }

    /// <summary>
    /// Fills the HTML settings template by replacing {Name} tokens one at a time. Errors are logged
    /// and the handler still returns 200, possibly with no body.
    /// </summary>
    private int OnSettings(HttpReqResp reqResp)
    {
        try
        {
            StringBuilder cmdEncodings = new StringBuilder();
            cmdEncodings.AppendLine("<options>");
            // Builds one option per available encoding, sorted by display name, with the code page
            // number as its value. The stored CmdEncoding is inserted separately so the page can
            // preselect it.
            foreach (EncodingInfo ei in Encoding.GetEncodings().OrderBy(f => f.DisplayName))
            {
                cmdEncodings.Append("<option");
                cmdEncodings.Append($" value=\"{ei.CodePage}\"");
                cmdEncodings.Append($">{ei.DisplayName}</option>");
            }
            cmdEncodings.AppendLine("</options>");

            Settings s = Settings.FromFile();

            string response = StaticResources.HTML_SETTINGS_PAGE;
            response = response.Replace("{NAME}", MainProgram.NAME);
            response = response.Replace("{VERSION}", MainProgram.VERSION);
            response = response.Replace("{Port}", s.Port.ToString());
            response = response.Replace("{Dpi}", ((int)s.Dpi).ToString());
            response = response.Replace("{LabelWidth}", s.LabelWidth.ToString(System.Globalization.CultureInfo.CurrentCulture));
            response = response.Replace("{LabelHeight}", s.LabelHeight.ToString(System.Globalization.CultureInfo.CurrentCulture));
            response = response.Replace("{RibbonColor}", s.RibbonColor);
            response = response.Replace("{BackColor}", s.BackColor);
            response = response.Replace("{Antialias}", s.Antialias ? "true" : "false");
            response = response.Replace("{ForceLabelHeight}", s.ForceLabelHeight ? "true" : "false");
            response = response.Replace("{ForceLabelWidth}", s.ForceLabelWidth ? "true" : "false");
            response = response.Replace("{CMD_ENCODINGS}", cmdEncodings.ToString());
            response = response.Replace("{CmdEncoding}", s.CmdEncoding.ToString());
            response = response.Replace("{Action}", s.Action);
            response = response.Replace("{FileFormat}", s.FileFormat);
            // Backslashes are doubled before insertion, so C:\out becomes C:\\out in the page.
            response = response.Replace("{FileFolder}", s.FileFolder.Replace("\\", "\\\\"));
            response = response.Replace("{PrintTo}", s.PrintTo.Replace("\\", "\\\\"));
            response = response.Replace("{CompressionQuality}", s.CompressionQuality.ToString(System.Globalization.CultureInfo.CurrentCulture));
            response = response.Replace("{DeviceID}", s.DeviceID);
            response = response.Replace("{UserName}", Settings.UserName);
            response = response.Replace("{LicenseKey}", s.LicenseKey);
            // An empty or whitespace value becomes "[]". Replacing "</" with "<\/" keeps the JSON
            // from ending an enclosing HTML script element, and a JSON parser still reads "\/" as
            // "/".
            response = response.Replace("{JsonCustomFonts}", string.IsNullOrWhiteSpace(s.JsonCustomFonts) ? "[]" : s.JsonCustomFonts.Replace("</", "<\\/"));
            response = response.Replace("{JsonCustomGraphics}", string.IsNullOrWhiteSpace(s.JsonCustomGraphics) ? "[]" : s.JsonCustomGraphics.Replace("</", "<\\/"));
            response = response.Replace("{PRODUCT_URL}", StaticResources.PRODUCT_URL ?? "");
            response = response.Replace("{PRODUCT_BUY_URL}", StaticResources.PRODUCT_URL + "/buy?deviceId=" + s.DeviceID + "&os=mac");
            response = response.Replace("{BUY_LIC_VISIBLE}", string.IsNullOrWhiteSpace(s.LicenseKey) ? "visible" : "hidden");

            try
            {
                // Offers every installed printer whose name does not start with MainProgram.NAME,
                // HTML-encoding each name. If the printer lookup throws, the list is left empty
                // instead of failing the page.
                string[] printers = Neodynamic.SDK.ZPLPrinter.Printing.Utils.GetInstalledPrinters();
                StringBuilder printersOptions = new StringBuilder();
                foreach (string printer in printers)
                {
                    if (!printer.StartsWith(MainProgram.NAME))
                    {
                        printersOptions.AppendLine($"<option>{HttpUtility.HtmlEncode(printer)}</options>");
                    }
                }

                response = response.Replace("{PRINTERS}", printersOptions.ToString());
            }
            catch
            {
                response = response.Replace("{PRINTERS}",  "");
            }

            reqResp.Write(response);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("On Settings: " + ex.Message);
        }

        return 200;
    }

    /// <summary>
    /// Returns 400 unless Dpi, LabelWidth and LabelHeight are all present. Each numeric field is
    /// parsed in its own try, so a bad value keeps the old setting. The three booleans use
    /// bool.Parse outside any inner try, so a missing or non-boolean value ends in the outer catch
    /// with 500 and nothing saved.
    /// </summary>
    private int OnSetSettings(HttpReqResp reqResp)
    {
        try
        {
            if (reqResp["Dpi"] == null ||
                reqResp["LabelWidth"] == null ||
                reqResp["LabelHeight"] == null
            ) return 400;

            Settings settings = Settings.FromFile();
            bool requiredRestartServer = false;

            try
            {
                int port = int.Parse(reqResp["Port"]);
                // The server is restarted only when the posted port differs from the saved one.
                if (port != settings.Port)
                {
                    settings.Port = port;
                    requiredRestartServer = true;
                }
            }
            catch
            {
            }

            try
            {
                // Dpi is parsed with the thread's current culture, while the two label sizes name
                // CurrentCulture explicitly.
                settings.Dpi = float.Parse(reqResp["Dpi"]);
            }
            catch { }

            try
            {
                settings.LabelWidth = float.Parse(reqResp["LabelWidth"], System.Globalization.CultureInfo.CurrentCulture);
            }
            catch { }

            settings.ForceLabelWidth = bool.Parse(reqResp["ForceLabelWidth"]);

            try
            {
                settings.LabelHeight = float.Parse(reqResp["LabelHeight"], System.Globalization.CultureInfo.CurrentCulture);
            }
            catch { }

            settings.ForceLabelHeight = bool.Parse(reqResp["ForceLabelHeight"]);

            string s = Uri.UnescapeDataString(reqResp["RibbonColor"]);

            try
            {
                // Colours arrive URL-encoded, for example "%23000000" decodes to "#000000".
                settings.RibbonColor = HttpUtility.UrlDecode(reqResp["RibbonColor"]);
            }
            catch { }

            try
            {
                settings.BackColor = HttpUtility.UrlDecode(reqResp["BackColor"]);
            }
            catch { }

            settings.Antialias = bool.Parse(reqResp["Antialias"]);

            try
            {
                settings.CmdEncoding = int.Parse(reqResp["CmdEncoding"]);
            }
            catch { }

            // Saves before reopening the server, so a new port is already on disk even when
            // opening it fails and 500 is returned.
            settings.Save();

            if (requiredRestartServer)
            {
                try
                {
                    // Starts the same server on the new port, then points the printer at it. For
                    // example, a change from 9100 to 9101 is written, served and then configured
                    // in that order.
                    if (!httpServer.Start(settings.Port))
                        throw new Exception($"port {settings.Port} cannot be opened");
                    PrinterManager.ConfigurePrinterPort(settings.Port);
                    Serilog.Log.Information($"Printer port changed to {settings.Port}");
                    return 200;
                }
                catch(Exception ex)
                {
                    Serilog.Log.Error("On Set Settings: Could not change port - " + ex.Message);
                    return 500;
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("On Set Settings: " + ex.Message);
            return 500;
        }

        return 200;
    }

    /// <summary>
    /// Only Action is required. Action and FileFormat are stored as sent, while FileFolder and
    /// PrintTo are URL-decoded. A CompressionQuality that does not parse keeps its old value.
    /// </summary>
    private int OnSetAction(HttpReqResp reqResp)
    {
        try
        {
            if (reqResp["Action"] == null) return 400;

            Settings s = Settings.FromFile();

            s.Action = reqResp["Action"] ?? "";

            try
            {
                s.FileFolder = HttpUtility.UrlDecode(reqResp["FileFolder"]) ?? "";
            }
            catch { }

            s.FileFormat = reqResp["FileFormat"] ?? "";

            try
            {
                s.CompressionQuality = int.Parse(reqResp["CompressionQuality"], System.Globalization.CultureInfo.CurrentCulture);
            }
            catch { }

            try
            {
                s.PrintTo = HttpUtility.UrlDecode(reqResp["PrintTo"]) ?? "";
            }
            catch { }

            s.Save();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("On Set Action: " + ex.Message);
            return 500;
        }

        return 200;
    }

    /// <summary>
    /// Returns 400 when LicenseKey is missing. If decoding throws, the key is cleared rather than
    /// kept, and either way the result is saved.
    /// </summary>
    private int OnSetLicense(HttpReqResp reqResp)
    {
        try
        {
            if (reqResp["LicenseKey"] == null) return 400;

            Settings s = Settings.FromFile();

            try
            {
                s.LicenseKey = HttpUtility.UrlDecode(reqResp["LicenseKey"]);
            }
            catch
            {
                s.LicenseKey = "";
            }

            s.Save();

        }
        catch (Exception ex)
        {
            Serilog.Log.Error("On Set License: " + ex.Message);
            return 500;
        }

        return 200;
    }

    /// <summary>
    /// Picks the one bundled resource whose FileName equals the requested file, decodes its Base64
    /// content and writes the raw bytes with its MIME type. Single throws when there are no matches
    /// or several, and that is logged while 200 is still returned.
    /// </summary>
    private int OnResource(HttpReqResp reqResp)
    {
        try
        {
            var sr = _resources.Contents.Single(sr => reqResp.ResourceFile == sr.FileName);
            if (sr != null)
            {
                reqResp.SetHeader("Content-Type", sr.MimeType);
                byte[] contentArray = Convert.FromBase64String(sr.ContentBase64);
                reqResp.Response.Write(contentArray, 0, contentArray.Length);
            }
            else if (reqResp.ResourceFile.EndsWith(".js"))
            {
                reqResp.SetHeader("Content-Type", "text/javascript");
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("On Resource: " + ex.Message);
        }

        return 200;
    }

    /// <summary>
    /// The "log" query value selects a file. The page lists every file in the logs folder sorted by
    /// name in descending order, after a blank first option, and marks the selected one.
    /// </summary>
    private int OnLogs(HttpReqResp reqResp)
    {
        try
        {
            string selectedLogFile = reqResp["log"] ?? "";
            string response = StaticResources.HTML_LOGS_PAGE;
            response = response.Replace("{NAME}", MainProgram.NAME + " Logs");
            response = response.Replace("{VERSION}", MainProgram.VERSION);
            response = response.Replace("{PRODUCT_URL}", StaticResources.PRODUCT_URL ?? "");
            try
            {
                StringBuilder logs = new StringBuilder();
                logs.AppendLine("<option></options>");

                DirectoryInfo d = new DirectoryInfo(Settings.GetLogsFolder);

                foreach (FileInfo file in d.GetFiles().OrderByDescending(f => f.Name))
                {
                    logs.Append("<option");
                    logs.Append(selectedLogFile == file.Name ? " selected" : "");
                    logs.Append($">{HttpUtility.HtmlEncode(file.Name)}</options>");
                }
                response = response.Replace("{LOGS_FILES}", logs.ToString());

                if (string.IsNullOrWhiteSpace(selectedLogFile))
                {
                    response = response.Replace("{LOGS_ENTRIES}", "");
                }
                else
                {
                    // Path.GetFileName keeps only the last path segment, so "../x/a.txt" becomes
                    // "a.txt" and only files directly in the logs folder can be read.
                    string logFileName = System.IO.Path.Combine(Settings.GetLogsFolder, System.IO.Path.GetFileName(selectedLogFile));
                    if (File.Exists(logFileName))
                    {
                        // FileShare.ReadWrite allows reading a file that the logger still has open
                        // for writing. The content is HTML-encoded before it is inserted.
                        using (FileStream fileStream = File.Open(logFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (var streamReader = new StreamReader(fileStream))
                            {
                                response = response.Replace("{LOGS_ENTRIES}", HttpUtility.HtmlEncode(streamReader.ReadToEnd()));
                            }
                        }
                    }
                    else
                    {
                        response = response.Replace("{LOGS_ENTRIES}", "");
                    }
                }
            }
            catch
            {
                response = response.Replace("{LOGS_FILES}", "");
            }

            reqResp.Write(response);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("On Logs: " + ex.Message);
        }

        return 200;
    }

    /// <summary>
    /// Returns the raw text of one log file named by LogDay. A missing parameter gives 400. An
    /// empty value or an unknown file gives 200 with no body, and a read error gives 500.
    /// </summary>
    private int OnViewLogs(HttpReqResp reqResp)
    {
        try
        {
            if (reqResp["LogDay"] == null) return 400;

            string logday = reqResp["LogDay"];

            if (string.IsNullOrWhiteSpace(logday)) return 200;

            string logFileName = System.IO.Path.Combine(Settings.GetLogsFolder, System.IO.Path.GetFileName(logday));
            if (File.Exists(logFileName))
            {
                reqResp.Write(File.ReadAllText(logFileName));
                return 200;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("On View Logs: " + ex.Message);
            return 500;
        }

        return 200;
    }

    /// <summary>
    /// Fills only the name, version and product URL tokens of the help template, and always answers
    /// 200.
    /// </summary>
    private int OnHelp(HttpReqResp reqResp)
    {
        try
        {
            string response = StaticResources.HTML_HELP_PAGE;
            response = response.Replace("{NAME}", MainProgram.NAME + " Help");
            response = response.Replace("{VERSION}", MainProgram.VERSION);
            response = response.Replace("{PRODUCT_URL}", StaticResources.PRODUCT_URL ?? "");

            reqResp.Write(response);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("On Help: " + ex.Message);
        }

        return 200;
    }

    /// <summary>
    /// The X-File-Names header holds a JSON array of objects with a "name" key, or "[]". "[]"
    /// clears the stored list and deletes every file in the fonts folder. Otherwise the body holds,
    /// for each name in order, a 4-byte big-endian length followed by that many bytes, and each
    /// non-empty file is written to the fonts folder.
    /// </summary>
    private int OnSetFonts(HttpReqResp reqResp)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(reqResp.Headers["X-File-Names"])) return 400;

            Settings s = Settings.FromFile();

            try
            {
                string jf = s.JsonCustomFonts;
                string fileNames = reqResp.Headers["X-File-Names"]; //This can be a list of file names or "[]" when no file uploaded or when the user clears the current list

                if (fileNames.Trim() == "[]") //empty uploaded files
                {
                    s.JsonCustomFonts = "[]";

                    //clean current custom fonts
                    if (Directory.Exists(Settings.GetFontsFolder))
                    {
                        foreach (string fileName in Directory.GetFiles(Settings.GetFontsFolder))
                        {
                            File.Delete(fileName);
                        }
                    }
                }
                else
                {
                    List<string> fileNamesList = new List<string>();

                    // A header that is not a JSON array of objects, or an entry without "name",
                    // throws and ends in 500 without saving.
                    ArrayList fileNamesListDecoded = (ArrayList)JSON.JsonDecode(fileNames);

                    foreach (Hashtable f in fileNamesListDecoded)
                    {
                        fileNamesList.Add(f["name"].ToString());
                    }

                    if (fileNamesList.Count > 0)
                    {
                        //this list contains the list of font's content (bytes)
                        List<byte[]> filesList = new List<byte[]>();
                        MemoryStream result = new MemoryStream();

                        //read 4 bytes which indicate the length of each file followed by the file's content (bytes)
                        reqResp.Body.Position = 0L;
                        foreach (string fileName in fileNamesList)
                        {
                            byte[] indicatorbuf = new byte[4];
                            int rindicatoroffset = 0;
                            while (rindicatoroffset < 4)
                            {
                                int rindicatorCount = reqResp.Body.Read(indicatorbuf, rindicatoroffset, 4 - rindicatoroffset);
                                if (rindicatorCount <= 0) // stream is finished
                                {
                                    break;
                                }
                                rindicatoroffset += rindicatorCount;
                            }

                            // The length prefix is big-endian, so on a little-endian machine it is
                            // reversed before conversion. For example, bytes 00 00 01 00 become 00
                            // 01 00 00, and ToUInt32 reads that as 256.
                            if (BitConverter.IsLittleEndian)
                                Array.Reverse(indicatorbuf);

                            uint cl = BitConverter.ToUInt32(indicatorbuf, 0);

                            // A zero length writes no file and moves straight to the next name,
                            // which keeps the remaining prefixes aligned.
                            if (cl > 0) //read only files with length greater than 0
                            {
                                byte[] buffer = new byte[2048 * 4];
                                long offset = 0;
                                // Reads in chunks of at most 8192 bytes. The cast to int is exact
                                // because count never exceeds the buffer size. If the body ends
                                // early, the loop stops and the bytes read so far are still
                                // written.
                                while (offset < cl)
                                {
                                    var count = (int)Math.Min(buffer.Length, cl - offset);
                                    int rcount = reqResp.Body.Read(buffer, 0, count);
                                    if (rcount == 0) // stream is finished
                                    {
                                        break;
                                    }
                                    result.Write(buffer, 0, rcount);
                                    offset += rcount;
                                }
                                filesList.Add(result.ToArray());

                                // Utils.CleanFileName is applied before the name is combined with
                                // the fonts folder.
                                string filePath = Path.Combine(Settings.GetFontsFolder, Utils.CleanFileName(fileName));
                                try
                                {
                                    File.WriteAllBytes(filePath, result.ToArray());
                                }
                                catch (Exception ex1)
                                {
                                    throw new Exception("Could not save font file name: " + filePath, ex1);
                                }
                            }
                            // SetLength(0) also moves the position back to 0, so the same stream
                            // is reused empty for the next file.
                            result.SetLength(0);
                        }

                        result.Dispose();

                        // The stored list becomes the raw header text. Font files already in the
                        // folder are not removed in this branch.
                        s.JsonCustomFonts = fileNames;
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("On Set Fonts: " + ex.Message);
                return 500;
            }

            // The setting is saved only if every file was read and written. A failure partway
            // returns 500, but files already written stay on disk.
            s.Save();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("On Set Fonts: " + ex.Message);
            return 500;
        }

        return 200;
    }

    /// <summary>
    /// Works like OnSetFonts, using the graphics folder and JsonCustomGraphics: "[]" empties both,
    /// and otherwise length-prefixed files are read from the body in the order of the header names.
    /// </summary>
    private int OnSetGraphics(HttpReqResp reqResp)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(reqResp.Headers["X-File-Names"])) return 400;

            Settings s = Settings.FromFile();

            try
            {
                string jf = s.JsonCustomGraphics;
                string fileNames = reqResp.Headers["X-File-Names"]; //This can be a list of file names or "[]" when no file uploaded or when the user clears the current list

                if (fileNames.Trim() == "[]") //empty uploaded files
                {
                    s.JsonCustomGraphics = "[]";

                    //clean current custom Graphics
                    if (Directory.Exists(Settings.GetGraphicsFolder))
                    {
                        foreach (string fileName in Directory.GetFiles(Settings.GetGraphicsFolder))
                        {
                            File.Delete(fileName);
                        }
                    }
                }
                else
                {
                    List<string> fileNamesList = new List<string>();

                    ArrayList fileNamesListDecoded = (ArrayList)JSON.JsonDecode(fileNames);

                    foreach (Hashtable f in fileNamesListDecoded)
                    {
                        fileNamesList.Add(f["name"].ToString());
                    }

                    if (fileNamesList.Count > 0)
                    {
                        //this list contains the list of graphic's content (bytes)
                        List<byte[]> filesList = new List<byte[]>();
                        MemoryStream result = new MemoryStream();

                        //read 4 bytes which indicate the length of each file followed by the file's content (bytes)
                        reqResp.Body.Position = 0L;
                        foreach (string fileName in fileNamesList)
                        {
                            byte[] indicatorbuf = new byte[4];
                            int rindicatoroffset = 0;
                            while (rindicatoroffset < 4)
                            {
                                int rindicatorCount = reqResp.Body.Read(indicatorbuf, rindicatoroffset, 4 - rindicatoroffset);
                                if (rindicatorCount <= 0) // stream is finished
                                {
                                    break;
                                }
                                rindicatoroffset += rindicatorCount;
                            }

                            // The 4-byte big-endian prefix is converted as in OnSetFonts, so bytes
                            // 00 00 20 00 give a length of 8192.
                            if (BitConverter.IsLittleEndian)
                                Array.Reverse(indicatorbuf);

                            uint cl = BitConverter.ToUInt32(indicatorbuf, 0);

                            if (cl > 0) //read only files with length greater than 0
                            {
                                byte[] buffer = new byte[2048 * 4];
                                long offset = 0;
                                while (offset < cl)
                                {
                                    var count = (int)Math.Min(buffer.Length, cl - offset);
                                    int rcount = reqResp.Body.Read(buffer, 0, count);
                                    if (rcount == 0) // stream is finished
                                    {
                                        break;
                                    }
                                    result.Write(buffer, 0, rcount);
                                    offset += rcount;
                                }
                                filesList.Add(result.ToArray());

                                // Each graphic goes to the graphics folder under its cleaned name,
                                // and a file with the same name is overwritten.
                                string filePath = Path.Combine(Settings.GetGraphicsFolder, Utils.CleanFileName(fileName));
                                try
                                {
                                    File.WriteAllBytes(filePath, result.ToArray());
                                }
                                catch (Exception ex1)
                                {
                                    throw new Exception("Could not save graphic file name: " + filePath, ex1);
                                }
                            }
                            result.SetLength(0);
                        }

                        result.Dispose();

                        // Stores the header as sent. Existing graphics that are not in the new
                        // list remain in the folder.
                        s.JsonCustomGraphics = fileNames;
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("On Set Graphics: " + ex.Message);
                return 500;
            }

            s.Save();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("On Set Graphics: " + ex.Message);
            return 500;
        }

        return 200;
    }
}
