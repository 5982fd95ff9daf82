using VirtualZPLPrinterWindows.Properties;
using System;
using System.Windows.Forms;

static partial class AppStartup
{
    /// <summary>
    /// Das ist der Haupteinstiegspunkt für die Anwendung.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        Program.Main(args);
    }
}
