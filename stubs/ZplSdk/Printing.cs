// Stand-in for the printing part of the ZPL rendering SDK (namespace
// Neodynamic.SDK.ZPLPrinter.Printing). Its printers are the folders under "zplprinter-spool" in
// the temp folder; a print job writes each page, once a copy, into the folder of its printer,
// "Default" for the default printer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Neodynamic.SDK.ZPLPrinter.Printing
{
    public enum CommunicationType
    {
        Local,
        InternetPrinting
    }

    public static class Utils
    {
        internal static string SpoolFolder => Path.Combine(Path.GetTempPath(), "zplprinter-spool");

        public static string[] GetInstalledPrinters()
        {
            if (!Directory.Exists(SpoolFolder))
                return new string[0];
            return Directory.GetDirectories(SpoolFolder).Select(Path.GetFileName).ToArray();
        }
    }

    public sealed class Communication
    {
        public CommunicationType CommunicationType { get; set; }
    }

    public sealed class PrinterSettings
    {
        public float Dpi { get; set; }
        public bool UseDefaultPrinter { get; set; }
        public string PrinterName { get; set; }
        public Communication Communication { get; } = new Communication();
    }

    public class WindowsPrintJob : IDisposable
    {
        private readonly PrinterSettings settings;

        public WindowsPrintJob(PrinterSettings printerSettings)
        {
            settings = printerSettings;
        }

        /// <summary>The last three arguments are accepted and not used by the stand-in.</summary>
        public void PrintImage(List<byte[]> pages, int copies, string unusedName, int unusedX, int unusedY)
        {
            Spool(pages, copies);
        }

        protected void Spool(List<byte[]> pages, int copies)
        {
            string printer = settings.UseDefaultPrinter || string.IsNullOrEmpty(settings.PrinterName) ? "Default" : settings.PrinterName;
            string folder = Path.Combine(Utils.SpoolFolder, printer);
            Directory.CreateDirectory(folder);
            string job = DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            for (int copy = 1; copy <= copies; copy++)
            {
                for (int i = 0; i < pages.Count; i++)
                {
                    string extension = pages[i].Length > 3 && pages[i][0] == '%' && pages[i][1] == 'P' ? ".pdf" : ".png";
                    File.WriteAllBytes(Path.Combine(folder, $"{job}_{copy}_{i + 1}{extension}"), pages[i]);
                }
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class UnixPrintJob : WindowsPrintJob
    {
        public UnixPrintJob(PrinterSettings printerSettings) : base(printerSettings)
        {
        }

        public void PrintPDF(List<byte[]> pages, int copies)
        {
            Spool(pages, copies);
        }
    }
}
