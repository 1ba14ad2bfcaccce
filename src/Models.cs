/*
 * Plain data carriers passed between the printer system and Copier. PrinterSummary lists a queue.
 * PrinterSnapshot holds everything read from a source queue for copying, including raw settings
 * and permission bytes and driver values. CopyResult reports one creation attempt.
 */
using System;
using System.Collections.Generic;

namespace KitchenPrinterCopier
{
    public sealed class PrinterSummary
    {
        public string Name, Driver, Port, ShareName;
        public uint Attributes, Status;
        /// <summary>
        /// Shared and Published are computed from Attributes bits, so they change only when
        /// Attributes does.
        /// </summary>
        public bool Shared { get { return (Attributes & 0x8u) != 0; } }
        public bool Published { get { return (Attributes & 0x2000u) != 0; } }
        public override string ToString() { return Name; }
    }

    public sealed class DriverValue
    {
        public string Key, Name;
        public uint Type;
        public byte[] Data;
    }

    public sealed class PrinterSnapshot
    {
        public PrinterSummary Printer;
        public string Comment, Location, Separator, Processor, DataType, Parameters;
        public uint Priority, DefaultPriority, StartTime, UntilTime;
        public byte[] GlobalDefaults, UserDefaults, Permissions;
        public List<DriverValue> DriverValues = new List<DriverValue>();
    }

    public sealed class CopyResult
    {
        public string Name, Error, ShareName;
        /// <summary>
        /// Copier treats Created being false as a failure described by Error and stops there. An
        /// empty Warnings list gives the "created and verified" message.
        /// </summary>
        public bool Created;
        public List<string> Warnings = new List<string>(), Diagnostics = new List<string>();
    }
}
