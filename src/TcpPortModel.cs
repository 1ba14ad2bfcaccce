/*
 * Describes a Standard TCP/IP printer port and creates one network printer copy per planned port.
 * TcpPortSettings holds and checks the destination. NetworkPlan turns printer names into unique
 * port names and builds each copy's template. NetworkCreation adds the port, checks that Windows
 * kept the settings, creates the printer, and removes the new port if creation fails. TcpMonitor
 * packs settings into the fixed-width native port record and sends monitor commands through
 * XcvData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace KitchenPrinterCopier {
/// <summary>
/// Protocol 1 means RAW and 2 means LPR, as Description and Validate treat them.
/// </summary>
public sealed class TcpPortSettings {
    public string Host;
    public bool SnmpEnabled;
    public bool DoubleSpool;
    public string Community = "public";
    public string Queue = "";
    public uint Protocol = 1, PortNumber = 9100, SnmpIndex = 1;
    /// <summary>
    /// A shallow copy is enough because every field is a string or a value type.
    /// </summary>
    public TcpPortSettings Clone(){return (TcpPortSettings)MemberwiseClone();}
    /// <summary>
    /// For example, RAW on 9100 with SNMP off reads "RAW 9100, SNMP off", and LPR queue "lp" with
    /// DoubleSpool reads "LPR lp, byte counting on".
    /// </summary>
    public string Description { get { return Protocol == 1 ? "RAW " + PortNumber + (SnmpEnabled ? ", SNMP on" : ", SNMP off") : "LPR " + Queue + (DoubleSpool ? ", byte counting on" : ""); } }
    public void Validate(){
        if(string.IsNullOrWhiteSpace(Host))throw new ArgumentException("Enter the printer IP address or hostname. A new TCP/IP port cannot have a blank destination.");
        // 48 characters plus the terminator fill the 49-character PortData.Host field.
        if (Host.Length > 48 || Host != Host.Trim()) throw new ArgumentException("Use an IP address or hostname of at most 48 characters, without surrounding spaces.");
        IPAddress parsed;
        if (IPAddress.TryParse(Host, out parsed)) {
            if (parsed.AddressFamily != AddressFamily.InterNetwork || Host.Split('.').Length != 4 || Host.Split('.').Any(part =>
                part.Length == 0 || part.Any(c => !char.IsDigit(c))) || parsed.GetAddressBytes()[0] == 0 || parsed.GetAddressBytes()[0] >= 224)
                throw new ArgumentException("Enter a regular IPv4 printer address or hostname.");
        } else if (Regex.IsMatch(Host, "^[0-9.]+$") || Host.Split('.').Any(part => !Regex.IsMatch(part, @"^[a-zA-Z0-9](?:[a-zA-Z0-9-]*[a-zA-Z0-9])?$")))
            throw new ArgumentException("Enter only a printer IP address or hostname, without a URL, path, or TCP port number.");
        if (Protocol != 1 && Protocol != 2) throw new ArgumentException("Only RAW and LPR ports are supported.");
        // PortNumber is unsigned, so the lower bound only rejects 0.
        if (Protocol == 1 && (PortNumber < 1 || PortNumber > 65535)) throw new ArgumentException("The TCP port number is invalid.");
        // The limit of 32 matches the 33-character Queue and Community fields in PortData. A null
        // value counts as empty.
        if ((Queue??"").Length > 32 || (Community??"").Length > 32 || (Queue??"").Any(char.IsControl) || (Community??"").Any(char.IsControl)) throw new ArgumentException("The source port has unsupported LPR or SNMP settings.");
        if (Protocol == 2 && string.IsNullOrEmpty(Queue)) throw new ArgumentException("An LPR port needs its source queue name.");
    }
    /// <summary>
    /// Compares only the fields that matter for the protocol and SNMP state, with the host compared
    /// case-insensitively. A null argument never matches.
    /// </summary>
    public bool Matches(TcpPortSettings other) {
        return other != null && string.Equals(Host, other.Host, StringComparison.OrdinalIgnoreCase) && Protocol == other.Protocol &&
            (Protocol != 1 || PortNumber == other.PortNumber) &&
            (Protocol != 2 || (Queue == other.Queue && DoubleSpool == other.DoubleSpool)) &&
            SnmpEnabled == other.SnmpEnabled && (!SnmpEnabled || (Community == other.Community && SnmpIndex == other.SnmpIndex));
    }
}

/// <summary>
/// Ports holds one port name per printer to copy, in the same order as the index given to Template
/// and Create.
/// </summary>
public sealed class NetworkPlan {
    public const string GenericDriverName = "Generic / Text Only";
    public TcpPortSettings Settings;
    public bool GenericDriver = true, Shared = true;
    public List<string> Ports = new List<string>();
    public static void ValidatePortName(string name) {
        // 63 characters plus the terminator fill the 64-character Name field in PortData and
        // DeleteData.
        if (string.IsNullOrEmpty(name) || name.Length > 63 || name != name.Trim() || name.Any(c => char.IsControl(c) || @"\/:,""*?<>|".IndexOf(c) >= 0)) throw new ArgumentException("Use a TCP/IP port name of at most 63 characters without slashes or reserved punctuation.");
    }
    /// <summary>
    /// Existing names and names planned earlier in the same call share one case-insensitive set. If
    /// "Kitchen_TCP" exists, "Kitchen" becomes "Kitchen_TCP_2", and a second "kitchen" then becomes
    /// "kitchen_TCP_3".
    /// </summary>
    public static List<string> PlanPorts(IEnumerable<string> names, IEnumerable<string> existing) {
        HashSet<string> used = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase); List<string> plan = new List<string>();
        foreach (string name in names) {
            Names.Validate(name);
            // Reserved characters become underscores, so "Bar/Grill" is planned as
            // "Bar_Grill_TCP".
            string sanitized = new string(name.Select(c => char.IsControl(c) || @"\/:,""*?<>|".IndexOf(c) >= 0 ? '_' : c).ToArray());
            // Cutting the base to 48 characters leaves room for "_TCP_" and a suffix. Dropping a
            // trailing high surrogate avoids splitting a surrogate pair.
            if (sanitized.Length > 48) sanitized = sanitized.Substring(0, 48);
            if (char.IsHighSurrogate(sanitized[sanitized.Length-1])) sanitized = sanitized.Substring(0, sanitized.Length - 1);
            string candidate = sanitized + "_TCP"; int suffix = 2;
            while (!used.Add(candidate)) candidate = sanitized + "_TCP_" + suffix++;
            ValidatePortName(candidate);
            plan.Add(candidate);
        }
        return plan;
    }
    /// <summary>
    /// count is the number of printers to copy. A planned port that already exists, or that repeats
    /// within Ports, fails, so the preview has to be refreshed.
    /// </summary>
    public void Validate(int count, IEnumerable<string> existing){
        if(Settings == null) throw new ArgumentException("Missing TCP/IP settings.");
        Settings.Validate();
        if(Ports.Count != count) throw new ArgumentException("The port preview is incomplete. Refresh.");
        HashSet<string> used = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
        foreach (string port in Ports) {
            ValidatePortName(port);
            if (!used.Add(port)) throw new InvalidOperationException("Port " + port + " is already in use. Refresh the preview.");
        }
    }
    internal PrinterSnapshot Template(PrinterSnapshot source, int index) {
        // Sharing sets bit 0x8. Not sharing clears bits 0x8 and 0x2000, so 0x2248 becomes 0x0240.
        uint attributes = source.Printer.Attributes; attributes = Shared ? attributes | 8u : attributes & ~0x2008u;
        // With GenericDriver set, the copy uses the generic driver with winprint and RAW, drops
        // the separator, parameters and defaults, and takes DriverValues from
        // NativePrinterSystem.RenderingSettings.
        return new PrinterSnapshot { Printer = new PrinterSummary { Name = source.Printer.Name, Driver = GenericDriver ? GenericDriverName : source.Printer.Driver,
                Port = Ports[index], Attributes = attributes, ShareName = source.Printer.ShareName },
            Comment = source.Comment, Location = source.Location, Separator = GenericDriver ? null : source.Separator,
            Parameters = GenericDriver ? null : source.Parameters, Processor = GenericDriver ? "winprint" : source.Processor,
            DataType = GenericDriver ? "RAW" : source.DataType, Priority = source.Priority, DefaultPriority = source.DefaultPriority,
            StartTime = source.StartTime, UntilTime = source.UntilTime, Permissions = source.Permissions,
            GlobalDefaults = GenericDriver ? null : source.GlobalDefaults, UserDefaults = GenericDriver ? null : source.UserDefaults,
            DriverValues = GenericDriver ? NativePrinterSystem.RenderingSettings(source) : source.DriverValues.ToList() };
    }
}

public static class NetworkCreation {
    /// <summary>
    /// Errors come back in CopyResult rather than being thrown. The port is removed only if this
    /// call added it and no printer was created.
    /// </summary>
    public static CopyResult Create(INetworkPrinterSystem system, PrinterSnapshot source, string name, NetworkPlan plan, int index) {
        string portName = plan.Ports[index]; bool portAdded = false;
        CopyResult result = null;
        try {
            // This is checked again because a port can appear after the plan was validated.
            if(system.ListPorts().Contains(portName, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("Port " + portName + " appeared after the preview. Refresh.");
            system.AddTcpPort(portName, plan.Settings); portAdded = true;
            // Reading the port back shows settings that Windows changed or dropped before a
            // printer uses the port.
            if (!plan.Settings.Matches(system.ReadTcpPort(portName))) throw new InvalidOperationException("Windows did not retain the requested TCP/IP port settings.");
            result = system.Create(plan.Template(source, index), name);
            result.Diagnostics.Add("New Standard TCP/IP port: " + portName + "; destination: " + plan.Settings.Host + "; " + plan.Settings.Description);
        } catch(Exception ex) { result = new CopyResult { Name = name, Error = ex.Message }; }
        if (!result.Created && portAdded) {
            try { system.RemoveUnusedTcpPort(portName); result.Error += " The unused new TCP/IP port was removed."; } catch(Exception ex) { result.Error += " Port cleanup: " + ex.Message; }
        }
        return result;
    }
}

internal static class TcpMonitor {
    internal const string Name = "Standard TCP/IP Port";
    internal static bool IsTcpMonitor(string name){return string.Equals(name, Name, StringComparison.OrdinalIgnoreCase) || string.Equals(name, "TCPMON.DLL", StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// Fails when XcvData returns false, when it reports a nonzero status, or when it needs more
    /// room than output provides.
    /// </summary>
    internal static void Command(IntPtr handle, string command, Buffer input, Buffer output) {
        uint requiredBytes, status;
        if(!XcvData(handle, command, input.Pointer, (uint)input.Size, output == null ? IntPtr.Zero : output.Pointer, (uint)(output == null ? 0 : output.Size), out requiredBytes, out status)) NativePrinterSystem.ThrowLast("TCP/IP " + command);
        if(status != 0) throw new Win32Exception((int)status, "TCP/IP " + command + ": " + new Win32Exception((int)status).Message);
        if(output != null && requiredBytes > (uint)output.Size) throw new InvalidOperationException("Windows returned incomplete TCP/IP port settings.");
    }
    internal static PortData ToNative(string name, TcpPortSettings settings) {
        // Validated again because the fixed-width string fields would cut off longer values.
        NetworkPlan.ValidatePortName(name); settings.Validate();
        return new PortData {
            Name = name, Version = 1, Size = (uint)Marshal.SizeOf(typeof(PortData)), Protocol = settings.Protocol,
            Host = settings.Host, Community = settings.Community ?? "", DoubleSpool = (uint)(settings.DoubleSpool ? 1 : 0),
            Queue = settings.Queue ?? "", IpAddress = "", Reserved = new byte[540], PortNumber = settings.PortNumber,
            SnmpEnabled = (uint)(settings.SnmpEnabled ? 1 : 0), SnmpIndex = settings.SnmpIndex };
    }
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] internal struct PortInfo { public string Name; public string Monitor; public string Description; public uint Type, Reserved; }
    [DllImport("winspool.drv",EntryPoint="EnumPortsW",CharSet=CharSet.Unicode,SetLastError=true)] internal static extern bool EnumPorts(string server, uint level, IntPtr buffer, uint size, out uint needed, out uint count);
    [DllImport("winspool.drv",EntryPoint="EnumPrinterDriversW",CharSet=CharSet.Unicode,SetLastError=true)] internal static extern bool EnumDrivers(string server, string environment, uint level, IntPtr buffer, uint size, out uint needed, out uint count);
    [DllImport("winspool.drv",EntryPoint="XcvDataW",CharSet=CharSet.Unicode,SetLastError=true)] internal static extern bool XcvData(IntPtr handle, string command, IntPtr input, uint inputSize, IntPtr output, uint outputSize, out uint needed, out uint status);
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] internal struct DeleteData { [MarshalAs(UnmanagedType.ByValTStr,SizeConst=64)] public string Name; [MarshalAs(UnmanagedType.ByValArray,SizeConst=98)] public byte[] Reserved; public uint Version, ReservedValue; }
    /// <summary>
    /// The field order and widths set the native layout. Each string width includes its terminator,
    /// which gives the 63, 48 and 32 character limits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] internal struct PortData {
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=64)] public string Name; public uint Version, Protocol, Size, ReservedValue; [MarshalAs(UnmanagedType.ByValTStr,SizeConst=49)] public string Host;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=33)] public string Community; public uint DoubleSpool; [MarshalAs(UnmanagedType.ByValTStr,SizeConst=33)] public string Queue;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=16)] public string IpAddress; [MarshalAs(UnmanagedType.ByValArray,SizeConst=540)] public byte[] Reserved; public uint PortNumber, SnmpEnabled, SnmpIndex;
    }
}
}
