/*
 * Registers and removes Windows print queues and asks a port monitor to act on a port, all through
 * winspool.drv calls. RunXcvCommand opens a monitor's Xcv handle, copies a PrinterInfo record into
 * unmanaged memory and hands it to XcvData with a command name. CreatePrinterInfo builds that
 * record, and the port-deletion helpers pass it on. InstallPrinter fills a PrinterConfig and calls
 * AddPrinter. RemovePrinter opens a queue by name and deletes it. Every opened handle and
 * allocated buffer is released in finally blocks, and failures to open or add become exceptions
 * that carry the Win32 error text.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

#pragma warning disable SYSLIB1054
#pragma warning disable SYSLIB1054 // Use 'DllImportAttribute' instead of 'DllImport' to generate P/Invoke marshalling code at compile time
internal sealed partial class PrinterSpooler
{
    //Windows API Calls
    [DllImport("winspool.drv", EntryPoint = "AddPrinter", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr AddPrinter(string? pName, uint Level, [In] ref PrinterConfig pPrinter);

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, ref PrinterDefaults pd);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter")]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "DeletePrinter")]
    private static extern bool DeletePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "XcvDataW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool XcvData(IntPtr hXcv, string pszDataName, IntPtr pInputData, uint cbInputData, out IntPtr pOutputData, uint cbOutputData, out uint pcbOutputNeeded, out uint pwdStatus);

    [DllImport("winspool.drv", EntryPoint = "EnumPortsA", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
    private static extern int EnumPorts(string? pName, int Level, IntPtr lpbPorts, int cbBuf, ref int pcbNeeded, ref int pcReturned);

    //Internal Funtions 
    internal static void DeleteLocalPort(PrinterInfo info) => RunXcvCommand(info, "DeletePort", StringDecoder.Decode(2077640283));
    /// <summary>
    /// DeleteLocalPort and DeleteRemotePort send the same DeletePort command to the monitor named
    /// by the same decoded constant.
    /// </summary>
    internal static void DeleteRemotePort(PrinterInfo info) => RunXcvCommand(info, "DeletePort", StringDecoder.Decode(2077640283));

    /// <summary>
    /// Name selects the monitor and Operation is the XcvData command name. The port details travel
    /// inside info.
    /// </summary>
    internal static void RunXcvCommand(PrinterInfo info, string Operation, string Name)
    {
        PrinterDefaults pd = new PrinterDefaults();
        uint st;

        // Opening the Xcv monitor handle asks only for server-administer access. DataType and
        // DevMode stay zero, so they are passed as null pointers.
        pd.DesiredAccess = AccessRights.ServerAdminister;

        //Opening "XcvMonitor NAME_OF_MONITOR"...
        if (!OpenPrinter(",XcvMonitor " + Name, out IntPtr hXcvMonitor, ref pd))
            throw new Exception("OpenPrinter \"," + Name + "\" " + new Win32Exception(Marshal.GetLastWin32Error()).Message);

        try
        {
            //Ask the port monitor to perform the operation on the port
            int hduSize = Marshal.SizeOf<PrinterInfo>(info);
            // BufferSize is set to the marshalled size of the struct itself before copying, so the
            // record reports its own length. That size is fixed by the ByValTStr and ByValArray
            // sizes in PrinterInfo.
            uint hduOut = (uint)hduSize;
            info.BufferSize = hduOut;
            IntPtr hdu = Marshal.AllocHGlobal((int)hduOut);
            Marshal.StructureToPtr<PrinterInfo>(info, hdu, true);
            try
            {
                // No output buffer is offered (size 0), so only the success flag and the status
                // code st are used. A false result throws with both st and the last Win32 error.
                if (!XcvData(hXcvMonitor, Operation, hdu, hduOut, out _, 0u, out _, out st))
                    throw new Exception("XcvData " + Operation + ", status = " + st + " " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                
            }
            finally { Marshal.FreeHGlobal(hdu); }
        }
        finally
        {
            // The buffer is freed in the inner finally before this runs, so the handle outlives
            // every use of the unmanaged copy.
            ClosePrinter(hXcvMonitor);
        }
    }

    internal static PrinterInfo CreatePrinterInfo(string printerName, int portNumber)
    {
        // Status, Queue and Buffer stay at their defaults. BufferSize is filled later by
        // RunXcvCommand.
        return new PrinterInfo {
            Version = 1u,
            Priority = 1u,
            PortNumber = (uint)portNumber,
            Attributes = 0u,
            PrinterName = printerName,
            PrintProcessor = StringDecoder.Decode(2077640501),
            DataType = StringDecoder.Decode(2077640501),
            Location = string.Empty,
            CurrentJobs = 0u,
            AveragePpm = 1u};                
    }

    internal static void InstallPrinter(string printerName, string portName)
    {
        IntPtr none = new IntPtr(0);
        PrinterConfig config = default(PrinterConfig);
        config.ServerName = string.Empty;
        config.PrinterName = printerName;
        config.ShareName = string.Empty;
        config.PortName = portName;
        // The driver name and location come from decoded constants. Processor and data type are
        // fixed to WinPrint and RAW.
        config.DriverName = StringDecoder.Decode(2077640485);
        config.Comment = string.Empty;
        config.Location = StringDecoder.Decode(2077640463);
        config.DevMode = none;
        config.SepFile = string.Empty;
        config.PrintProcessor = "WinPrint";
        config.DataType = "RAW";
        config.Parameters = string.Empty;
        config.SecurityDescriptor = none;
        // 4097 is 0x1001, setting bits 0x1 and 0x1000 of the printer attributes.
        config.Attributes = 4097u;

        // Level 2 tells AddPrinter to read config with the PrinterConfig layout, and a null server
        // name targets the local machine. The field order of PrinterConfig must match that native
        // layout.
        IntPtr hPrinter = AddPrinter(null, 2u, ref config);
        if (hPrinter == IntPtr.Zero)
            throw new Exception(StringDecoder.Decode(2077291014) + printerName + "\" " + new Win32Exception(Marshal.GetLastWin32Error()).Message);

        // The returned handle is needed only to prove success, so it is closed at once.
        ClosePrinter(hPrinter);
    }

    internal static bool RemovePrinter(string printerName)
    {
        PrinterDefaults pd = new PrinterDefaults { DesiredAccess = AccessRights.PrinterAllAccess };

        if (!OpenPrinter(printerName, out IntPtr hPrinter, ref pd))
            throw new Exception(StringDecoder.Decode(2077640637) + printerName + "\" " + new Win32Exception(Marshal.GetLastWin32Error()).Message);

        try
        {
            // A failed open throws, but a failed delete only returns false, so callers must check
            // the result. The handle is closed after DeletePrinter returns.
            return DeletePrinter(hPrinter);
        }
        finally
        {
            ClosePrinter(hPrinter);
        }
    }

    private enum AccessRights : uint
    {
        ServerAdminister = 0x1,
        PrinterAllAccess = 0xF000C
    }

    private struct PrinterDefaults
    {
        public IntPtr DataType;
        public IntPtr DevMode;
        public AccessRights DesiredAccess;
    }

    // Define the structure for the call to setup a printer port
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PrinterInfo
    {
        /// <summary>
        /// ByValTStr strings are stored inline with room for a terminator, so a 64-char limit keeps
        /// at most 63 characters and longer values are cut. Changing any SizeConst changes the size
        /// sent to XcvData.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string PrinterName;

        public uint Version;

        public uint Priority;

        public uint BufferSize;

        public uint Attributes;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 49)]
        public string DataType;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string Location;

        public uint Status;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string Queue;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string PrintProcessor;

        /// <summary>
        /// The 540 bytes are stored inline in the marshalled record, not as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 540)]
        public byte[] Buffer;

        public uint PortNumber;

        public uint CurrentJobs;

        public uint AveragePpm;
    }

    internal struct PortDescriptor {
        public string Name;
        public string Description;
        public string Monitor;
        public PortKind PortType;
        internal int Flags;
    }

    // Define the structure for the call to add a printer
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct PrinterConfig
    {
        [MarshalAs(UnmanagedType.LPTStr)]
        public string ServerName;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string PrinterName;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string ShareName;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string PortName;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string DriverName;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string Comment;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string Location;

        public IntPtr DevMode;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string SepFile;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string PrintProcessor;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string DataType;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string Parameters;

        public IntPtr SecurityDescriptor;

        public uint Attributes;

        public uint Priority;

        public uint DefaultPriority;

        public uint StartTime;

        public uint UntilTime;

        public uint Status;

        public uint JobCount;

        public uint AveragePpm;
    }
}
