/*
 * Adds and removes printer ports by sending named commands to the local port monitor through the
 * spooler's XcvData channel, and deletes printers by name. AddPort and RemovePort both route
 * through ExecuteXcvCommand, which opens the monitor, copies a PortInfo into unmanaged memory and
 * sends it. It then frees the buffer and closes the handle in nested finally blocks.
 * CreatePortInfo builds the PortInfo those calls expect. Failures from opening or sending are
 * thrown as exceptions carrying the Win32 error text.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal sealed partial class PrinterSpooler
{
	/// <summary>
	/// Fixed-length inline Unicode strings and a 540-byte array make this struct marshal to a
	/// constant size, which ExecuteXcvCommand measures and sends whole.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct PortInfo
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string Name;

		public uint Major;

		public uint Attributes;

		/// <summary>
		/// ExecuteXcvCommand sets this to the marshalled size just before copying, so any value a
		/// caller puts here is overwritten.
		/// </summary>
		public uint RequiredSize;

		public uint Status;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 49)]
		public string Description;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
		public string Owner;

		public uint Revision;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
		public string Monitor;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string Prefix;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 540)]
		public byte[] Data;

		public uint Level;

		public uint Timeout;

		public uint Minor;
	}

	/// <summary>
	/// The strings marshal as native pointers in the platform character set, while DevModeHandle
	/// and SecurityDescriptor pass through as raw pointers.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	internal struct PrinterInfo2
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

		public IntPtr DevModeHandle;

		[MarshalAs(UnmanagedType.LPTStr)]
		public string SeparatorFile;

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

	internal struct PrinterRecord
	{
		public string Label;

		public string Caption;

		public string Identifier;

		public PortKind Role;

		internal int Flags;
	}

	[DllImport("winspool.drv", EntryPoint = "AddPrinter", CharSet = CharSet.Auto, SetLastError = true)]
	private static extern IntPtr AddPrinter(string serverName, uint level, [In] ref PrinterInfo2 printerInfo);

	internal static void AddPort(PortInfo portInfo)
	{
		ExecuteXcvCommand(portInfo, "AddPort", "XcvMonitor Local Port");
	}

	internal static void RemovePort(PortInfo portInfo)
	{
		ExecuteXcvCommand(portInfo, "DeletePort", "XcvMonitor Local Port");
	}

	internal static void ExecuteXcvCommand(PortInfo portInfo, string command, string monitorName)
	{
		PrinterDefaults defaults = new PrinterDefaults
		{
			DesiredAccess = AccessRights.ServerAdminister
		};
		// Opens the local server's port monitor with administer access, for example
		// ",XcvMonitor Local Port". A failure throws before the try block, so no close is
		// attempted on a handle that never opened.
		if (!OpenPrinter("," + monitorName, out IntPtr handle, ref defaults))
		{
			throw new Exception(@"Cannot configure Port " + monitorName + " - " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
		}
		try
		{
			// The size counts the full fixed-length fields, so it is the same for every PortInfo
			// whatever its string lengths.
			uint size = (uint)Marshal.SizeOf(portInfo);
			portInfo.RequiredSize = size;
			IntPtr buffer = Marshal.AllocHGlobal((int)size);
			Marshal.StructureToPtr(portInfo, buffer, fDeleteOld: true);
			try
			{
				// The output buffer size is zero and the output values are discarded. On failure,
				// the monitor's status code is reported alongside the Win32 error.
				if (!XcvData(handle, command, buffer, size, out var _, 0u, out var _, out var status))
				{
					throw new Exception("Cannot do a " + command + " failed with code " + status + " - " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
				}
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}
		finally
		{
			ClosePrinter(handle);
		}
	}

	/// <summary>
	/// Only name and level vary. A name longer than 63 characters is cut off when marshalled, since
	/// the inline field holds 64 characters including the terminator.
	/// </summary>
	internal static PortInfo CreatePortInfo(string name, int level)
	{
		PortInfo result = new PortInfo
		{
			Major = 1u,
			Attributes = 1u,
			Level = (uint)level,
			Status = 0u,
			Name = name,
			Prefix = "RAW",
			Description = "RAW",
			Owner = string.Empty,
			Timeout = 0u,
			Minor = 1u
		};
		return result;
	}

	/// <summary>
	/// A failure to open throws. Otherwise the delete result is returned, and the handle is closed
	/// either way.
	/// </summary>
	internal static bool DeletePrinterByName(string printerName)
	{
		PrinterDefaults defaults = new PrinterDefaults
		{
			DesiredAccess = AccessRights.PrinterAllAccess
		};
		if (!OpenPrinter(printerName, out var printerHandle, ref defaults))
		{
			throw new Exception("Cannot delete Printer " + printerName + " - " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
		}
		try
		{
			return DeletePrinter(printerHandle);
		}
		finally
		{
			ClosePrinter(printerHandle);
		}
	}
}
