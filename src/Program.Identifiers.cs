/*
 * Holds fixed identifier strings; AppIdentifier is the value the HTTP server sends in its Server
 * header.
 */
using Serilog;
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows.Forms;

static partial class Program
{
    internal static string AppIdentifier = "d8861875-cc83-4257-bdca-eac3164b1c38";
    internal static string StartupFileName = "29519021-2dae-4bab-9006-c9e94b9f77f5";
}
