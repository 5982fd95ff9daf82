using Serilog;

namespace VirtualZPLPrinterMacOS
{
    static class MainProgram
    {
        // Also the name of the CUPS queue, so it holds no spaces.
        internal const string NAME = "VirtualZPLPrinter";
        internal const string VERSION = "1.0.0";

        internal static System.Threading.Mutex mutex;

        private static Dispatch _dispatch;

        internal static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Error($"Unhandled exception: {e.ExceptionObject}");
        }

        /// <summary>
        /// Starts the printer server on the saved port (0: any free port), saves the port it really
        /// got and points the CUPS queue at it.
        /// </summary>
        internal static bool StartService()
        {
            try
            {
                Settings settings = Settings.FromFile();
                _dispatch = new Dispatch(settings.Port);
                if (_dispatch.httpServer.Port != settings.Port)
                {
                    settings.Port = _dispatch.httpServer.Port;
                    settings.Save();
                }

                try
                {
                    PrinterManager.ConfigurePrinterPort(settings.Port);
                }
                catch (Exception ex)
                {
                    Log.Error($"Could not configure the printer queue: {ex.Message}");
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Could not start the printer service: {ex.Message}");
                return false;
            }
        }
    }
}
