/*
 * Starts the tray app after registering code-page encodings and a daily rolling file log. When the
 * first argument is a switch prefixed with "/" or "-", it handles that switch and exits without
 * taking the single-instance lock. Otherwise a named mutex keeps one instance running, AppInit
 * starts the local service on the configured port, and the tray form runs the message loop.
 */
using Serilog;
using System;
using System.Globalization;
using System.Threading;

static partial class Program
{

    /// <summary>
    /// This name is also the mutex name, the temp-file prefix for failed payloads and the
    /// notification title.
    /// </summary>
    internal static string AppName = "Virtual ZPL Printer";

    internal static string ProductName = StringDecoder.Decode(2077290159);
    /// <summary>
    /// Keeping the mutex in a static field holds a reference to it for the whole process lifetime.
    /// </summary>
    static Mutex _ApplicationMutex = null;
    

    /// <summary>
    /// The main entry point for the application.
    /// </summary> 
    [STAThread]
    internal static void Main(string[] args)
    {
        // This must run before any Encoding.GetEncoding call on a legacy code page, such as those
        // in LabelPrintService.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        Log.Logger = new Serilog.LoggerConfiguration()
              .MinimumLevel.Information()
              .WriteTo.File(AppSettings.GetCacheFilePath(), Serilog.Events.LogEventLevel.Verbose, "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] ({MachineName}/{ThreadId}) {Message}{NewLine}{Exception}", rollingInterval: RollingInterval.Day)
              .CreateLogger();

        if (args.Length > 0)
        {
            // An argument without a switch prefix is ignored, and the app starts normally.
            if (args[0][0] == '/' || args[0][0] == '-')
            {
                var appConfig = AppSettings.Load();

                var param = args[0].Substring(1);
                if (param == StringDecoder.Decode(2077294300) || param == StringDecoder.Decode(2077294280))
                {
                    SystemHelper.OpenTarget(StringDecoder.Decode(2077291720) + appConfig.GetPort() + StringDecoder.Decode(2077291824));
                }
                else if (param == StringDecoder.Decode(2077294446))
                {
                    SystemHelper.OpenTarget(StringDecoder.Decode(2077291720) + appConfig.GetPort() + StringDecoder.Decode(2077291903));
                }
                else if (param == StringDecoder.Decode(2077294408))
                {
                    SystemHelper.OpenTarget(StringDecoder.Decode(2077291720) + appConfig.GetPort() + StringDecoder.Decode(2077291927));
                }
                else if (param == StringDecoder.Decode(2077290183))
                {
                    ServiceHost.HandleCommand();
                }
                else if (param == "p" || param == "port")
                {
                    MessageBox.Show($"Port: {appConfig.GetPort()}");
                }

                // Every switch, even an unrecognized one, exits here before the mutex is taken.
                return;
            }
        }

        // If another process already owns this name, lockWasTaken is false and this instance
        // exits.
        _ApplicationMutex = new Mutex(true, AppName, out bool lockWasTaken);

        if (!lockWasTaken)
            return;

        // Culture-sensitive conversions on this thread, such as Convert.ToSingle of a string, then
        // use "." as the decimal separator.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        AppDomain.CurrentDomain.UnhandledException += OnCurrentDomain_UnhandledException;
        if (!AppInit())
            return;

        AppStartup.ConfigureApplication();
        System.Windows.Forms.Application.Run(new TrayForm());
    }

    static bool AppInit()
    {
        var appConfig = AppSettings.Load();

        try
        {
            var printerHandler = new LabelPrinterHandler(appConfig.GetPort());
            // If the router ends up on a port other than the configured one, that port is saved so
            // later launches and switches use it.
            if (printerHandler.Router.GetPort() != appConfig.GetPort())
            {
                appConfig.SetPort(printerHandler.Router.GetPort());
                appConfig.Save();
            }

            var serviceUrl = ServiceHost.BuildUrl(appConfig.GetPort());
            ServiceHost.Start(serviceUrl);
        }
        catch (Exception ex)
        {
            Log.Error("Fail during initialization of application settings:" + ex.Message);
            // Any failure here, including a failed service start, ends the app before any UI is
            // shown.
            return false;
        }

        return true;
    }

    private static void OnApplication_ThreadException(object sender, ThreadExceptionEventArgs e)
    {
       
    }

    private static void OnCurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        
    }

}
