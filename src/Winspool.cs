/*
 * Declares Win32 spooler, security-descriptor and network-share functions and the structures they
 * exchange. Callers use them to enumerate printers and shares, open printers, read and write
 * printer settings and data, and add or delete printers. Most calls fill buffers that the caller
 * allocates and describes with size and needed-byte counts. Handles from OpenPrinter or AddPrinter
 * are released with ClosePrinter.
 */
using System;
using System.Runtime.InteropServices;

namespace KitchenPrinterCopier
{
    internal static class Winspool
    {
        /// <summary>
        /// If the buffer is too small, the call fails and needed reports how many bytes to allocate
        /// before calling again. count reports how many entries were written.
        /// </summary>
        [DllImport("winspool.drv", SetLastError=true, CharSet=CharSet.Unicode)] internal static extern bool EnumPrinters(uint flags, string name, uint level, IntPtr buffer, uint size, out uint needed, out uint count);
        [DllImport("winspool.drv", SetLastError=true, CharSet=CharSet.Unicode)] internal static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
        /// <summary>
        /// Calls the same OpenPrinterW export but passes PRINTER_DEFAULTS, so the caller can
        /// request a specific access mask.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint="OpenPrinterW", SetLastError=true, CharSet=CharSet.Unicode)] internal static extern bool OpenPrinterWithAccess(string name, out IntPtr handle, ref PrinterDefaults defaults);
        [DllImport("winspool.drv", SetLastError=true)] internal static extern bool ClosePrinter(IntPtr handle);
        /// <summary>
        /// The W export is named explicitly, so string pointers inside the returned buffer are
        /// UTF-16 even though no CharSet is given.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint="GetPrinterW", SetLastError=true)] internal static extern bool GetPrinter(IntPtr handle, uint level, IntPtr buffer, uint size, out uint needed);
        [DllImport("winspool.drv", SetLastError=true, CharSet=CharSet.Unicode)] internal static extern IntPtr AddPrinter(string server, uint level, ref Info2 info);
        [DllImport("winspool.drv", EntryPoint="SetPrinterW", SetLastError=true)] internal static extern bool SetPrinter(IntPtr handle, uint level, IntPtr info, uint command);
        /// <summary>
        /// Calls the same SetPrinterW export, but marshals an Info2 by reference with Unicode
        /// strings.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint="SetPrinterW", SetLastError=true, CharSet=CharSet.Unicode)] internal static extern bool SetPrinterInfo2(IntPtr handle, uint level, ref Info2 info, uint command);
        [DllImport("winspool.drv", SetLastError=true)] internal static extern bool DeletePrinter(IntPtr handle);
        [DllImport("winspool.drv", CharSet=CharSet.Unicode)] internal static extern int DocumentProperties(IntPtr window, IntPtr handle, string name, IntPtr output, IntPtr input, uint mode);
        /// <summary>
        /// These printer-data calls return a Win32 error code directly instead of setting the last
        /// error.
        /// </summary>
        [DllImport("winspool.drv", CharSet=CharSet.Unicode)] internal static extern uint EnumPrinterDataEx(IntPtr handle, string key, IntPtr values, uint size, out uint needed, out uint count);
        [DllImport("winspool.drv", CharSet=CharSet.Unicode)] internal static extern uint EnumPrinterKey(IntPtr handle, string key, IntPtr names, uint size, out uint needed);
        [DllImport("winspool.drv", CharSet=CharSet.Unicode)] internal static extern uint SetPrinterDataEx(IntPtr handle, string key, string name, uint type, byte[] data, uint size);
        [DllImport("advapi32.dll")] internal static extern bool IsValidSecurityDescriptor(IntPtr descriptor);
        [DllImport("advapi32.dll")] internal static extern uint GetSecurityDescriptorLength(IntPtr descriptor);
        /// <summary>
        /// The system allocates the buffer returned here, and it must be released with
        /// NetApiBufferFree. resume holds the position for continuing an enumeration.
        /// </summary>
        [DllImport("netapi32.dll", CharSet=CharSet.Unicode)] internal static extern uint NetShareEnum(string server, uint level, out IntPtr buffer, uint maxLength, out uint read, out uint total, ref uint resume);
        [DllImport("netapi32.dll")] internal static extern uint NetApiBufferFree(IntPtr buffer);

        internal struct PrinterDefaults { public IntPtr DataType; public IntPtr DevMode; public uint Access; }
        internal struct EnumValue { public IntPtr Name; public uint NameBytes; public uint Type; public IntPtr Data; public uint DataBytes; }
        internal struct Info7 { public IntPtr ObjectGuid; public uint Action; }

        /// <summary>
        /// Field order and types mirror PRINTER_INFO_2 with sequential layout. Reordering the
        /// fields would misread the native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        internal struct Info2
        {
            public string Server, Name, Share, Port, Driver, Comment, Location;
            public IntPtr DevMode;
            public string Separator, Processor, DataType, Parameters;
            public IntPtr Security;
            public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, Jobs, AveragePPM;
        }
    }
}
