using System;
using System.Text;
using Serilog;

/// <summary>
/// Starts the printer's server: raw ZPL on the socket, and the data_in and file_in HTTP routes.
/// </summary>
internal sealed class LabelPrinterHandler
{
    internal HttpServer Router { get; } = new HttpServer();

    internal LabelPrinterHandler(int port)
    {
        Router.AddRoute("data_in", OnDataIn);
        Router.AddRoute("file_in", OnFileIn);

        if (!Router.Start(port))
            throw new Exception($"Could not listen on port {port}");

        Log.Information($"Started printer server at port {Router.GetPort()}");
    }

    private int OnDataIn(HttpExchange exchange)
    {
        var body = exchange.GetBody();
        if (body == null || body.Length == 0)
            return 400;

        byte[] data = body.ToArray();
        Encoding encoding = Encoding.UTF8;
        if (data[0] != (byte)'{' || data[data.Length - 1] != (byte)'}')
        {
            try { encoding = Encoding.GetEncoding(AppSettings.Load().GetCmdEncoding()); }
            catch { }
        }

        LabelPrintService.PrintZpl(encoding.GetString(data));
        return 200;
    }

    private int OnFileIn(HttpExchange exchange)
    {
        Log.Information("Printing file " + exchange.GetHeaders()["X-File"]?.Trim());
        return OnDataIn(exchange);
    }
}
