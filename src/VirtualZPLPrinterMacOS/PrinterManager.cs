namespace VirtualZPLPrinterMacOS
{
    static class PrinterManager
    {
        /// <summary>
        /// Makes the CUPS queue MainProgram.NAME send to this machine's printer port.
        /// </summary>
        internal static void ConfigurePrinterPort(int port)
        {
            string? printerPort = CUPS.GetPrinterPort(MainProgram.NAME);
            if (printerPort == null)
            {
                CUPS.AddPrinter(MainProgram.NAME, port.ToString());
            }
            else if (printerPort != port.ToString())
            {
                CUPS.UpdatePrinter(MainProgram.NAME, port.ToString());
            }
        }

        internal static void RemoveAllVirtualZPLPrinter()
        {
            foreach (string printer in CUPS.GetInstalledPrinters() ?? new string[0])
            {
                if (printer.StartsWith(MainProgram.NAME))
                {
                    CUPS.RemovePrinter(printer);
                }
            }
        }
    }
}
