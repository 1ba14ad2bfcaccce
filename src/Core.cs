/*
 * Plans numbered names for copies of a printer queue and drives their creation through an
 * IPrinterSystem. Names builds and checks candidate names, treating names that share a stem and
 * trailing number as the same series slot. Copier.Run rechecks the approved names against the live
 * printer and share lists, reads the source snapshot, then creates the copies one at a time and
 * stops at the first failure. Buffer, PrinterHandle and DriverPrivilege each own one native
 * resource (unmanaged memory, a printer handle, a token privilege change) and release it on
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace KitchenPrinterCopier
{
    public static class Names
    {
        /// <summary>
        /// When there is text before the trailing digits, that text is kept, so "KP-3" gives "KP-".
        /// Otherwise trailing spaces, hyphens and underscores are trimmed and a hyphen is appended,
        /// so "Kitchen " gives "Kitchen-". An empty or blank source falls back to "KP-". An
        /// all-digit source such as "123" takes the second path and gives "123-".
        /// </summary>
        public static string SuggestedPrefix(string source)
        {
            Match numbered = Regex.Match(source, @"^(.*?)[0-9]+$");
            if (numbered.Success && !string.IsNullOrWhiteSpace(numbered.Groups[1].Value)) return numbered.Groups[1].Value;
            string trimmed = source.TrimEnd(' ', '-', '_');
            return (string.IsNullOrWhiteSpace(trimmed) ? "KP" : trimmed) + "-";
        }

        /// <summary>
        /// Suggests the number after the source's trailing digits, so "KP-3" gives 4 and "KP-0"
        /// gives 1. A source with no trailing digits, with digits too large for int, or with a
        /// number of 999999 or more gives 2, which keeps the result inside the 1 to 999999 range
        /// that Plan accepts.
        /// </summary>
        public static int SuggestedStart(string source)
        {
            Match numbered = Regex.Match(source, @"[0-9]+$");
            int start;
            if (!numbered.Success || !int.TryParse(numbered.Value, out start) || start >= 999999) return 2;
            return Math.Max(1, start + 1);
        }

        /// <summary>
        /// Stem drops trailing separators, so "KP-", "KP_" and "KP " all compare as "KP".
        /// </summary>
        static string Stem(string prefix) { return prefix.TrimEnd(' ', '-', '_'); }

        /// <summary>
        /// Returns the series slot a name occupies for a prefix, comparing stems
        /// case-insensitively. The bare stem counts as 1 ("KP" for "KP-"), "kp_7" counts as 7, and
        /// a name outside the series gives -1. Numbers that fail to parse or that reach 999999 are
        /// clamped to 999999, so Plan then runs out of numbers at once instead of reusing them.
        /// </summary>
        static int SeriesNumber(string name, string prefix)
        {
            if (string.Equals(name, Stem(prefix), StringComparison.OrdinalIgnoreCase)) return 1;
            Match numbered = Regex.Match(name, @"^(.*?)([0-9]+)$");
            if (!numbered.Success || !string.Equals(Stem(numbered.Groups[1].Value), Stem(prefix), StringComparison.OrdinalIgnoreCase)) return -1;
            int value;
            return int.TryParse(numbered.Groups[2].Value, out value) && value < 999999 ? value : 999999;
        }

        /// <summary>
        /// A name is reserved if an existing name matches it exactly, ignoring case, or holds the
        /// same series slot under the name's own prefix. For "KP-1", both an existing "kp 1" and
        /// the bare "KP" match, since each maps to slot 1 of the "KP" stem. Names without trailing
        /// digits only get the exact-match test.
        /// </summary>
        public static bool IsReserved(string name, IEnumerable<string> existing)
        {
            Match numbered = Regex.Match(name, @"^(.*?)([0-9]+)$");
            int number;
            bool hasNumber = numbered.Success && int.TryParse(numbered.Groups[2].Value, out number);
            // int.Parse runs only when TryParse has already succeeded, so it cannot throw here.
            number = hasNumber ? int.Parse(numbered.Groups[2].Value) : -1;
            return existing.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase) || (hasNumber && SeriesNumber(n, numbered.Groups[1].Value) == number));
        }

        /// <summary>
        /// Applies Validate first and then the stricter share-name limits; both throw
        /// ArgumentException instead of returning a result.
        /// </summary>
        public static void ValidateShare(string name)
        {
            Validate(name);
            if (name.Length > 80 || name.EndsWith(".") || name.Any(c => "[]:;|=+*?<>".IndexOf(c) >= 0)) throw new ArgumentException("Shared printer names must be at most 80 characters, with no []:;|=+*?<> characters or trailing period. Choose a simpler prefix.");
        }

        /// <summary>
        /// Rejects blank names, surrounding whitespace, names over 220 characters, and any
        /// backslash, slash, comma, double quote or control character.
        /// </summary>
        public static void Validate(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name != name.Trim()) throw new ArgumentException("Use a name without leading or trailing spaces.");
            if (name.Length > 220 || name.Any(c => char.IsControl(c) || "\\/,\"".IndexOf(c) >= 0)) throw new ArgumentException("Use a shorter name without slashes, commas, quotes, or control characters.");
        }

        /// <summary>
        /// Returns count new names of the form prefix + number. Numbering starts at first or just
        /// past the highest slot that any existing name holds in the prefix's series, whichever is
        /// higher. With prefix "KP-", first 2 and existing "KP", "KP-3" and "Bar", the slots 1, 3
        /// and -1 give candidates 2, 4 and 0, so two copies become "KP-4" and "KP-5". Gaps below
        /// the highest slot are never filled, and any failure throws, so no partial list is
        /// returned.
        /// </summary>
        public static List<string> Plan(string prefix, int first, int count, IEnumerable<string> existing)
        {
            if (string.IsNullOrWhiteSpace(prefix)) throw new ArgumentException("Enter a name prefix, such as KP-.");
            if (count < 1 || count > 100) throw new ArgumentException("Choose between 1 and 100 copies.");
            if (first < 1 || first > 999999) throw new ArgumentException("Choose a starting number from 1 to 999999.");
            HashSet<string> reserved = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
            // Names outside the series contribute 0, which never beats first. DefaultIfEmpty keeps
            // Max from throwing when no names exist.
            int next = Math.Max(first, reserved.Select(n => SeriesNumber(n, prefix) + 1).DefaultIfEmpty(first).Max());
            List<string> names = new List<string>();
            while (names.Count < count)
            {
                if (next > 999999) throw new ArgumentException("No more numbers are available. Choose a lower starting number.");
                string candidate = prefix + next;
                Validate(candidate);
                // The case-insensitive set skips a candidate that is already present and lets the
                // loop advance until count distinct names are collected.
                if (reserved.Add(candidate)) names.Add(candidate);
                next++;
            }
            return names;
        }
    }

    public sealed class Copier
    {
        readonly IPrinterSystem system;
        public Copier(IPrinterSystem system) { this.system = system; }

        /// <summary>
        /// Validates the approved names against each other and against the source, then rechecks
        /// them against the current printer list and reads the source. It then creates the copies
        /// in order and returns one result per attempt, including the first failed one, after which
        /// it stops. A sharing mismatch with expectedShared aborts the run. A non-null network plan
        /// sends creation through NetworkCreation instead of system.Create. The checks before the
        /// loop throw, so when any of them fails no copy exists yet.
        /// </summary>
        public List<CopyResult> Run(string sourceName, IList<string> approvedNames, Action<string> progress, bool? expectedShared = null, NetworkPlan network = null)
        {
            if (approvedNames.Count < 1 || approvedNames.Count > 100) throw new ArgumentException("Choose between 1 and 100 copies.");
            HashSet<string> reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in approvedNames)
            {
                Names.Validate(name);
                // Checking against the names accepted so far catches pairs such as "KP-2" and
                // "kp_2" that collide as series slots, not only exact duplicates.
                if (Names.IsReserved(name, reserved) || Names.IsReserved(name, new[] { sourceName })) throw new ArgumentException("Every new printer needs a different name.");
                reserved.Add(name);
            }
            // The printer list is read again here because printers may have been added since the
            // preview.
            HashSet<string> printers = new HashSet<string>(system.ListPrinters().Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            foreach (string name in approvedNames) if (Names.IsReserved(name, printers)) throw new InvalidOperationException(name + " or its numbered equivalent now exists. Refresh the preview before creating copies.");
            progress("Reading settings from " + sourceName + "...");
            PrinterSnapshot source = system.Read(sourceName);
            if (expectedShared != null && source.Printer.Shared != expectedShared.Value) throw new InvalidOperationException("The source sharing setting changed. Refresh the preview before creating copies.");
            // Connections to other print servers are refused, whether they are flagged in the
            // attributes or named with a leading double backslash.
            if ((source.Printer.Attributes & 0x10u) != 0 || sourceName.StartsWith("\\\\")) throw new InvalidOperationException("Select a printer installed on this PC, rather than a connection to another print server.");
            // A pending-deletion status only produces a progress note; the snapshot already read
            // is still used.
            if ((source.Printer.Status & 0x4u) != 0) progress(sourceName + " is marked for deletion. Using the settings successfully read from it; the original queue and jobs are left alone.");
            // Missing default settings are accepted only when the copies will use the generic
            // driver, which brings its own defaults.
            if (source.GlobalDefaults == null && (network == null || !network.GenericDriver)) throw new InvalidOperationException("Windows did not provide this printer's default settings. No copies were created.");
            // A network plan decides sharing for the copies; without one, the copies inherit the
            // source's setting.
            bool shared = network == null ? source.Printer.Shared : network.Shared;
            List<string> reservedShares = null;
            if (shared)
            {
                if (source.Permissions == null) throw new InvalidOperationException("The source printer permissions could not be read. No shared copies were created.");
                // Reserved share names combine existing shares with the share names of shared
                // printers, skipping empty ones. Each copy's name becomes its share name, so it is
                // checked against both.
                reservedShares = system.ListShares().Concat(system.ListPrinters().Where(p => p.Shared).Select(p => p.ShareName)).Where(n => !string.IsNullOrEmpty(n)).ToList();
                foreach (string name in approvedNames) { Names.ValidateShare(name); if (Names.IsReserved(name, reservedShares)) throw new InvalidOperationException("Share name " + name + " or its numbered equivalent is already used. Refresh the preview."); }
                progress("Copying sharing and printer permissions. Each new share will use its new printer name.");
            }
            INetworkPrinterSystem networked = system as INetworkPrinterSystem;
            if (network != null)
            {
                if (networked == null) throw new InvalidOperationException("Network port creation is unavailable.");
                // ListPorts lets the plan check its port needs for this many copies against the
                // ports already present.
                network.Validate(approvedNames.Count, networked.ListPorts());
                if (network.GenericDriver) networked.EnsureGenericDriver();
                progress("Separate TCP/IP ports; destination: " + network.Settings.Host + "; " + network.Settings.Description + ". IP addresses are not incremented.");
                progress(network.GenericDriver ? "Using Generic / Text Only with its own driver defaults." : "Copying the source driver and printing settings.");
            }
            List<CopyResult> results = new List<CopyResult>();
            foreach (string name in approvedNames)
            {
                progress("Creating " + name + "...");
                // results.Count is the number of copies already attempted, so the first copy gets
                // 0.
                CopyResult result = network == null ? system.Create(source, name) : NetworkCreation.Create(networked, source, name, network, results.Count);
                results.Add(result);
                if (result.Created && !string.IsNullOrEmpty(result.ShareName)) progress("Shared as \\\\" + Environment.MachineName + "\\" + result.ShareName);
                progress(result.Created ? name + (result.Warnings.Count == 0 ? " - created and verified." : " - created; review settings.") : name + " - " + result.Error);
                // Stopping at the first failure leaves earlier copies in place, and they are
                // reported in the returned list.
                if (!result.Created) break;
            }
            return results;
        }
    }

    /// <summary>
    /// Owns one block of unmanaged memory from AllocHGlobal, between 1 byte and 64 MiB in size,
    /// which Dispose frees.
    /// </summary>
    internal sealed class Buffer : IDisposable
    {
        internal IntPtr Pointer; internal int Size;
        internal Buffer(int size)
        {
            if (size < 1 || size > 64 * 1024 * 1024) throw new InvalidOperationException("Windows returned an invalid printer data size.");
            Size = size; Pointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
        }
        /// <summary>
        /// An empty array still gets a 1-byte block, because the size check rejects zero.
        /// </summary>
        internal Buffer(byte[] bytes) : this(Math.Max(1, bytes.Length)) { System.Runtime.InteropServices.Marshal.Copy(bytes, 0, Pointer, bytes.Length); }
        /// <summary>
        /// Tells whether bytes bytes starting at pointer lie inside the block. With Size 100, an
        /// offset of 96 fits 4 bytes but not 5, and a pointer before the block fails the diff test.
        /// </summary>
        internal bool Contains(IntPtr pointer, int bytes) { long diff = pointer.ToInt64() - Pointer.ToInt64(); return diff >= 0 && bytes >= 0 && diff <= Size - bytes; }
        /// <summary>
        /// Zeroing Pointer makes a second Dispose do nothing.
        /// </summary>
        public void Dispose() { if (Pointer != IntPtr.Zero) { System.Runtime.InteropServices.Marshal.FreeHGlobal(Pointer); Pointer = IntPtr.Zero; } }
    }

    /// <summary>
    /// Wraps a printer handle that Dispose closes once and then zeroes. The IntPtr constructor
    /// adopts a handle opened elsewhere, so closing it passes to this object.
    /// </summary>
    internal sealed class PrinterHandle : IDisposable
    {
        internal IntPtr Value;
        internal PrinterHandle(string name) { if (!Winspool.OpenPrinter(name, out Value, IntPtr.Zero)) NativePrinterSystem.ThrowLast("Open " + name); }
        internal PrinterHandle(IntPtr value) { Value = value; }
        /// <summary>
        /// Opens the printer with an explicit access mask and reports a failure as an error reading
        /// permissions.
        /// </summary>
        internal PrinterHandle(string name, uint access)
        {
            Winspool.PrinterDefaults defaults = new Winspool.PrinterDefaults { Access = access };
            if (!Winspool.OpenPrinterWithAccess(name, out Value, ref defaults)) NativePrinterSystem.ThrowLast("Read permissions for " + name);
        }
        public void Dispose() { if (Value != IntPtr.Zero) { Winspool.ClosePrinter(Value); Value = IntPtr.Zero; } }
    }

    /// <summary>
    /// Enables SeLoadDriverPrivilege on the process token for the object's lifetime. On Dispose it
    /// restores the state that AdjustTokenPrivileges reported before the change.
    /// </summary>
    internal sealed class DriverPrivilege : IDisposable
    {
        IntPtr token;
        TokenPrivileges previous;
        bool adjusted;
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError=true)] static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true)] static extern bool LookupPrivilegeValue(string system, string name, out Luid id);
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError=true)] static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges value, uint size, out TokenPrivileges previous, out uint needed);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
        internal DriverPrivilege()
        {
            if (!OpenProcessToken(GetCurrentProcess(), 0x20 | 0x8, out token)) NativePrinterSystem.ThrowLast("Open printer administration token");
            try
            {
                TokenPrivileges requested = new TokenPrivileges { Count = 1, Attributes = 0x2 };
                if (!LookupPrivilegeValue(null, "SeLoadDriverPrivilege", out requested.Id)) NativePrinterSystem.ThrowLast("Find printer administration privilege");
                uint needed;
                if (!AdjustTokenPrivileges(token, false, ref requested, (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(TokenPrivileges)), out previous, out needed)) NativePrinterSystem.ThrowLast("Enable printer administration privilege");
                // AdjustTokenPrivileges can return true without assigning the privilege and
                // reports that through the last error, so any nonzero code is treated as missing
                // administrator rights.
                int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (error != 0) throw new System.ComponentModel.Win32Exception(error, "Windows requires an administrator account to create printer queues.");
                // adjusted is set only after success, so the catch's Dispose just closes the token
                // without restoring anything.
                adjusted = true;
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Restores the prior privilege state only if the change went through, ignores a failed
        /// restore, then closes the token; the zeroed handle makes later calls do nothing.
        /// </summary>
        public void Dispose() { if (token == IntPtr.Zero) return; if (adjusted) { TokenPrivileges unused; uint needed; AdjustTokenPrivileges(token, false, ref previous, (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(TokenPrivileges)), out unused, out needed); } CloseHandle(token); token = IntPtr.Zero; }
        struct Luid { public uint Low; public int High; }
        struct TokenPrivileges { public uint Count; public Luid Id; public uint Attributes; }
    }
}
