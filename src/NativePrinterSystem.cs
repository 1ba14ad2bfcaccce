using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace KitchenPrinterCopier {
    public sealed class NativePrinterSystem : INetworkPrinterSystem, IPrinterSystem {
        internal const uint BehaviorMask = 0x00009B83;
        internal static void ThrowLast(String action) { throw new Win32Exception(Marshal.GetLastWin32Error(), action + ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message); }
        static void Check(UInt32 code, String action) { if (code != 0) { throw new Win32Exception((Int32)code, action + ": " + new Win32Exception((Int32)code).Message); } }
        static PrinterSummary Summary(Winspool.Info2 p) {
            return new PrinterSummary { Name = p.Name, Driver = p.Driver, Port = p.Port, ShareName = p.Share, Attributes = p.Attributes, Status = p.Status };
        }

        public List<String> ListShares() {
            List<String> names = new List<String>();
            UInt32 resume = 0;
            while (true) {
                IntPtr data;
                UInt32 count, total;
                UInt32 status = Winspool.NetShareEnum(null, 0, out data, 0xFFFFFFFF, out count, out total, ref resume);
                try {
                    // 2114 means no server service, so there are no shares. An empty or partial
                    // list is returned instead of an error.
                    if (status == 2114) break; // server service not running
                    // 234 (ERROR_MORE_DATA) means more entries remain; the loop continues from the
                    // resume handle until a call returns 0.
                    if (status != 234) Check(status, "Read existing network share names");
                    for (Int32 i = 0; i < (Int32)count; i++) names.Add(Marshal.PtrToStringUni(Marshal.ReadIntPtr(data, i * IntPtr.Size)));
                } finally { if (data != IntPtr.Zero) Winspool.NetApiBufferFree(data); }
                if (status == 0) break;
            }
            return names;
        }

        public List<PrinterSummary> ListPrinters() {
            UInt32 needed; UInt32 returned;
            Boolean ok = Winspool.EnumPrinters(2, null, 2, IntPtr.Zero, 0, out needed, out returned);
            Int32 error = Marshal.GetLastWin32Error();
            // 122 (ERROR_INSUFFICIENT_BUFFER) is the expected answer to the sizing call. Any other
            // failure throws.
            if (!ok && error != 122) throw new Win32Exception(error);
            if (needed == 0) return new List<PrinterSummary>();
            for (Int32 attempt = 0; attempt < 5; attempt++) {
                using (Buffer buffer = new Buffer(checked((Int32)needed))) {
                    if (!Winspool.EnumPrinters(2, null, 2, buffer.Pointer, (UInt32)buffer.Size, out needed, out returned)) {
                        // The list can grow between the sizing call and the read. The loop retries
                        // with the new size up to five times, then gives up.
                        if (Marshal.GetLastWin32Error() == 122) continue;
                        ThrowLast("List printers");
                    }
                    List<PrinterSummary> result = new List<PrinterSummary>();
                    Int32 size = Marshal.SizeOf(typeof(Winspool.Info2));
                    // The returned count times the structure size must fit in the buffer before
                    // any entry is read.
                    if ((UInt64)returned * (UInt64)size > (UInt64)buffer.Size) throw new InvalidOperationException("Invalid printer list size.");
                    for (Int32 i = 0; i < (Int32)returned; i++) result.Add(Summary((Winspool.Info2)Marshal.PtrToStructure(IntPtr.Add(buffer.Pointer, i * size), typeof(Winspool.Info2))));
                    return result.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
                }
            }
            throw new InvalidOperationException("The printer list changed repeatedly. Try Refresh.");
        }

        static Buffer GetInfo(IntPtr handle, UInt32 level) {
            UInt32 needed;
            // This call is expected to fail with 122 and report the needed size. Any other error,
            // including success on the empty buffer, throws.
            Winspool.GetPrinter(handle, level, IntPtr.Zero, 0, out needed);
            if (Marshal.GetLastWin32Error() != 122) ThrowLast("Read printer settings");
            for (Int32 attempt = 0; attempt < 5; attempt++) {
                // On success the caller owns the returned buffer and must dispose it. On failure
                // it is disposed here.
                Buffer buffer = new Buffer(checked((Int32)needed));
                Boolean ok = Winspool.GetPrinter(handle, level, buffer.Pointer, (UInt32)buffer.Size, out needed);
                if (ok) return buffer;
                Int32 error = Marshal.GetLastWin32Error();
                buffer.Dispose();
                if (error != 122) throw new Win32Exception(error);
            }
            throw new InvalidOperationException("Printer settings changed repeatedly. Try again.");
        }

        static Byte[] DevMode(IntPtr pointer, Buffer owner) {
            if (pointer == IntPtr.Zero) return null;
            // The 72-byte fixed header must lie inside the owning buffer before its size fields
            // are read, so a bad pointer throws instead of reading outside the allocation.
            if (!owner.Contains(pointer, 72)) throw new InvalidOperationException("Invalid driver settings buffer.");
            // A DEVMODE's fixed part must hold at least 72 bytes; the UInt16 size at offset 68
            // (dmSize) and the driver-private size at offset 70 (dmDriverExtra) give the full
            // length. For example, dmSize 220 plus extra 1000 means 1220 bytes are copied.
            Int32 mainSize = (UInt16)Marshal.ReadInt16(pointer, 68);
            Int32 extra = (UInt16)Marshal.ReadInt16(pointer, 70);
            // The combined length is checked against the buffer as well, so a driver-private tail
            // that runs past the returned data throws instead of being copied.
            if (mainSize < 72 || !owner.Contains(pointer, mainSize + extra)) throw new InvalidOperationException("Incomplete driver settings returned by Windows.");
            Byte[] devMode = new Byte[mainSize + extra];
            Marshal.Copy(pointer, devMode, 0, devMode.Length);
            return devMode;
        }

        static Byte[] ReadDefaults(IntPtr handle, UInt32 level) {
            using (Buffer info = GetInfo(handle, level)) return DevMode(Marshal.ReadIntPtr(info.Pointer), info);
        }

        public PrinterSnapshot Read(String name) {
            using (PrinterHandle handle = new PrinterHandle(name, 0x00020008)) return ReadHandle(handle.Value);
        }

        static PrinterSnapshot ReadHandle(IntPtr handle) {
            PrinterSnapshot snapshot;
            // The level 2 buffer is released before the defaults, permissions and data reads,
            // which each allocate their own buffers.
            using (Buffer buffer = GetInfo(handle, 2)) {
                Winspool.Info2 printer = (Winspool.Info2)Marshal.PtrToStructure(buffer.Pointer, typeof(Winspool.Info2));
                snapshot = new PrinterSnapshot {
                    Printer = Summary(printer), Comment = printer.Comment, Location = printer.Location, Separator = printer.Separator, Processor = printer.Processor,
                    DataType = printer.DataType, Parameters = printer.Parameters, Priority = printer.Priority, DefaultPriority = printer.DefaultPriority,
                    StartTime = printer.StartTime, UntilTime = printer.UntilTime
                };
            }
            snapshot.GlobalDefaults = ReadDefaults(handle, 8);
            snapshot.UserDefaults = ReadDefaults(handle, 9);
            snapshot.Permissions = ReadPermissions(handle);
            ReadData(handle, "PrinterDriverData", snapshot.DriverValues, 0);
            return snapshot;
        }

        // Keeps only the discretionary ACL and its control bits.
        internal static Byte[] PermissionsOnly(Byte[] security) {
            RawSecurityDescriptor source = new RawSecurityDescriptor(security, 0);
            // Owner, group and SACL are dropped, so applying the result touches only the access
            // rules and comparisons ignore ownership.
            ControlFlags flags = source.ControlFlags & (
                ControlFlags.DiscretionaryAclPresent | ControlFlags.DiscretionaryAclAutoInheritRequired |
                ControlFlags.DiscretionaryAclAutoInherited | ControlFlags.DiscretionaryAclProtected);
            RawSecurityDescriptor output = new RawSecurityDescriptor(flags, null, null, null, source.DiscretionaryAcl);
            Byte[] bytes = new Byte[output.BinaryLength];
            output.GetBinaryForm(bytes, 0);
            return bytes;
        }

        internal static Boolean SamePermissions(Byte[] first, Byte[] second) {
            if (first == null || second == null) return false;
            RawSecurityDescriptor left = new RawSecurityDescriptor(first, 0);
            RawSecurityDescriptor right = new RawSecurityDescriptor(second, 0);
            // Whether the DACL is protected counts as part of the rules: a protected DACL and an
            // inheriting one never compare equal.
            if ((left.ControlFlags & ControlFlags.DiscretionaryAclProtected) != (right.ControlFlags & ControlFlags.DiscretionaryAclProtected)) return false;
            Boolean leftMissing = (left.ControlFlags & ControlFlags.DiscretionaryAclPresent) == 0 || left.DiscretionaryAcl == null;
            Boolean rightMissing = (right.ControlFlags & ControlFlags.DiscretionaryAclPresent) == 0 || right.DiscretionaryAcl == null;
            // An absent DACL matches only another absent DACL, never an empty or a filled one.
            if (leftMissing || rightMissing) return leftMissing == rightMissing;
            return PermissionRules(left.DiscretionaryAcl).SequenceEqual(PermissionRules(right.DiscretionaryAcl));
        }

        static List<String> PermissionRules(RawAcl acl) {
            List<String> rules = new List<String>();
            Int32 i = 0;
            // Each run of consecutive plain allow ACEs, or of plain deny ACEs, is compared as a
            // set. Runs and all other ACEs keep their position, so the order in which allow and
            // deny entries are evaluated still counts.
            while (i < acl.Count) {
                CommonAce common = acl[i] as CommonAce;
                if (common != null && !common.IsCallback && common.OpaqueLength == 0 &&
                    (common.AceQualifier == AceQualifier.AccessAllowed || common.AceQualifier == AceQualifier.AccessDenied)) {
                    // Preserve the rule set, drop Windows' arbitrary insertion order, and canonicalize masks.
                    SortedDictionary<String, Int32> masks = new SortedDictionary<String, Int32>(StringComparer.Ordinal);
                    AceQualifier qualifier = common.AceQualifier;
                    while (i < acl.Count) {
                        CommonAce peer = acl[i] as CommonAce;
                        if (peer == null || peer.IsCallback || peer.OpaqueLength > 0 || peer.AceQualifier != qualifier) break;
                        // The key is the ACE flags plus the SID. Duplicate entries for the same
                        // key within a run are combined by OR-ing their masks; for example, masks
                        // 0x8 and 0x20 become 00000028.
                        String key = (Byte)peer.AceFlags + ":" + peer.SecurityIdentifier.Value;
                        Int32 current; masks.TryGetValue(key, out current);
                        masks[key] = current | peer.AccessMask;
                        i++;
                    }
                    rules.Add("BEGIN:" + qualifier);
                    foreach (KeyValuePair<String, Int32> rule in masks) rules.Add(rule.Key + ":" + rule.Value.ToString("X8"));
                    rules.Add("END");
                    continue;
                }
                // Callback ACEs, ACEs with opaque data and other ACE types are compared byte for
                // byte.
                Byte[] exact = new Byte[acl[i].BinaryLength];
                acl[i].GetBinaryForm(exact, 0);
                rules.Add("EXACT:" + Convert.ToBase64String(exact));
                i++;
            }
            return rules;
        }

        static void SetPermissions(IntPtr handle, Byte[] permissions) {
            using (Buffer securityBuffer = new Buffer(permissions))
            using (Buffer infoBuffer = new Buffer(IntPtr.Size)) {
                // Level 3 takes a structure holding a single pointer to the security descriptor,
                // so an IntPtr-sized buffer is enough.
                Marshal.WriteIntPtr(infoBuffer.Pointer, securityBuffer.Pointer);
                if (!Winspool.SetPrinter(handle, 3, infoBuffer.Pointer, 0)) ThrowLast("Apply source printer permissions (SetPrinter level 3)");
            }
        }

        internal static void ApplyAndVerifyPermissions(Byte[] expected, Action<Byte[]> apply, Func<Byte[]> read, Action<String> log) {
            if (expected == null) throw new InvalidOperationException("Source printer permissions are unavailable.");
            log("Applying source printer permissions explicitly (SetPrinter level 3).");
            apply(expected);
            Byte[] actual = read();
            if (!SamePermissions(expected, actual)) {
                log("Permission mismatch after explicit application.");
                log("Source access rules: " + new RawSecurityDescriptor(expected, 0).GetSddlForm(AccessControlSections.Access));
                log("New queue access rules: " + (actual == null ? "unavailable" : new RawSecurityDescriptor(actual, 0).GetSddlForm(AccessControlSections.Access)));
                throw new InvalidOperationException("Windows did not retain the source printer access rules after they were explicitly applied. See the activity log for the permission difference.");
            }
            log("Printer access permissions verified.");
        }

        static Byte[] ReadPermissions(IntPtr handle) {
            using (Buffer info = GetInfo(handle, 3)) {
                IntPtr security = Marshal.ReadIntPtr(info.Pointer);
                // At least the 20-byte fixed header must lie inside the buffer before Windows is
                // asked to validate the descriptor and report its length.
                if (!info.Contains(security, 20) || !Winspool.IsValidSecurityDescriptor(security)) throw new InvalidOperationException("Windows did not provide readable printer permissions.");
                Int32 length = checked((Int32)Winspool.GetSecurityDescriptorLength(security));
                // The full reported length must also fit in the buffer before it is copied.
                if (!info.Contains(security, length)) throw new InvalidOperationException("Windows returned incomplete printer permissions.");
                Byte[] bytes = new Byte[length]; Marshal.Copy(security, bytes, 0, length);
                return PermissionsOnly(bytes);
            }
        }

        internal static List<DriverValue> RenderingSettings(PrinterSnapshot source) {
            // An existing PrinterDriverData value with either name is used as it is, matched by
            // key and name ignoring case.
            return new[] { "EMFDespoolingSetting", "ForceClientSideRendering" }.Select(name =>
                source.DriverValues.FirstOrDefault(v => String.Equals(v.Key, "PrinterDriverData", StringComparison.OrdinalIgnoreCase) && String.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? new DriverValue { Key = "PrinterDriverData", Name = name, Type = 4, Data = BitConverter.GetBytes(0) }).ToList();
        }

        void ApplySharing(IntPtr handle, PrinterSnapshot source, String name, CopyResult result) {
            if (!source.Printer.Shared) return;
            Names.ValidateShare(name);
            // The share list is read again at this point, because a share may have been created
            // after the earlier check.
            if (Names.IsReserved(name, ListShares())) throw new InvalidOperationException("The share name became unavailable: " + name);
            using (Buffer infoBuffer = GetInfo(handle, 2)) {
                Winspool.Info2 printer = (Winspool.Info2)Marshal.PtrToStructure(infoBuffer.Pointer, typeof(Winspool.Info2));
                printer.Share = name;
                printer.Attributes |= 0x00000008; // shared
                // Null DevMode and Security pointers tell SetPrinter to leave the defaults and
                // permissions that were already applied and verified as they are.
                printer.DevMode = IntPtr.Zero; printer.Security = IntPtr.Zero;
                if (!Winspool.SetPrinterInfo2(handle, 2, ref printer, 0)) ThrowLast("Share " + name);
            }
            using (Buffer verifyBuffer = GetInfo(handle, 2)) {
                Winspool.Info2 actual = (Winspool.Info2)Marshal.PtrToStructure(verifyBuffer.Pointer, typeof(Winspool.Info2));
                // The share name is compared ignoring case, and the shared attribute must also
                // still be set.
                if ((actual.Attributes & 0x00000008) == 0 || !String.Equals(actual.Share, name, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Windows did not retain the printer sharing settings.");
            }
            result.ShareName = name;
            if (source.Printer.Published) {
                using (Buffer publishBuffer = new Buffer(Marshal.SizeOf(typeof(Winspool.Info7)))) {
                    Winspool.Info7 info7 = new Winspool.Info7 { ObjectGuid = IntPtr.Zero, Action = 1 };
                    Marshal.StructureToPtr(info7, publishBuffer.Pointer, false);
                    // Action 1 requests publishing. Error 997 (ERROR_IO_PENDING) means the
                    // publication was queued; that is reported as a warning, not a failure.
                    if (!Winspool.SetPrinter(handle, 7, publishBuffer.Pointer, 0)) {
                        Int32 error = Marshal.GetLastWin32Error();
                        if (error != 997) throw new Win32Exception(error, "Could not copy 'List in the directory': " + new Win32Exception(error).Message);
                        result.Warnings.Add("Windows queued directory publication; it has not finished yet. The printer share is available locally.");
                    }
                }
                using (Buffer verifyBuffer = GetInfo(handle, 7)) {
                    Winspool.Info7 actual = (Winspool.Info7)Marshal.PtrToStructure(verifyBuffer.Pointer, typeof(Winspool.Info7));
                    // Directory publication that is still pending produces a warning only. The
                    // share itself has already been verified.
                    if (actual.Action != 1) result.Warnings.Add("Directory publication has not completed. Check 'List in the directory' in Printer Properties.");
                }
            }
        }

        static void ReadData(IntPtr handle, String key, List<DriverValue> result, Int32 depth) {
            // The depth and value-count limits stop a deep or huge key tree from recursing or
            // growing without bound.
            if (depth > 32 || result.Count > 10000) throw new InvalidOperationException("The driver settings tree is too large.");
            UInt32 needed, count;
            UInt32 status = Winspool.EnumPrinterDataEx(handle, key, IntPtr.Zero, 0, out needed, out count);
            // Status 2 means the key has no values or does not exist; it is treated as empty
            // rather than as an error.
            if (status == 2) return;
            if (status != 234) Check(status, "Read device settings");
            if (needed > 0) {
                Boolean done = false;
                for (Int32 attempt = 0; attempt < 5 && !done; attempt++) using (Buffer buffer = new Buffer(checked((Int32)needed))) {
                    status = Winspool.EnumPrinterDataEx(handle, key, buffer.Pointer, (UInt32)buffer.Size, out needed, out count);
                    if (status == 234) continue;
                    Check(status, "Read device settings");
                    Int32 itemSize = Marshal.SizeOf(typeof(Winspool.EnumValue));
                    if ((UInt64)count * (UInt64)itemSize > (UInt64)buffer.Size) throw new InvalidOperationException("Invalid device settings count.");
                    for (Int32 i = 0; i < (Int32)count; i++) {
                        Winspool.EnumValue item = (Winspool.EnumValue)Marshal.PtrToStructure(IntPtr.Add(buffer.Pointer, i * itemSize), typeof(Winspool.EnumValue));
                        // Each name must lie inside the buffer and be an even, non-zero number of
                        // bytes. Data that is present must lie inside the buffer as well.
                        if (!buffer.Contains(item.Name, (Int32)item.NameBytes) || item.NameBytes < 2 || item.NameBytes % 2 != 0 || (item.DataBytes > 0 && !buffer.Contains(item.Data, (Int32)item.DataBytes))) throw new InvalidOperationException("Invalid device settings data.");
                        Byte[] data = new Byte[item.DataBytes];
                        if (data.Length > 0) Marshal.Copy(item.Data, data, 0, data.Length);
                        // Trailing zero characters are trimmed, so names compare without their
                        // terminator.
                        result.Add(new DriverValue { Key = key, Name = Marshal.PtrToStringUni(item.Name, (Int32)item.NameBytes / 2).TrimEnd('\0'), Type = item.Type, Data = data });
                    }
                    done = true;
                }
                if (!done) throw new InvalidOperationException("Device settings changed repeatedly.");
            }
            status = Winspool.EnumPrinterKey(handle, key, IntPtr.Zero, 0, out needed);
            if (status == 2) return;
            if (status != 234) Check(status, "Read device subkeys");
            if (needed == 0) return;
            for (Int32 attempt = 0; attempt < 5; attempt++) using (Buffer buffer = new Buffer(checked((Int32)needed))) {
                status = Winspool.EnumPrinterKey(handle, key, buffer.Pointer, (UInt32)buffer.Size, out needed);
                if (status == 234) continue;
                Check(status, "Read device subkeys");
                // The returned subkey list is a sequence of zero-terminated UTF-16 strings, so its
                // byte size must be even and fit the buffer.
                if ((UInt64)needed > (UInt64)buffer.Size || needed % 2 != 0) throw new InvalidOperationException("Invalid device subkey size.");
                foreach (String child in Marshal.PtrToStringUni(buffer.Pointer, (Int32)needed / 2).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries)) ReadData(handle, key + "\\" + child, result, depth + 1);
                return;
            }
            throw new InvalidOperationException("Device subkeys changed repeatedly.");
        }

        // Keeps every byte of the driver settings except the printer-name label.
        internal static Byte[] ForName(Byte[] original, String name) {
            Byte[] changed = (Byte[])original.Clone();
            // Only the first 64 bytes, the 32 UTF-16 characters of dmDeviceName, are cleared;
            // every other byte, including the driver-private tail, is kept as it was.
            Array.Clear(changed, 0, 64); // dmDeviceName
            // Truncation can leave a dangling Unicode high surrogate.
            String label = name.Length > 31 ? name.Substring(0, 31) : name;
            // If the cut falls between the two halves of a surrogate pair, the lone high surrogate
            // is dropped rather than written as half a character.
            if (label.Length > 0 && Char.IsHighSurrogate(label[label.Length - 1])) label = label.Substring(0, label.Length - 1);
            Byte[] buffer = Encoding.Unicode.GetBytes(label);
            Array.Copy(buffer, changed, buffer.Length); // WinSpool copies dmDeviceName as UTF-16
            return changed;
        }

        internal static Byte[] ValidateDefaults(IntPtr handle, String name, Byte[] original) {
            // With a null output and a zero mode, DocumentProperties returns the size of the
            // driver's full DEVMODE, which can differ from the source's size. A result under the
            // 72-byte fixed part is treated as a refusal.
            Int32 needed = Winspool.DocumentProperties(IntPtr.Zero, handle, name, IntPtr.Zero, IntPtr.Zero, 0);
            if (needed < 72) throw new InvalidOperationException("The driver could not validate printing defaults.");
            using (Buffer input = new Buffer(ForName(original, name)))
            using (Buffer output = new Buffer(needed)) {
                // Mode 10 passes the copied settings in as input and asks for the merged result as
                // output. Any return value other than 1 counts as a rejection.
                if (Winspool.DocumentProperties(IntPtr.Zero, handle, name, output.Pointer, input.Pointer, 10) != 1) throw new InvalidOperationException("The driver rejected the copied printing defaults.");
                // The driver's own output is returned, so later checks compare what the driver
                // accepted, not the raw source bytes.
                return DevMode(output.Pointer, output);
            }
        }

        static Byte[] SetDefaults(IntPtr handle, String name, Byte[] original, UInt32 level) {
            // The defaults are validated against the new queue's driver first, so the bytes handed
            // to SetPrinter are ones that driver has already accepted.
            Byte[] validated = ValidateDefaults(handle, name, original);
            using (Buffer buffer = new Buffer(validated))
            using (Buffer info = new Buffer(IntPtr.Size)) {
                Marshal.WriteIntPtr(info.Pointer, buffer.Pointer);
                if (!Winspool.SetPrinter(handle, level, info.Pointer, 0)) ThrowLast("Apply printing defaults");
            }
            return validated;
        }

        // The first 64 bytes hold dmDeviceName, the printer name; every other byte must compare equal.
        internal static Boolean SameSettings(Byte[] first, Byte[] second) {
            // Two nulls compare equal, and one null against a non-null array does not.
            if (first == null || second == null) return first == second;
            // Arrays of different length never compare equal, even when the bytes after offset 64
            // match as far as the shorter one goes.
            return first.Length == second.Length && first.Skip(64).SequenceEqual(second.Skip(64));
        }

        public CopyResult Create(PrinterSnapshot source, String name) {
            // Create never throws. Any failure, including one raised while the privilege is being
            // acquired, becomes a CopyResult with an error.
            try { using (new DriverPrivilege()) return CreateWithPrivilege(source, name); }
            catch (Exception e) { return new CopyResult { Name = name, Error = e.Message }; }
        }

        CopyResult CreateWithPrivilege(PrinterSnapshot source, String name) {
            CopyResult result = new CopyResult { Name = name };
            PrinterHandle created = null;
            try {
                Names.Validate(name);
                // The name is checked against existing queues here and again against shares,
                // because a queue and a share with the same name would clash.
                if (Names.IsReserved(name, ListPrinters().Select(p => p.Name))) throw new InvalidOperationException("This name is already in use. Refresh the preview.");
                // A shared copy is refused up front when the source permissions are missing, since
                // they are applied explicitly after creation.
                if (source.Printer.Shared) { Names.ValidateShare(name); if (source.Permissions == null) throw new InvalidOperationException("The source printer permissions could not be read."); if (Names.IsReserved(name, ListShares())) throw new InvalidOperationException("The share name is already in use: " + name); }
                Boolean includeDefaults = source.GlobalDefaults != null;
                using (Buffer defaultsBuffer = new Buffer(includeDefaults ? ForName(source.GlobalDefaults, name) : new Byte[0]))
                using (Buffer securityBuffer = new Buffer(source.Permissions ?? new Byte[0])) {
                    Winspool.Info2 info = new Winspool.Info2 {
                        Name = name, Port = source.Printer.Port, Driver = source.Printer.Driver,
                        Comment = source.Comment, Location = source.Location, Separator = source.Separator,
                        Processor = source.Processor, DataType = source.DataType, Parameters = source.Parameters,
                        DevMode = includeDefaults ? defaultsBuffer.Pointer : IntPtr.Zero,
                        Security = source.Printer.Shared ? securityBuffer.Pointer : IntPtr.Zero,
                        Attributes = (source.Printer.Attributes & BehaviorMask) | 0x00000040,
                        Priority = source.Priority, DefaultPriority = source.DefaultPriority,
                        StartTime = source.StartTime, UntilTime = source.UntilTime
                    };
                    IntPtr handle = Winspool.AddPrinter(null, 2, ref info);
                    if (handle == IntPtr.Zero) ThrowLast("Create " + name);
                    created = new PrinterHandle(handle);
                }
                // Values are written in the order ReadData collected them: each key's own values
                // first, then its subkeys, depth first.
                foreach (DriverValue value in source.DriverValues) Check(Winspool.SetPrinterDataEx(created.Value, value.Key, value.Name, value.Type, value.Data, (UInt32)value.Data.Length), "Copy device setting " + value.Name);
                // For shared queues, set the rendering settings explicitly.
                List<DriverValue> renderingSettings = source.Printer.Shared ? RenderingSettings(source) : new List<DriverValue>();
                foreach (DriverValue value in renderingSettings) Check(Winspool.SetPrinterDataEx(created.Value, value.Key, value.Name, value.Type, value.Data, (UInt32)value.Data.Length), "Copy shared printing setting " + value.Name);
                // Global defaults go in before user defaults, and user defaults are only written
                // when global defaults exist.
                Byte[] appliedGlobal = includeDefaults ? SetDefaults(created.Value, name, source.GlobalDefaults, 8) : null;
                Byte[] appliedUser = includeDefaults && source.UserDefaults != null ? SetDefaults(created.Value, name, source.UserDefaults, 9) : null;
                // The permissions are applied again on the live handle after creation, and the
                // result is read back and compared, rather than relying on the descriptor that was
                // passed to AddPrinter.
                if (source.Printer.Shared) ApplyAndVerifyPermissions(source.Permissions, bytes => SetPermissions(created.Value, bytes), () => ReadPermissions(created.Value), message => result.Diagnostics.Add(message));
                PrinterSnapshot actual = ReadHandle(created.Value);
                if (actual.Printer.Driver != source.Printer.Driver || actual.Printer.Port != source.Printer.Port) throw new InvalidOperationException("The copied driver or port did not match.");
                if ((actual.Printer.Attributes & BehaviorMask) != (source.Printer.Attributes & BehaviorMask) ||
                    actual.Processor != source.Processor || actual.DataType != source.DataType || actual.Priority != source.Priority ||
                    actual.StartTime != source.StartTime || actual.UntilTime != source.UntilTime || (actual.Comment ?? "") != (source.Comment ?? "") ||
                    (actual.Location ?? "") != (source.Location ?? "") || (actual.Separator ?? "") != (source.Separator ?? "") || (actual.Parameters ?? "") != (source.Parameters ?? "")) throw new InvalidOperationException("Windows did not retain the copied queue configuration.");
                // The new queue must always report global defaults, even when the source had none.
                // When defaults were copied, the reread bytes must equal what SetDefaults applied,
                // with only the name area ignored.
                if (actual.GlobalDefaults == null || (includeDefaults && (!SameSettings(appliedGlobal, actual.GlobalDefaults) || (appliedUser != null && !SameSettings(appliedUser, actual.UserDefaults))))) throw new InvalidOperationException("Windows did not retain the copied printing defaults.");
                foreach (DriverValue expected in source.DriverValues.Concat(renderingSettings)) {
                    DriverValue actualValue = actual.DriverValues.FirstOrDefault(v => String.Equals(v.Key, expected.Key, StringComparison.OrdinalIgnoreCase) && String.Equals(v.Name, expected.Name, StringComparison.OrdinalIgnoreCase));
                    if (actualValue == null || actualValue.Type != expected.Type || !actualValue.Data.SequenceEqual(expected.Data)) throw new InvalidOperationException("Windows did not retain device setting: " + expected.Name);
                }
                // A warning, not a failure: this compares the source against the validated bytes,
                // so any change made here came from the driver and not from Windows dropping the
                // data.
                if (includeDefaults) if (!SameSettings(source.GlobalDefaults, appliedGlobal) || (source.UserDefaults != null && !SameSettings(source.UserDefaults, appliedUser))) result.Warnings.Add("The driver adjusted some settings while validating the new name. Compare Printing Preferences and Printing Defaults before use.");
                // Sharing runs only after every other setting has been verified. A share is
                // therefore never published for a queue that might still be deleted below.
                ApplySharing(created.Value, source, name, result);
                // Sharing can rewrite the access rules, so they are compared once more and
                // reapplied if needed. The rendering values are checked again because sharing may
                // reset them.
                if (source.Printer.Shared) { PrinterSnapshot final = ReadHandle(created.Value); if (!SamePermissions(source.Permissions, final.Permissions)) { result.Diagnostics.Add("Sharing changed the printer access rules; reapplying the source permissions."); ApplyAndVerifyPermissions(source.Permissions, bytes => SetPermissions(created.Value, bytes), () => ReadPermissions(created.Value), message => result.Diagnostics.Add(message)); } foreach (DriverValue setting in renderingSettings) { DriverValue value = final.DriverValues.FirstOrDefault(v => String.Equals(v.Key, setting.Key, StringComparison.OrdinalIgnoreCase) && String.Equals(v.Name, setting.Name, StringComparison.OrdinalIgnoreCase)); if (value == null || value.Type != setting.Type || !value.Data.SequenceEqual(setting.Data)) throw new InvalidOperationException("Windows did not retain shared printing setting: " + setting.Name); } }
                result.Created = true;
            } catch (Exception ex) {
                result.Error = ex.Message;
                // Every failure after AddPrinter has succeeded deletes the queue that was created.
                // The result records whether that deletion worked, so no half-copied queue is left
                // unreported.
                if (created != null) {
                    if (Winspool.DeletePrinter(created.Value)) result.Error += " The incomplete new queue was removed.";
                    else result.Error += " Cleanup failed: " + new Win32Exception(Marshal.GetLastWin32Error()).Message + ". Remove " + name + " manually in Windows.";
                }
            } finally {
                if (created != null) created.Dispose();
            }
            return result;
        }

        List<TcpMonitor.PortInfo> ReadPorts() {
            UInt32 needed, count;
            Boolean ok = TcpMonitor.EnumPorts(null, 2, IntPtr.Zero, 0, out needed, out count);
            if (!ok && Marshal.GetLastWin32Error() != 122) ThrowLast("Read printer ports");
            if (needed == 0) return new List<TcpMonitor.PortInfo>();
            for (Int32 attempt = 0; attempt < 5; attempt++) {
                using (Buffer buffer = new Buffer(checked((Int32)needed))) {
                    if (!TcpMonitor.EnumPorts(null, 2, buffer.Pointer, (UInt32)buffer.Size, out needed, out count)) {
                        if (Marshal.GetLastWin32Error() == 122) continue;
                        ThrowLast("Read printer ports");
                    }
                    Int32 size = Marshal.SizeOf(typeof(TcpMonitor.PortInfo));
                    if ((UInt64)count * (UInt64)size > (UInt64)buffer.Size) throw new InvalidOperationException("Invalid port list size.");
                    List<TcpMonitor.PortInfo> ports = new List<TcpMonitor.PortInfo>();
                    for (Int32 i = 0; i < (Int32)count; i++) ports.Add((TcpMonitor.PortInfo)Marshal.PtrToStructure(IntPtr.Add(buffer.Pointer, i * size), typeof(TcpMonitor.PortInfo)));
                    return ports;
                }
            }
            throw new InvalidOperationException("The port list changed repeatedly. Refresh.");
        }
        public List<String> ListPorts() { return ReadPorts().Select(p => p.Name).ToList(); }

        public TcpPortSettings ReadTcpPort(String name) {
            // Null means the port does not exist or is not run by the standard TCP monitor.
            if (!ReadPorts().Any(p => String.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && TcpMonitor.IsTcpMonitor(p.Monitor))) return null;
            using (PrinterHandle xcv = new PrinterHandle(",XcvPort " + name, 0)) using (Buffer io = new Buffer(new Byte[132])) using (Buffer output = new Buffer(new Byte[Marshal.SizeOf(typeof(TcpMonitor.PortData))])) {
                // The value 1 at offset 128 of the 132-byte input is the only field set before
                // GetConfigInfo is sent.
                Marshal.WriteInt32(io.Pointer, 128, 1); TcpMonitor.Command(xcv.Value, "GetConfigInfo", io, output);
                TcpMonitor.PortData d = (TcpMonitor.PortData)Marshal.PtrToStructure(output.Pointer, typeof(TcpMonitor.PortData));
                return new TcpPortSettings { Host = d.Host, Protocol = d.Protocol, PortNumber = d.PortNumber, Community = d.Community, SnmpEnabled = d.SnmpEnabled != 0, SnmpIndex = d.SnmpIndex, Queue = d.Queue, DoubleSpool = d.DoubleSpool != 0 };
            }
        }

        public void AddTcpPort(String name, TcpPortSettings settings) {
            TcpMonitor.PortData data = TcpMonitor.ToNative(name, settings);
            using (PrinterHandle xcv = new PrinterHandle(",XcvMonitor " + TcpMonitor.Name, 0x00000001)) using (Buffer input = new Buffer(new Byte[Marshal.SizeOf(typeof(TcpMonitor.PortData))])) { Marshal.StructureToPtr(data, input.Pointer, false); TcpMonitor.Command(xcv.Value, "AddPort", input, null); }
        }

        public void RemoveUnusedTcpPort(String name) {
            NetworkPlan.ValidatePortName(name);
            // Port fields can list several ports separated by commas. The port is kept if any
            // printer names it, compared ignoring case.
            if (ListPrinters().Any(p => (p.Port ?? "").Split(',').Any(port => String.Equals(port.Trim(), name, StringComparison.OrdinalIgnoreCase)))) throw new InvalidOperationException("Kept " + name + " because a printer still uses it.");
            TcpMonitor.DeleteData deletion = new TcpMonitor.DeleteData { Name = name, Version = 1, Reserved = new Byte[98] };
            using (PrinterHandle xcv = new PrinterHandle(",XcvMonitor " + TcpMonitor.Name, 0x00000001)) using (Buffer input = new Buffer(new Byte[Marshal.SizeOf(typeof(TcpMonitor.DeleteData))])) { Marshal.StructureToPtr(deletion, input.Pointer, false); TcpMonitor.Command(xcv.Value, "DeletePort", input, null); }
        }

        public List<String> ListDrivers() {
            UInt32 needed, count;
            Boolean ok = TcpMonitor.EnumDrivers(null, null, 1, IntPtr.Zero, 0, out needed, out count);
            if (!ok && Marshal.GetLastWin32Error() != 122) ThrowLast("List printer drivers");
            if (needed == 0) return new List<String>();
            for (Int32 attempt = 0; attempt < 5; attempt++) {
                using (Buffer buffer = new Buffer(checked((Int32)needed))) {
                    if (!TcpMonitor.EnumDrivers(null, null, 1, buffer.Pointer, (UInt32)buffer.Size, out needed, out count)) { if (Marshal.GetLastWin32Error() == 122) continue; ThrowLast("List printer drivers"); }
                    if ((UInt64)count * (UInt64)IntPtr.Size > (UInt64)buffer.Size) throw new InvalidOperationException("Invalid driver list size.");
                    return Enumerable.Range(0, (Int32)count).Select(i => Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer.Pointer, i * IntPtr.Size))).ToList();
                }
            }
            throw new InvalidOperationException("The driver list changed repeatedly. Refresh.");
        }

        public void EnsureGenericDriver() {
            if (ListDrivers().Contains(NetworkPlan.GenericDriverName, StringComparer.OrdinalIgnoreCase)) return;
            const String script = "try { Import-Module PrintManagement -ErrorAction Stop; Add-PrinterDriver -Name 'Generic / Text Only' -ErrorAction Stop; exit 0 } catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }";
            String powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
            ProcessStartInfo start = new ProcessStartInfo(powerShell, "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start)) {
                Task<String> stdout = process.StandardOutput.ReadToEndAsync(); Task<String> stderr = process.StandardError.ReadToEndAsync();
                // The process is killed after two minutes. Both output streams are read
                // asynchronously so a full pipe cannot block the wait.
                if (!process.WaitForExit(120000)) { process.Kill(); throw new InvalidOperationException("Installing Generic / Text Only timed out. Check the driver in Windows, then Refresh."); }
                Task.WaitAll(stdout, stderr);
                if (process.ExitCode != 0) throw new InvalidOperationException("Windows could not install Generic / Text Only. Install that driver through Add Printer, then retry. " + stderr.Result.Trim());
            }
            // The driver list is read again after installing, because a zero exit code alone does
            // not prove the driver is present.
            if (!ListDrivers().Contains(NetworkPlan.GenericDriverName, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("Generic / Text Only is not available. Install it through Add Printer, then retry.");
        }
    }
}
