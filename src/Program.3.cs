using Serilog;
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    internal static string AppIdentifier = "d8861875-cc83-4257-bdca-eac3164b1c38";
    internal static string StartupFileName = "29519021-2dae-4bab-9006-c9e94b9f77f5";

    private static Mutex? _mutex = null;

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(AppSettings.GetLogFilePath(),
                fileSizeLimitBytes: 1073741824L,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31)
            .CreateLogger();

        if (args.Length > 0 && (args[0][0] == '/' || args[0][0] == '-'))
        {
            var CFG = AppSettings.GetInstance();

            switch(args[0].Substring(1))
            {
                case "p":
                case "port":
                    Dialogs.ShowMessage($"Port: {CFG.GetPort()}");
                    break;
                case "settings":
                    Dialogs.ShowMessage($"Port: {CFG.GetPort()}");
                    break;
                case "logs":
                    Dialogs.ShowMessage($"Port: {CFG.GetPort()}");
                    break;
                case "install":
                    ServiceHost.InstallPrinters();
                    break;
            }
            return;
        }

        bool createdNew;
        _mutex = new Mutex(true, AppIdentifier, out createdNew);

        if (!createdNew)
        {
            return;
        }

        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        
        AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);            

        if (!StartWebServer())
            return;

        Startup.Initialize();

        Application.Run(new MainForm());
    }

    private static bool StartWebServer()
    {
        ApiServer? server = null;
        var CFG = AppSettings.GetInstance();
        try
        {
            server = new ApiServer(CFG.GetPort());

            if (server.Routes.GetPort() != CFG.GetPort())
            {
                CFG.SetPort(server.Routes.GetPort()); // save the new listening port, if changed
                CFG.Save();
            }

            string host = ServiceHost.GetHostAddress(CFG.GetPort());

            ServiceHost.SetHostAddress(host);
        }
        catch (Exception ex)
        {
            Log.Error("Error starting HTTP listener: " + ex.Message);
            return false;
        }

        return true;
    }

    private static void ThreadExceptionHandler(object sender, ThreadExceptionEventArgs args)
    {
    }

    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
    {
    }
}
