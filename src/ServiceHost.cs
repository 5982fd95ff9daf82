using System;
using Serilog;

/// <summary>
/// The address the printer answers on, and the Windows printer queue that sends to it.
/// </summary>
internal static class ServiceHost
{
    internal static string HostAddress { get; private set; }

    internal static string BuildUrl(int port)
    {
        return $"127.0.0.1:{port}";
    }

    internal static void Start(string url)
    {
        HostAddress = url;
        Log.Information("Virtual printer answers on " + url);
    }

    /// <summary>
    /// Installs the printer queue named Program.AppName on a port for the saved address, replacing
    /// the queue and port of an earlier install.
    /// </summary>
    internal static void HandleCommand()
    {
        int port = AppSettings.Load().GetPort();
        string url = BuildUrl(port);
        var portInfo = PrinterSpooler.CreatePortInfo(url, port);

        try { PrinterSpooler.RemovePrinter(Program.AppName); }
        catch (Exception ex) { Log.Information("No printer to remove: " + ex.Message); }

        try { PrinterSpooler.RemovePort(portInfo); }
        catch (Exception ex) { Log.Information("No port to remove: " + ex.Message); }

        try
        {
            PrinterSpooler.AddPort(portInfo);
            PrinterSpooler.InstallPrinter(Program.AppName, url);
            Log.Information($"Installed printer {Program.AppName} on port {url}");
        }
        catch (Exception ex)
        {
            Log.Error("Could not install the printer: " + ex.Message);
            throw;
        }
    }
}
