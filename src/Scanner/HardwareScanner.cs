/*
 * Reads this machine's hardware from the registry and from monitor EDID blocks, then turns it into
 * device entries and brand ids. Scan runs Collect, where each family collector fills one shared
 * HardwareFacts under its own try/catch with a logged warning. It then runs MapToDevices, which
 * cleans names, picks kind and brand, drops virtual and generic items, and dedupes and caps the
 * list through Add. Both results are kept in the static LastFacts and LastDevices, which all
 * callers share and the next Scan replaces. GetLastDevices falls back to decoding saved config
 * strings, and MapToBrands and BrandsOf reduce facts or devices to ids ordered by BrandIds.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ElneTo.Common;

namespace ElneTo.Scanner
{
    // PC hardware scan: read what the machine reports about itself and turn
    // it into device entries (brand + kind) and the brand ids the news chips
    // use.
    //
    // Display adapters, processors, the motherboard, disks, the Windows
    // version, network adapters and every driven PnP device come from the
    // registry; monitors from their EDID blocks. Each family is collected
    // inside its own try/catch: one failed read must never cost the rest,
    // and an empty family is what turns the matching chips off.
    //
    // Everything registry-facing is a strict read: HKLM opened with
    // OpenSubKey(path) is read-only by default, and nothing here passes
    // writable:true.
    public static class HardwareScanner
    {
        // Hardware-class registry keys: {guid}\0000..0020, one set per
        // video adapter, network adapter, etc.
        private const string ClassKey = @"SYSTEM\CurrentControlSet\Control\Class\";
        /// <summary>
        /// Class GUIDs that EachClassEntry appends to ClassKey: CollectGraphics walks GpuClass and
        /// CollectNetwork walks NetClass.
        /// </summary>
        private const string GpuClass = @"{4d36e968-e325-11ce-bfc1-08002be10318}";
        private const string NetClass = @"{4d36e972-e325-11ce-bfc1-08002be10318}";

        // The last Scan()'s raw per-family readings, for the worker's log.
        public static HardwareFacts LastFacts;

        // The last scanned (or restored) device entries.
        public static List<HardwareDevice> LastDevices;

        // Stable chip id -> display name ("nvidia" -> "NVIDIA graphics");
        // an unmapped id comes back as the id itself.
        public static string DisplayName(string id)
        {
            string name;
            // A null id skips the lookup and comes back as null; an id missing from BrandNames
            // comes back as the id itself.
            return id != null && BrandNames.TryGetValue(id, out name) ? name : id;
        }

        // The NVIDIA display driver reports major.minor.mmdd.mmYY: for
        // 32.0.15.7684 the last digit of "15" and "7684" give the real
        // number, 576.84. Anything that is not the NVIDIA four-part shape
        // passes through unchanged.
        public static string TranslateNvidiaVersion(string rawVersion, string provider)
        {
            // Null or empty input gives an empty string rather than the input, and a provider not
            // containing NVIDIA returns the raw string unchanged.
            if (string.IsNullOrEmpty(rawVersion)) return "";
            if (string.IsNullOrEmpty(provider) ||
                provider.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) < 0)
                return rawVersion;

            // Needs exactly four dot-separated integers: 31.0.15 or 32.0.15.7684.1 pass through
            // untouched, as does any part that TryParse rejects.
            string[] parts = rawVersion.Trim().Split('.');
            if (parts.Length != 4) return rawVersion;

            long major, minor, mmdd, mmyy;
            if (!long.TryParse(parts[0], out major) ||
                !long.TryParse(parts[1], out minor) ||
                !long.TryParse(parts[2], out mmdd) ||
                !long.TryParse(parts[3], out mmyy))
                return rawVersion;
            // long.TryParse accepts a leading minus sign, so negative third or fourth parts are
            // screened out here.
            if (mmdd < 0 || mmyy < 0) return rawVersion;

            // Only the last digit of the third part survives. Trace 31.0.15.6094: 5 * 10000 + 6094
            // = 56094, display 560, hundredth 94, giving 560.94; 32.0.15.7605 gives 57605 and
            // 576.05, the D2 format keeping the zero.
            long numeric = (mmdd % 10) * 10000 + mmyy;
            long display = numeric / 100;
            long hundredth = numeric % 100;
            return display.ToString() + "." + hundredth.ToString("D2");
        }

        // The in-box stack that PnP matches when nothing vendor-specific is
        // installed: Microsoft-published driver carrying the fixed 2006 date.
        public static bool IsGenericInboxDriver(string provider, string date)
        {
            // The date is compared as an exact yyyy-MM-dd string, so callers must pass
            // FormatDriverDate output; a raw M/d/yyyy value never matches.
            return !string.IsNullOrEmpty(provider) &&
                   provider.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   date == "2006-06-21";
        }

        // Registry DriverDate (Microsoft REG_SZ MM/dd/yyyy) to the catalog's
        // yyyy-MM-dd; also accepts the other shapes a REG_SZ date shows up in.
        // Empty when nothing parses.
        public static string FormatDriverDate(object v)
        {
            if (v == null) return "";
            // A boxed DateTime skips the string patterns; Str always returns strings, so registry
            // reads in this class never take this branch.
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd");
            string s = v.ToString().Trim();
            if (s.Length == 0) return "";
            Match m;
            // Patterns are tried in order: ISO prefix, eight compact digits, M/d/yyyy, then
            // DateTime.TryParse under the current culture. Callers that replace '-' with '/' first
            // turn 06-21-2006 into 06/21/2006, giving 2006-06-21, while an ISO 2006-06-21 becomes
            // 2006/06/21 and reaches only TryParse.
            m = Regex.Match(s, @"^(\d{4})-(\d{2})-(\d{2})");
            if (m.Success) return m.Groups[1].Value + "-" + m.Groups[2].Value + "-" + m.Groups[3].Value;
            // Eight leading digits read as yyyyMMdd; anything after them is ignored, so
            // 20250211000000.000000-000 gives 2025-02-11.
            m = Regex.Match(s, @"^(\d{4})(\d{2})(\d{2})");
            if (m.Success) return m.Groups[1].Value + "-" + m.Groups[2].Value + "-" + m.Groups[3].Value;
            m = Regex.Match(s, @"^(\d{1,2})/(\d{1,2})/(\d{4})");
            if (m.Success)
            {
                // The regex groups hold one or two and four digits, so int.Parse cannot fail;
                // 6/21/2006 becomes 2006-06-21 through the zero padding below.
                int month = int.Parse(m.Groups[1].Value);
                int day = int.Parse(m.Groups[2].Value);
                int year = int.Parse(m.Groups[3].Value);
                return string.Format("{0:D4}-{1:D2}-{2:D2}", year, month, day);
            }
            DateTime parsed;
            if (DateTime.TryParse(s, out parsed)) return parsed.ToString("yyyy-MM-dd");
            return "";
        }

        // ---- Brand ids straight from the raw family readings. ----
        public static List<string> MapToBrands(HardwareFacts f)
        {
            // Every family adds to one set, so a brand found several times counts once; null facts
            // yield an empty list.
            var ids = new HashSet<string>();
            if (f == null) return new List<string>();

            foreach (string raw in f.Gpus)
            {
                string n = (raw ?? "").ToLowerInvariant();
                // Substring tests on the lowercased label. \bamd\b needs amd as a whole word, and
                // intel-arc needs both the word arc and intel.
                if (n.Contains("nvidia") || n.Contains("geforce")) ids.Add("nvidia");
                if (n.Contains("radeon") || Regex.IsMatch(n, @"\bamd\b")) ids.Add("amd-radeon");
                if (Regex.IsMatch(n, @"\barc\b") && n.Contains("intel")) ids.Add("intel-arc");
            }

            foreach (string raw in f.Cpus)
            {
                string n = (raw ?? "").ToLowerInvariant();
                // Any intel substring counts, not only the vendor string, and an AMD processor
                // adds both amd-ryzen and amd-chipset.
                if (n.Contains("genuineintel") || n.Contains("intel")) ids.Add("intel-cpu");
                if (n.Contains("authenticamd") || n.Contains("ryzen") || Regex.IsMatch(n, @"\bamd\b"))
                { ids.Add("amd-ryzen"); ids.Add("amd-chipset"); }
            }

            foreach (string raw in f.Boards)
            {
                string n = (raw ?? "").ToLowerInvariant();
                // The else-if chain gives each board at most one brand, tested in this order, so a
                // label naming two makers takes the earlier one.
                if (n.Contains("asus"))
                    ids.Add("asus");
                else if (n.Contains("micro-star") || Regex.IsMatch(n, @"\bmsi\b"))
                    ids.Add("msi");
                else if (n.Contains("gigabyte"))
                    ids.Add("gigabyte");
                else if (n.Contains("asrock"))
                    ids.Add("asrock");
            }

            foreach (string raw in f.Network)
            {
                string n = (raw ?? "").ToLowerInvariant();
                if (n.Contains("realtek")) ids.Add("realtek");
                // One label can yield both realtek and intel-network. Intel counts only without
                // virtual in the label, while killer counts regardless.
                if (n.Contains("killer") || (n.Contains("intel") && !n.Contains("virtual")))
                    ids.Add("intel-network");
            }

            foreach (string raw in f.Usb)
            {
                // "instance path|Friendly Name": VID_046D&PID_0A37 and
                // Bluetooth's VID&0002046d_PID&0001 both carry the four
                // vendor hex digits.
                string s = (raw ?? "").ToUpperInvariant();
                // The friendly name is everything after the first '|', uppercased with the path;
                // without a '|' it is empty, and the vendors gated by name below never match.
                string name = s.Contains("|") ? s.Substring(s.IndexOf('|') + 1) : "";
                Match usbVid = Regex.Match(s, @"VID_([0-9A-F]{4})");
                Match btVid = Regex.Match(s, @"VID&[0-9A-F]{4}([0-9A-F]{4})");
                // A USB VID_ match wins over the Bluetooth form. The Bluetooth pattern skips four
                // hex digits and keeps the next four, so VID&0002046D gives 046D.
                string vid = usbVid.Success ? usbVid.Groups[1].Value : (btVid.Success ? btVid.Groups[1].Value : "");
                switch (vid)
                {
                    case "046D": ids.Add("logitech"); break;
                    case "1532": ids.Add("razer"); break;
                    case "1B1C": ids.Add("corsair"); break;
                    case "1038": ids.Add("steelseries"); break;
                    case "054C": ids.Add("dualsense"); break;
                    case "2DC8": ids.Add("8bitdo"); break;
                    // Vendors 0B05, 045E, 0951 and 03F0 also need ROG or ASUS, XBOX, or HYPERX
                    // respectively in the product name before they count.
                    case "0B05":
                        if (!(name.Contains("ROG") || name.Contains("ASUS"))) break;
                        ids.Add("asus");
                        break;
                    case "045E":
                        if (!name.Contains("XBOX")) break;
                        ids.Add("xbox-controller");
                        break;
                    case "0951":
                    case "03F0":
                        if (name.Contains("HYPERX")) ids.Add("hyperx");
                        break;
                }
                // No vendor id in the path: an Xbox controller name alone counts.
                if (vid == "" && name.Contains("XBOX") && name.Contains("CONTROLLER"))
                    ids.Add("xbox-controller");
            }

            foreach (string raw in f.Monitors)
            {
                string man = raw ?? "";
                // Only the three-letter EDID code before '|' decides the brand; the monitor's name
                // text plays no part here.
                if (man.Contains("|")) man = man.Substring(0, man.IndexOf('|'));
                switch (man.Trim().ToUpperInvariant())
                {
                    case "GSM": ids.Add("lg-monitor"); break;     // LG Electronics
                    case "SAM": ids.Add("samsung-monitor"); break; // Samsung Display
                    case "DEL":                                   // Dell and Alienware
                    case "AWD": ids.Add("dell-monitor"); break;
                }
            }

            // Emit in the shared id table's order, the order the chip picker
            // was written against (a HashSet carries no order of its own).
            var ordered = new List<string>();
            // Only ids listed in BrandIds survive this pass, so a new id added above must also be
            // listed there or it is silently dropped.
            foreach (string id in BrandIds)
                if (ids.Contains(id)) ordered.Add(id);
            return ordered;
        }

        // ---- Registry plumbing (all strict reads). ----

        // A registry value as one trimmed string; arrays take their first
        // element, raw bytes read as UTF-16LE, anything else ToString()ed.
        private static string Str(RegistryKey k, string name)
        {
            try
            {
                // Any exception returns an empty string, which every caller treats the same as a
                // missing value.
                object v = k.GetValue(name);
                if (v == null) return "";
                string[] arr = v as string[];
                // A multi-string value gives only its first element, untrimmed. A byte value is
                // decoded as UTF-16LE with trailing NULs cut, and numbers come back through
                // ToString.
                if (arr != null) return arr.Length == 0 ? "" : (arr[0] ?? "");
                byte[] bytes = v as byte[];
                if (bytes != null) return System.Text.Encoding.Unicode.GetString(bytes).TrimEnd('\0');
                return v.ToString().Trim();
            }
            catch { return ""; }
        }

        // PnP Name/DeviceDesc read from the registry: "@input.inf,%hid_iclass_device%;Generic Desktop Controls";
        // the part after the last ';' is what Device Manager shows.
        private static string CleanDeviceName(string s)
        {
            s = (s ?? "").Trim();
            // Without a ';' the whole trimmed string is returned, so a plain name passes through
            // unchanged.
            int i = s.LastIndexOf(';');
            return i < 0 ? s : s.Substring(i + 1).Trim();
        }

        private static string Leaf(RegistryKey k)
        {
            // Takes the text after the last backslash of the key's full path; a name without one
            // comes back whole, since LastIndexOf gives -1.
            string name = k.Name;
            return name.Substring(name.LastIndexOf('\\') + 1);
        }

        private static List<string> SubKeyNames(RegistryKey parent)
        {
            // Failure to list returns an empty list, so loops over it simply run zero times.
            try { return new List<string>(parent.GetSubKeyNames()); }
            catch { return new List<string>(); }
        }

        private static RegistryKey Open(string path)
        {
            // Failure returns null. Callers test for null before use, and a using block over null
            // is legal in C#.
            try { return Registry.LocalMachine.OpenSubKey(path); }
            catch { return null; }
        }

        private static RegistryKey OpenSub(RegistryKey parent, string name)
        {
            try { return parent.OpenSubKey(name); }
            catch { return null; }
        }

        // Walk {Class}\0000..0020 (Video, Net, ...); only real instance
        // entries (four-digit, digit-leading names) reach each().
        private static void EachClassEntry(string classGuid, Action<RegistryKey> each)
        {
            using (RegistryKey cls = Open(ClassKey + classGuid))
            {
                if (cls == null) return;
                foreach (string entry in SubKeyNames(cls))
                {
                    // Any four-character name starting with a digit passes, so 0000 and 0021 both
                    // do, while Properties does not.
                    if (entry.Length != 4 || !char.IsDigit(entry[0])) continue;
                    using (RegistryKey child = OpenSub(cls, entry))
                    {
                        if (child == null) continue;
                        // An exception in the callback is swallowed for that entry only, and the
                        // walk goes on to the next entry.
                        try { each(child); } catch { }
                    }
                }
            }
        }

        // "Currently attached" the way Device Manager decides it: the device
        // owns a driver service right now. The Enum tree keeps every device
        // ever attached, so presence has to come from here.
        private static bool IsPresentDevice(RegistryKey inst)
        {
            // A missing Control subkey and a missing ActiveService value both count as not
            // present.
            using (RegistryKey ctl = OpenSub(inst, "Control"))
                return ctl != null && ctl.GetValue("ActiveService") != null;
        }

        // Driver version/date/provider from the instance's Driver link:
        // "Driver" = "{guid}\0001" names the Class\{guid}\0001 key holding
        // DriverVersion, DriverDate, and ProviderName.
        private static void DriverInfo(RegistryKey inst, out string version, out string date, out string provider)
        {
            // The outputs start empty so that every early return leaves all three as empty
            // strings.
            version = ""; date = ""; provider = "";
            string link = Str(inst, "Driver");
            if (link == "") return;
            // The Driver value is a path relative to ClassKey, such as {guid}\0001. Dashes in the
            // date become slashes before FormatDriverDate, so 06-21-2006 is read as 06/21/2006.
            using (RegistryKey drv = Open(ClassKey + link))
            {
                if (drv == null) return;
                version = Str(drv, "DriverVersion");
                date = FormatDriverDate(Str(drv, "DriverDate").Replace('-', '/'));
                provider = Str(drv, "ProviderName");
            }
        }

        /// <summary>
        /// Case-insensitive ordinal equality that treats a null first argument as empty.
        /// </summary>
        private static bool Is(string a, string b) { return string.Equals(a ?? "", b, StringComparison.OrdinalIgnoreCase); }

        // The bus-reported name for a present device, falling back to the
        // FriendlyName and then the DeviceDesc text.
        private static string BusReportedName(RegistryKey inst)
        {
            string name = "";
            try
            {
                // The properties subkey's default value, read with the empty value name, is tried
                // first; any failure falls through to FriendlyName and then DeviceDesc.
                using (RegistryKey p = OpenSub(inst, @"Properties\{540b947e-8b40-45bc-a8a2-6a0b894cbda2}\0004"))
                    name = p == null ? "" : Str(p, "") ?? "";
            }
            catch { name = ""; }
            if (name != "") return name;
            try { name = Str(inst, "FriendlyName") ?? ""; } catch { name = ""; }
            if (name != "") return name;
            try
            {
                string desc = Str(inst, "DeviceDesc") ?? "";
                int i = desc.LastIndexOf(';');
                // The resource prefix is cut only when the text starts with '@' and contains a
                // ';'; other text is returned trimmed as it stands.
                if (desc.StartsWith("@") && i >= 0) desc = desc.Substring(i + 1);
                return desc.Trim();
            }
            catch { return ""; }
        }

        private static bool IsPresentInstanceId(string instanceId)
        {
            // A null or empty id counts as absent. Otherwise the Enum key's Control\ActiveService
            // decides, as for every other family.
            if (string.IsNullOrEmpty(instanceId)) return false;
            try
            {
                using (RegistryKey k = Open(@"SYSTEM\CurrentControlSet\Enum\" + instanceId))
                    return k != null && IsPresentDevice(k);
            }
            catch { return false; }
        }

        public static HardwareFacts Collect()
        {
            // An exception ends only that family's collector, which keeps whatever it added before
            // failing, and the later families still run.
            var f = new HardwareFacts();
            try { CollectGraphics(f); }
            catch (Exception ex) { Logger.Warn("Hardware scan skipped graphics: " + ex.Message); }
            try { CollectBoard(f); }
            catch (Exception ex) { Logger.Warn("Hardware scan skipped board: " + ex.Message); }
            try { CollectDisks(f); }
            catch (Exception ex) { Logger.Warn("Hardware scan skipped disks: " + ex.Message); }
            try { CollectNetwork(f); }
            catch (Exception ex) { Logger.Warn("Hardware scan skipped network: " + ex.Message); }
            try { CollectDevices(f); }
            catch (Exception ex) { Logger.Warn("Hardware scan skipped devices: " + ex.Message); }
            try { CollectMonitors(f); }
            catch (Exception ex) { Logger.Warn("Hardware scan skipped monitors: " + ex.Message); }
            return f;
        }

        // Display adapters: HKLM\...\Class\{Display}\000n, one per entry,
        // DriverDesc + DriverVersion + DriverDate + ProviderName direct
        // values (an NVIDIA provider gets its version translated). Virtual
        // adapters are skipped: a VM or remote-session adapter must not turn
        // the matching chip on.
        private static void CollectGraphics(HardwareFacts f)
        {
            EachClassEntry(GpuClass, delegate(RegistryKey k)
            {
                string dDesc = Str(k, "DriverDesc");
                // Empty descriptions and labels matching VirtualAdapter are dropped before any
                // presence lookup.
                if (dDesc == "" || VirtualAdapter.IsMatch(dDesc)) return;
                // Presence comes from the Enum instance named by DeviceInstanceID; an entry
                // without that value is skipped.
                if (!IsPresentInstanceId(Str(k, "DeviceInstanceID"))) return;
                string provider = Str(k, "ProviderName");
                string version = Str(k, "DriverVersion");
                string date = FormatDriverDate(Str(k, "DriverDate").Replace('-', '/'));
                // Passing the literal NVIDIA means TranslateNvidiaVersion's own provider test
                // always passes once this test has.
                if (provider.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0)
                    version = TranslateNvidiaVersion(version, "NVIDIA");
                // Four '|'-separated fields, which MapToDevices splits apart again; there the
                // provider is put in front of the description.
                f.Gpus.Add(provider + "|" + dDesc + "|" + version + "|" + date);
            });
        }

        // Processors + BIOS, from HKLM\HARDWARE\DESCRIPTION\System, and the
        // Windows version.
        private static void CollectBoard(HardwareFacts f)
        {
            // Only the first processor subkey giving a non-empty vendor-plus-name label is kept.
            // The break leaves the loop after that key is disposed, so there is one entry however
            // many subkeys exist.
            using (RegistryKey cpus = Open(@"HARDWARE\DESCRIPTION\System\CentralProcessor"))
                if (cpus != null)
                    foreach (string entry in SubKeyNames(cpus))
                        using (RegistryKey k = OpenSub(cpus, entry))
                        {
                            if (k == null) continue;
                            string vendor = Str(k, "VendorIdentifier");
                            // Whitespace runs in the name collapse to one space before the vendor
                            // is prepended, e.g. GenuineIntel Intel(R) Core(TM) i7-9700K CPU @
                            // 3.60GHz.
                            string name = Regex.Replace(Str(k, "ProcessorNameString"), @"\s+", " ");
                            string model = (vendor + " " + name).Trim();
                            if (model != "") { f.Cpus.Add(model); break; }
                        }
            using (RegistryKey bios = Open(@"HARDWARE\DESCRIPTION\System\BIOS"))
                if (bios != null)
                {
                    // BIOS version and date are kept apart from the board entry, and MapToDevices
                    // borrows them because that entry has no third or fourth field.
                    f.BiosVersion = Str(bios, "BIOSVersion");
                    f.BiosDate = FormatDriverDate(Str(bios, "BIOSReleaseDate"));
                    string mfr = Str(bios, "BaseBoardManufacturer");
                    string board = Str(bios, "BaseBoardProduct");
                    // The board entry is maker|product and is added when either part is non-empty.
                    if (mfr != "" || board != "") f.Boards.Add(mfr + "|" + board);
                }

            using (RegistryKey cv = Open(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                if (cv != null)
                {
                    // ProductName still reads "Windows 10" on 11 boxes; the
                    // build number says which.
                    string n = Str(cv, "ProductName");
                    int build;
                    // Example: ProductName Windows 10 Pro with CurrentBuildNumber 22631 becomes
                    // Microsoft Windows 11 Pro, while a build number that does not parse leaves
                    // the name as read.
                    if (int.TryParse(Str(cv, "CurrentBuildNumber"), out build) && build >= 22000)
                        n = n.Replace("Windows 10", "Windows 11");
                    f.Windows = n == "" ? "" : "Microsoft " + n;
                }
        }

        // Disks: SYSTEM\CurrentControlSet\Services\disk\Enum carries the
        // instance strings; each names HKLM\SYSTEM\CurrentControlSet\Enum\
        // {path} with the drive's FriendlyName/DeviceDesc and HardwareID.
        // The bus comes from the instance path; no media type is read.
        private static void CollectDisks(HardwareFacts f)
        {
            using (RegistryKey en = Open(@"SYSTEM\CurrentControlSet\Services\disk\Enum"))
            {
                if (en == null) return;
                // Values named 0 to 31 are read in order, stopping at the first missing one, so at
                // most 32 disks are seen.
                for (int i = 0; i < 32; i++)
                {
                    string entry = Str(en, i.ToString());
                    if (entry == "") break;
                    using (RegistryKey k = Open(@"SYSTEM\CurrentControlSet\Enum\" + entry))
                    {
                        if (k == null) continue;
                        string friendly = Str(k, "FriendlyName");
                        // Without a FriendlyName, DeviceDesc is used after cutting everything up
                        // to its last ';'.
                        if (friendly == "") friendly = CleanDeviceName(Str(k, "DeviceDesc"));
                        // The model is the HardwareID's last segment after a
                        // run of underscores.
                        string hw = Str(k, "HardwareID");
                        string model = "";
                        // Str gives only the first HardwareID string. The tail after two or more
                        // underscores, e.g. 1.0 from SCSI\DiskVendor_Model____1.0, goes into
                        // DiskRow.Firmware below, and the friendly name becomes the Model.
                        Match m = Regex.Match(hw, @"_{2,}([^_\\]+)$");
                        if (m.Success) model = m.Groups[1].Value;
                        // USBSTOR and IDE prefixes name their own bus, and every other instance
                        // path is labelled SCSI.
                        string bus = entry.StartsWith("USBSTOR", StringComparison.OrdinalIgnoreCase) ? "USB"
                                   : (entry.StartsWith("IDE", StringComparison.OrdinalIgnoreCase) ? "IDE" : "SCSI");
                        // MediaType stays empty, so MapToDevices' removable test never drops these
                        // rows; its USB interface and pnp-prefix tests do.
                        f.Disks.Add(new DiskRow(friendly, model, bus, "", entry));
                    }
                }
            }
        }

        // Network adapters: {Net}\000n, PCI\ and USB\ busses only, virtual
        // ones suppressed.
        private static void CollectNetwork(HardwareFacts f)
        {
            EachClassEntry(NetClass, delegate(RegistryKey k)
            {
                // The id is uppercased only for the bus-prefix test, and the presence lookup below
                // uses the id as read.
                string inst = Str(k, "DeviceInstanceID").ToUpperInvariant();
                if (!inst.StartsWith("PCI\\") && !inst.StartsWith("USB\\")) return;
                string dDesc = Str(k, "DriverDesc");
                if (dDesc == "" || VirtualAdapter.IsMatch(dDesc)) return;
                if (!IsPresentInstanceId(Str(k, "DeviceInstanceID"))) return;
                // Provider and description are joined by a space, so a vendor name can appear
                // twice; MapToDevices strips one leading copy.
                f.Network.Add((Str(k, "ProviderName") + " " + dDesc).Trim());
            });
        }

        // Every driven device under the USB, HID, Bluetooth, High Definition
        // Audio, and PCI busses. Each present instance whose path carries a
        // vendor id (or whose name says Xbox) is recorded in Usb; instances
        // with a vendor id or of class MEDIA become a PnpRow with their
        // driver details.
        private static void CollectDevices(HardwareFacts f)
        {
            // One counter shared by all five buses caps BusReportedName lookups at 60 per scan.
            int busNamesRead = 0;
            // Each bus tree is walked three levels deep: bus, device key, instance key.
            foreach (string busName in new[] { "USB", "HID", "BTH", "HDAUDIO", "PCI" })
            {
                using (RegistryKey bus = Open(@"SYSTEM\CurrentControlSet\Enum\" + busName))
                {
                    if (bus == null) continue;
                    foreach (string deviceKey in SubKeyNames(bus))
                        using (RegistryKey devKey = OpenSub(bus, deviceKey))
                        {
                            if (devKey == null) continue;
                            foreach (string inst in SubKeyNames(devKey))
                                using (RegistryKey k = OpenSub(devKey, inst))
                                {
                                    if (k == null) continue;
                                    // A broken instance is skipped and must
                                    // not cost the rest.
                                    try
                                    {
                                        if (!IsPresentDevice(k)) continue;
                                        // The path is rebuilt from the three key names, e.g.
                                        // USB\VID_046D&PID_0A37\1, and becomes the PnpRow id that
                                        // VidPid parses later.
                                        string path = busName + "\\" + deviceKey + "\\" + inst;
                                        string fName = Str(k, "FriendlyName");
                                        if (fName == "") fName = CleanDeviceName(Str(k, "DeviceDesc"));
                                        string cls = Str(k, "Class");
                                        // A VID substring anywhere in the path counts, which
                                        // covers both the USB VID_ form and Bluetooth's VID& form.
                                        bool hasVendorId = path.IndexOf("VID", StringComparison.OrdinalIgnoreCase) >= 0;
                                        // Xbox names stay recorded even when
                                        // the path carries no vendor id.
                                        if (hasVendorId || fName.IndexOf("Xbox", StringComparison.OrdinalIgnoreCase) >= 0)
                                            f.Usb.Add(path + "|" + fName);
                                        // Rows without a vendor id are kept only when their class
                                        // is MEDIA, and MapToDevices turns those into audio
                                        // entries.
                                        bool mediaClass = !hasVendorId && Is(cls, "MEDIA");
                                        if (!hasVendorId && !mediaClass) continue;
                                        // The bus-reported name, read for
                                        // whole USB devices (not their
                                        // interfaces), the first 60 only.
                                        string busReported = "";
                                        // &MI_ in the path marks one interface of a composite
                                        // device. Only whole devices spend the 60-lookup budget,
                                        // and every other row keeps an empty bus name.
                                        if (hasVendorId && busName == "USB"
                                            && path.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase) < 0
                                            && busNamesRead < 60)
                                        {
                                            busNamesRead++;
                                            busReported = BusReportedName(k);
                                        }
                                        string dVer, dDate, dProv;
                                        DriverInfo(k, out dVer, out dDate, out dProv);
                                        // A generic in-box driver keeps its provider but loses
                                        // version and date, so the entry shows no driver details.
                                        if (IsGenericInboxDriver(dProv, dDate)) { dVer = ""; dDate = ""; }
                                        else if (dProv.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0)
                                            dVer = TranslateNvidiaVersion(dVer, dProv);
                                        f.Devices.Add(new PnpRow(path, cls, fName, busReported, dVer, dDate, dProv));
                                    }
                                    catch { continue; }
                                }
                        }
                }
            }
        }

        // Monitors: each DISPLAY instance's Device Parameters\EDID block,
        // manufacturer + product-name descriptor.
        private static void CollectMonitors(HardwareFacts f)
        {
            // Walks DISPLAY\model\instance the same way CollectDevices walks its buses.
            using (RegistryKey disp = Open(@"SYSTEM\CurrentControlSet\Enum\DISPLAY"))
            {
                if (disp == null) return;
                foreach (string monitor in SubKeyNames(disp))
                    using (RegistryKey monKey = OpenSub(disp, monitor))
                    {
                        if (monKey == null) continue;
                        foreach (string inst in SubKeyNames(monKey))
                            using (RegistryKey k = OpenSub(monKey, inst))
                            {
                                if (k == null) continue;
                                try
                                {
                                    // Only monitors with an active driver service are read. An
                                    // EDID value that is missing or not a byte array gives null
                                    // and adds nothing.
                                    if (!IsPresentDevice(k)) continue;
                                    using (RegistryKey pk = OpenSub(k, "Device Parameters"))
                                    {
                                        string entry = ParseEdid(pk == null ? null : pk.GetValue("EDID") as byte[]);
                                        if (entry != null) f.Monitors.Add(entry);
                                    }
                                }
                                catch { continue; }
                            }
                    }
            }
        }

        // EDID vendor code (three letters packed into bytes 8 and 9) + the
        // text of the first monitor-name (0xFC) descriptor; null when the
        // block is too short to read.
        public static string ParseEdid(byte[] edid)
        {
            // With at least 128 bytes every index below is in range, the furthest being byte 125
            // at the end of the last name read.
            if (edid == null || edid.Length < 128) return null;
            // Bytes 8 and 9 form a big-endian word holding three 5-bit letters counted from '@',
            // so 1 is A. Example: A, B, C pack as 1<<10 | 2<<5 | 3 = 0x0443, stored as bytes 0x04
            // and 0x43.
            int packed = (edid[8] << 8) | edid[9];
            string vendor = new string(new char[] {
                (char)('@' + ((packed >> 10) & 31)),
                (char)('@' + ((packed >> 5) & 31)),
                (char)('@' + (packed & 31)) });
            string name = "";
            // The four 18-byte descriptors start at 54, 72, 90 and 108. One with zero first two
            // bytes and tag 0xFC at offset 3 holds up to 13 ASCII name bytes from offset 5, cut at
            // the first newline.
            for (int d = 54; d <= 108; d += 18)
            {
                if (edid[d] == 0 && edid[d + 1] == 0 && edid[d + 3] == 0xFC)
                {
                    name = System.Text.Encoding.ASCII.GetString(edid, d + 5, 13).Split('\n')[0].Trim();
                    break;
                }
            }
            // Without a name descriptor the result is still the vendor code and '|' with an empty
            // name, never null.
            return vendor + "|" + name;
        }

        // The device entries the panel should show: the last scan's, or the
        // saved ones from the app's config, or empty.
        public static List<HardwareDevice> GetLastDevices()
        {
            // A non-empty cached list wins and is returned as the same instance, so changes a
            // caller makes to it change the cache.
            if (LastDevices != null && LastDevices.Count > 0)
                return LastDevices;

            var app = App.Instance;
            var cfg = app != null && app.Config != null ? app.Config.Current : null;
            // Saved strings are decoded one by one, and entries Decode rejects are skipped. The
            // decoded list becomes the cache even when empty, and an empty cache sends the next
            // call back here.
            if (cfg != null && cfg.HardwareDevices != null && cfg.HardwareDevices.Count > 0)
            {
                var list = new List<HardwareDevice>();
                foreach (string encoded in cfg.HardwareDevices)
                {
                    HardwareDevice dev = HardwareDevice.Decode(encoded);
                    if (dev != null) list.Add(dev);
                }
                LastDevices = list;
                return list;
            }

            // With no scan and no saved entries a new empty list is returned and nothing is
            // cached.
            return new List<HardwareDevice>();
        }

        public static List<HardwareDevice> Scan()
        {
            // LastFacts and LastDevices are both replaced on every call, for every caller of this
            // static class.
            LastFacts = Collect();
            var devices = MapToDevices(LastFacts);
            LastDevices = devices;

            var parts = new List<string>();
            // Each entry is logged as kind=name, e.g. gpu=NVIDIA GeForce RTX 4070.
            foreach (var d in devices) parts.Add(d.Kind + "=" + d.Name);
            Logger.Info("Hardware scan found " + devices.Count + " device(s): " + string.Join(", ", parts.ToArray()));

            return devices;
        }

        // The distinct brand ids across a set of scanned devices, in the
        // shared id table's order.
        public static List<string> BrandsOf(List<HardwareDevice> devices)
        {
            var brands = new HashSet<string>();
            if (devices != null)
                foreach (var d in devices)
                    if (d != null && d.Brand != "") brands.Add(d.Brand);
            var ordered = new List<string>();
            foreach (string id in BrandIds)
                if (brands.Contains(id)) ordered.Add(id);
            return ordered;
        }

        public static string KindLabel(string kind)
        {
            int i = Array.IndexOf(Kinds, kind);
            // Kinds and KindLabels are parallel arrays indexed together, and an unknown kind is
            // returned as given.
            return i < 0 ? kind : KindLabels[i];
        }

        // True when a device name carries nothing model-specific: every word
        // in it is filler (interface noise, generic class words, maker
        // names). Matching keys on the model, so generic names never become
        // search terms.
        public static bool IsGenericName(string name)
        {
            string n = Clean(name);
            if (n == "") return true;
            // Example: USB Receiver splits into two filler words and is generic. G502 HERO is not,
            // since neither word is in Filler even though g alone is.
            foreach (string word in Regex.Split(n, @"[^A-Za-z0-9]+"))
                if (word != "" && !Filler.Contains(word)) return false;
            return true;
        }

        // Trademark marks and control characters out, whitespace collapsed,
        // at most 60 characters.
        public static string Clean(string name)
        {
            // Trace: Intel(R) Core(TM) i7 loses (R) and (TM) and becomes Intel Core i7. Control
            // characters become spaces before whitespace collapses, and the 60-character cut is
            // trimmed again so no trailing space remains.
            string n = Regex.Replace(name ?? "", @"\((R|TM|C)\)|[®™©]", "", RegexOptions.IgnoreCase);
            n = Regex.Replace(n, @"[\x00-\x1F]", " ");
            n = Regex.Replace(n, @"\s+", " ").Trim();
            return n.Length > 60 ? n.Substring(0, 60).Trim() : n;
        }

        // The brand a USB VID implies. Kind gates the Sony and Microsoft
        // vendor ids (gamepads only), and the HyperX ids need a HyperX name
        // or a headset.
        private static string UsbBrand(string vid, string kind, string name)
        {
            string up = (name ?? "").ToUpperInvariant();
            // Here 0B05 maps to asus with no name test, unlike MapToBrands. 054C and 045E give a
            // brand only for kind gamepad, and 0951 or 03F0 need HYPERX in the name or kind
            // headset. An unlisted id, including a BT-prefixed one from VidPid, gives no brand.
            switch (vid)
            {
                case "046D": return "logitech";
                case "1532": return "razer";
                case "1B1C": return "corsair";
                case "1038": return "steelseries";
                case "2DC8": return "8bitdo";
                case "054C": return kind == "gamepad" ? "dualsense" : "";
                case "045E": return kind == "gamepad" ? "xbox-controller" : "";
                case "10F5":
                case "1E7D": return "turtle-beach";
                case "2516": return "cooler-master";
                case "044F": return "thrustmaster";
                case "0EB7": return "fanatec";
                case "346E": return "moza";
                case "0FD9": return "elgato";
                case "31E3": return "wooting";
                case "3434": return "keychron";
                case "3367": return "endgame-gear";
                case "0B05": return "asus";
                case "0951":
                case "03F0": return (up.Contains("HYPERX") || kind == "headset") ? "hyperx" : "";
                default: return "";
            }
        }

        // "VID:PID" parsed out of a PnP instance string, including Bluetooth's
        // form (VID&0002046d_PID&0001 gives 046D:0001; a 0001/01 source
        // prefixes "BT"). Empty when nothing matches.
        public static string VidPid(string id)
        {
            string s = (id ?? "").ToUpperInvariant();
            // A plain USB VID_xxxx&PID_yyyy pair is tried first, e.g. VID_046D&PID_0A37 gives
            // 046D:0A37.
            Match m = Regex.Match(s, @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})");
            if (m.Success) return m.Groups[1].Value + ":" + m.Groups[2].Value;
            // In the Bluetooth form a source prefix of 0001 or 01 puts BT in front, so
            // VID&0001ABCD_PID&0001 gives BTABCD:0001, which MapToDevices groups apart from
            // ABCD:0001.
            m = Regex.Match(s, @"VID&(0001|0002|01|02)([0-9A-F]{4})_PID&([0-9A-F]{4})");
            if (m.Success)
                return (m.Groups[1].Value.EndsWith("1") ? "BT" : "") + m.Groups[2].Value + ":" + m.Groups[3].Value;
            return "";
        }

        private static bool Has(string s, string pattern)
        {
            // Patterns are regular expressions matched case-insensitively, and null input is
            // tested as an empty string.
            return Regex.IsMatch(s ?? "", pattern, RegexOptions.IgnoreCase);
        }

        // Turn the raw findings into HardwareDevice entries (brand + kind),
        // dropping virtual devices, duplicates, and generic junk, capped at
        // 40 entries. null-safe.
        public static List<HardwareDevice> MapToDevices(HardwareFacts f)
        {
            var list = new List<HardwareDevice>();
            // Families are added in a fixed order, and Add caps the whole list at 40. With many
            // devices, the later families, down to Windows, are the ones that lose entries.
            if (f == null) return list;

            // Display adapters.
            foreach (string raw in f.Gpus)
            {
                string body = raw ?? "";
                string name = body;
                string ver = "", date = "";
                // Four or more fields give provider plus description as the name, three fields are
                // read as name|version|date, and any other shape keeps the first field.
                if (body.Contains("|"))
                {
                    string[] parts = body.Split('|');
                    if (parts.Length >= 4) { name = parts[0] + " " + parts[1]; ver = parts[2]; date = parts[3]; }
                    else if (parts.Length == 3) { name = parts[0]; ver = parts[1]; date = parts[2]; }
                    else name = parts[0];
                }
                string clean = Clean(name);
                // Trace NVIDIA|NVIDIA GeForce RTX 4070|576.84|2025-02-11: the name NVIDIA NVIDIA
                // GeForce RTX 4070 passes this filter and is branded nvidia. One leading NVIDIA is
                // stripped below, so exactly one remains.
                if (clean == "" || Has(clean, "basic display|basic render|remote|virtual|parsec|citrix|displaylink|meta |spacedesk|idd")) continue;
                // Any name containing intel is branded intel-arc here, while MapToBrands also
                // requires the word arc.
                string brand = Has(clean, "nvidia|geforce") ? "nvidia"
                             : (Has(clean, "radeon|\\bamd\\b|advanced micro") ? "amd-radeon"
                             : (Has(clean, "intel") ? "intel-arc" : ""));
                clean = Regex.Replace(clean, @"^(NVIDIA|Intel Corporation|Advanced Micro Devices, Inc\.)\s+", "", RegexOptions.IgnoreCase);
                if (brand == "intel-arc" && !Has(clean, "^intel")) clean = "Intel " + clean;
                if (brand == "nvidia" && !Has(clean, "^nvidia")) clean = "NVIDIA " + clean;
                if (brand == "amd-radeon" && !Has(clean, "^amd")) clean = "AMD " + clean;
                Add(list, "gpu", brand, clean, ver, date);
            }

            // Processors (an AMD processor adds an AMD chipset entry).
            bool amdCpu = false;
            foreach (string raw in f.Cpus)
            {
                string name = Clean(raw);
                if (name == "") continue;
                // Intel is tested first, so a label naming both makers takes intel-cpu.
                string brand = Has(name, "intel") ? "intel-cpu" : (Has(name, "authenticamd|ryzen|\\bamd\\b") ? "amd-ryzen" : "");
                if (brand == "amd-ryzen") amdCpu = true;
                name = Regex.Replace(name, @"^(GenuineIntel|AuthenticAMD)\s+", "", RegexOptions.IgnoreCase);
                // Trace GenuineIntel Intel Core i7-9700K CPU @ 3.60GHz: the vendor prefix goes,
                // then the CPU @ suffix, leaving Intel Core i7-9700K. AuthenticAMD AMD Ryzen 7
                // 5800X 8-Core Processor becomes AMD Ryzen 7 5800X.
                name = Regex.Replace(name, @"\s*(\d+-Core Processor|Processor|CPU @ .*|w/ Radeon.*|with Radeon.*)$", "", RegexOptions.IgnoreCase).Trim();
                Add(list, "cpu", brand, name);
            }
            // One chipset entry is added after the loop when any processor was AMD.
            if (amdCpu) Add(list, "chipset", "amd-chipset", "AMD chipset");

            // Motherboard + BIOS.
            foreach (string raw in f.Boards)
            {
                string entry = raw ?? "";
                string[] parts = entry.Split('|');
                string mfr = parts[0];
                string prod = parts.Length > 1 ? Clean(parts[1]) : "";
                // CollectBoard writes only maker|product, so version and date come from the BIOS
                // fields on the facts.
                string bios = parts.Length > 2 ? parts[2] : (f.BiosVersion ?? "");
                string date = parts.Length > 3 ? parts[3] : (f.BiosDate ?? "");
                string m = mfr.ToLowerInvariant(), brand = "", dispMan = "";
                if (m.Contains("asus")) { brand = "asus"; dispMan = "ASUS"; }
                else if (m.Contains("micro-star") || Regex.IsMatch(m, @"\bmsi\b")) { brand = "msi"; dispMan = "MSI"; }
                else if (m.Contains("gigabyte")) { brand = "gigabyte"; dispMan = "Gigabyte"; }
                else if (m.Contains("asrock")) { brand = "asrock"; dispMan = "ASRock"; }
                // A board from an unrecognised maker is skipped entirely. A known maker with a
                // missing or placeholder product becomes a generic entry such as ASUS motherboard.
                if (brand == "" || prod == "" || Has(prod, "^(default string|to be filled|not applicable|none|base board)"))
                {
                    if (brand != "") Add(list, "board", brand, dispMan + " motherboard", bios, date);
                    continue;
                }
                // Example: ASUSTeK COMPUTER INC.|ROG STRIX B550-F GAMING becomes ASUS ROG STRIX
                // B550-F GAMING, while a product already starting with the maker word is kept as
                // is.
                Add(list, "board", brand, prod.StartsWith(dispMan, StringComparison.OrdinalIgnoreCase) ? prod : dispMan + " " + prod, bios, date);
            }

            // Storage: SSD/HDD models, Corsair drives branded (USB drives
            // and virtual disks are dropped first).
            if (f.Disks != null)
                foreach (DiskRow dsk in f.Disks)
                {
                    if (dsk == null) continue;
                    string name = Clean(dsk.Model);
                    if (name == "") continue;
                    string iface = (dsk.Interface ?? "").ToUpperInvariant();
                    string pnp = (dsk.PnpId ?? "").ToUpperInvariant();
                    string mtype = (dsk.MediaType ?? "").ToLowerInvariant();
                    // A drive is dropped when its interface or pnp id says USB, its media type
                    // says removable, or its name or id carries a virtual-disk marker.
                    if (iface == "USB" || pnp.StartsWith("USB") || mtype.Contains("removable")
                        || Has(name, "virtual|vhd|ramdisk|vmware|vbox|qemu")
                        || Has(pnp, "virtual|vhd|ramdisk|vmware|vbox|qemu")) continue;
                    string brand = Has(name, "corsair") ? "corsair" : "";
                    // The Firmware field, which CollectDisks fills from the HardwareID tail, is
                    // shown as the version, and disks carry no date.
                    string ver = Clean(dsk.Firmware);
                    Add(list, "storage", brand, name, ver, "");
                }

            // Monitors, brand from EDID.
            foreach (string raw in f.Monitors)
            {
                string entry = raw ?? "";
                string code = (entry.Contains("|") ? entry.Substring(0, entry.IndexOf('|')) : entry).Trim().ToUpperInvariant();
                string name = entry.Contains("|") ? Clean(entry.Substring(entry.IndexOf('|') + 1)) : "";
                // Only the EDID code picks the brand. Each brand picked has a MakerShort key, and
                // the lookups below rely on that.
                string brand = code == "GSM" ? "lg-monitor" : (code == "SAM" ? "samsung-monitor"
                             : (code == "DEL" || code == "AWD" ? "dell-monitor" : ""));
                // A missing or all-filler name becomes e.g. LG monitor for a known maker, and the
                // monitor is dropped otherwise. Dell names starting with AW and a digit get
                // Alienware in front. Other known names get the maker word unless they already
                // start with it, so SAM|C27 becomes Samsung C27.
                if (name == "" || IsGenericName(name))
                {
                    if (brand == "") continue;
                    name = MakerShort[brand] + " monitor";
                }
                else if (brand == "dell-monitor" && Has(name, "^AW\\d")) name = "Alienware " + name;
                else if (brand != "" && !name.StartsWith(MakerShort[brand], StringComparison.OrdinalIgnoreCase)
                      && !(brand == "dell-monitor" && Has(name, "^alienware"))) name = MakerShort[brand] + " " + name;
                Add(list, "monitor", brand, name);
            }

            // Network adapters, vendor prefix dropped.
            foreach (string raw in f.Network)
            {
                string n = Clean(raw);
                // Software and virtual adapters are filtered out by name; \btap\b and \bwan\b need
                // those as whole words.
                if (n == "" || Has(n, "virtual|vpn|\\btap\\b|tunnel|miniport|bluetooth|hyper-v|vmware|virtualbox|loopback|wintun|wireguard|npcap|debug|zerotier|tailscale|\\bwan\\b|wi-fi direct|teredo|isatap|ras async")) continue;
                string brand = Has(n, "realtek") ? "realtek" : (Has(n, "killer|intel") ? "intel-network" : "");
                // One leading vendor word is removed, and only when text follows it, so Realtek
                // Realtek Gaming 2.5GbE Family Controller becomes Realtek Gaming 2.5GbE Family
                // Controller. Intel Corporation is listed before Intel so that the longer form is
                // removed whole.
                n = Regex.Replace(n, @"^(Realtek|Intel Corporation|Intel|Rivet Networks|MediaTek, Inc\.|MediaTek|Qualcomm|Microsoft)\s+(?=\S)", "", RegexOptions.IgnoreCase);
                Add(list, "network", brand, n);
            }

            // Devices: group instances by VID:PID, one entry per product.
            // Media-class devices without a vendor id become audio entries.
            var byProduct = new Dictionary<string, List<PnpRow>>();
            // productOrder keeps each VID:PID in the order it was first seen, so output follows
            // the registry walk rather than dictionary order.
            var productOrder = new List<string>();
            foreach (PnpRow r in f.Devices)
            {
                if (r == null) continue;
                string vp = VidPid(r.Id);
                if (vp == "")
                {
                    // Rows without a parsable VID:PID count only when their class is MEDIA.
                    // Graphics-card, virtual and software audio are filtered out by name, and
                    // names containing realtek get the realtek brand.
                    if (Is(r.Class, "MEDIA"))
                    {
                        string mediaName = Clean(r.Name);
                        if (mediaName != "" && !Has(mediaName, "nvidia|amd high definition|display audio|intel.*(smart sound|display)|virtual|steam streaming|nahimic|sonic studio|voicemeeter|vb-audio|oculus|ndi"))
                            Add(list, "audio", Has(mediaName, "realtek") ? "realtek" : "", mediaName);
                    }
                    continue;
                }
                List<PnpRow> rows;
                if (!byProduct.TryGetValue(vp, out rows))
                {
                    rows = new List<PnpRow>();
                    byProduct[vp] = rows;
                    productOrder.Add(vp);
                }
                rows.Add(r);
            }
            foreach (string vp in productOrder)
            {
                List<PnpRow> rows = byProduct[vp];
                string vid = vp.Substring(0, vp.IndexOf(':'));
                bool mouse = false, keys = false, audio = false, gamepad = false, imaging = false, storage = false;
                string name = "", ver = "", date = "";
                foreach (PnpRow r in rows)
                {
                    string c = r.Class ?? "";
                    // The class tests form an else-if chain, so a row sets at most one flag. Only
                    // a row not already taken as mouse, keyboard or audio can set gamepad by its
                    // name.
                    if (Is(c, "Mouse")) mouse = true;
                    else if (Is(c, "Keyboard")) keys = true;
                    else if (Is(c, "MEDIA") || Is(c, "AudioEndpoint")) audio = true;
                    else if (Is(c, "XnaComposite") || Is(c, "XboxComposite") || Has(r.Name, "game controller|gamepad|joystick")) gamepad = true;
                    else if (Is(c, "Camera") || Is(c, "Image")) imaging = true;
                    else if (Is(c, "DiskDrive") || Is(c, "WPD") || Is(c, "Printer") || Is(c, "SmartCardReader") || Is(c, "Biometric")) storage = true;
                    // Across all rows the longest cleaned non-generic name wins. On equal length
                    // the earlier candidate stays, which favours the bus-reported name and earlier
                    // rows.
                    foreach (string cand in new string[] { r.BusReportedName, r.Name }) // the bus-reported name before the PnP name
                        if (!IsGenericName(cand) && Clean(cand).Length > name.Length)
                            name = Clean(cand);
                    // Version and date each come from the first row that has one, so the two may
                    // come from different rows.
                    if (ver == "" && !string.IsNullOrEmpty(r.DriverVersion)) ver = r.DriverVersion;
                    if (date == "" && !string.IsNullOrEmpty(r.DriverDate)) date = r.DriverDate;
                }
                // A product with any camera, image, drive, portable, printer, smart-card or
                // biometric row is skipped entirely, whatever else it has.
                if (imaging || storage) continue;
                // Every name of the product, for the kind checks; lighting,
                // fan and hub gear is not taken for a gamepad.
                string allNames = name + " " + string.Join(" ", rows.ConvertAll(delegate(PnpRow r) { return r.Name + " " + r.BusReportedName; }).ToArray());
                // lit blocks only the keyword test for gamepads; a row that set the gamepad flag
                // still wins.
                bool lit = Has(allNames, @"\bled\b|\brgb\b|argb|aura|lighting|\bfans?\b|cooler|\bpump\b|\baio\b|commander|\bhub\b|bridge|polychrome|mystic light|power supply|\bpsu\b|\bups\b|charging|charger");
                string kind, brand;
                // Tests run in a fixed order: wheel words over all names, then gamepad, then
                // headset, keyboard or mouse words in the chosen name, then the class flags. Audio
                // alone becomes headset unless a microphone word appears. Both mouse and keyboard
                // drivers fall back to product-line names and then peripheral, and a product with
                // no flag is skipped.
                if (Has(allNames, @"\bwheel\b|racing|\bG(29|92[03])\b|fanatec|thrustmaster|moza"))
                    kind = "wheel";
                else if (gamepad || (!lit && Has(allNames, "controller|gamepad|dualsense|dualshock|xbox|joy-?con")))
                    kind = "gamepad";
                else if (Has(name, "headset|headphone|earbuds"))
                    kind = "headset";
                else if (Has(name, "keyboard|\\bkbd\\b"))
                    kind = "keyboard";
                else if (Has(name, @"\bmouse\b|\bmice\b"))
                    kind = "mouse";
                else if (audio && !mouse && !keys)
                    kind = Has(allNames, @"\bmic\b|microphone|yeti|\bwave\b|quadcast|seiren") ? "audio" : "headset";
                else if (keys && !mouse)
                    kind = "keyboard";
                else if (mouse && !keys)
                    kind = "mouse";
                else if (mouse || keys)
                {
                    // Both drivers: the product's own strings decide.
                    if (Has(name, @"\bcloud\b|arctis|kraken|blackshark|barracuda|virtuoso|\bnari\b|\bhs\d{2}|astro a\d|\bG(33[25]|43[25]|53[35]|63[35]|73[35]|93[35])\b"))
                        kind = "headset";
                    else if (Has(name, @"huntsman|blackwidow|ornata|cynosa|deathstalker|\bapex\b|\bk\d{2,3}\b|alloy|\bG(213|413|51[0-3]|61\d|71\d|81\d|91\d)\b"))
                        kind = "keyboard";
                    else if (Has(name, @"deathadder|viper|basilisk|naga|orochi|cobra|superlight|\bG\d{3}\b|aerox|rival|pulsefire|dark core|harpoon|sabre|ironclaw|nightsword|scimitar|katar|mx master|mx anywhere"))
                        kind = "mouse";
                    else
                        kind = "peripheral";
                }
                else
                    continue; // no peripheral class
                // UsbBrand sees the chosen name plus every row's names, so HYPERX in any of them
                // counts.
                brand = UsbBrand(vid, kind, name + " " + allNames);
                if (kind == "audio" && brand == "realtek") brand = "";
                // An unnamed product is kept only with a brand and is named from maker and kind
                // label, e.g. Razer mouse. Otherwise a known maker is prefixed unless its first
                // word, e.g. Turtle from Turtle Beach, already appears; Xbox and DualSense names
                // are exempt. razer with DeathAdder V2 gives Razer DeathAdder V2.
                if (name == "")
                {
                    if (brand == "") continue;
                    name = MakerShort[brand] + " " + KindLabel(kind);
                }
                else if (brand != "" && MakerShort.ContainsKey(brand) && name.IndexOf(MakerShort[brand].Split(' ')[0], StringComparison.OrdinalIgnoreCase) < 0
                      && !(brand == "xbox-controller" && Has(name, "xbox")) && !(brand == "dualsense" && Has(name, "dualsense|dualshock")))
                    name = MakerShort[brand] + " " + name;
                Add(list, kind, brand, name, ver, date);
            }

            // Windows last.
            string winName = Clean(Regex.Replace(f.Windows ?? "", @"^Microsoft\s+", "", RegexOptions.IgnoreCase));
            // The os entry is always attempted, named Windows when nothing was read, but like any
            // other entry it is lost if the 40-entry cap is already reached.
            Add(list, "os", "windows", winName != "" ? winName : "Windows");

            // Group by kind, in the Kinds table's order.
            var ordered = new List<HardwareDevice>();
            // A stable regroup: entries keep their insertion order within each kind, and the kinds
            // follow the Kinds table.
            foreach (string kind in Kinds)
                foreach (var d in list)
                    if (d.Kind == kind) ordered.Add(d);
            return ordered;
        }

        // Append a family entry: non-empty name, case-insensitive dedupe
        // within the same kind, 40-entry cap, a version of at most 40
        // characters, and a date only in yyyy-MM-dd shape.
        private static void Add(List<HardwareDevice> list, string kind, string brand, string name)
        {
            Add(list, kind, brand, name, "", "");
        }

        private static void Add(List<HardwareDevice> list, string kind, string brand, string name, string version, string date)
        {
            // The name is cleaned before the duplicate test, so Intel(R) X and Intel X count as
            // one entry within a kind; the same name under another kind is kept.
            name = Clean(name);
            if (name == "") return;
            foreach (var d in list)
                if (d.Kind == kind && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
                    return;
            // The cap is checked after the duplicate test, and entries past 40 are dropped without
            // notice.
            if (list.Count >= 40) return;
            version = Clean(version);
            if (version.Length > 40) version = version.Substring(0, 40).Trim();
            // Example: 2025-02-11 is kept, while a raw 20250211000000.000000-000 is blanked by the
            // test below.
            date = (date ?? "").Trim();
            if (!Regex.IsMatch(date, @"^\d{4}-\d{2}-\d{2}$")) date = ""; // the catalog's yyyy-MM-dd only
            list.Add(new HardwareDevice(kind, brand, name, version, date));
        }

        /// <summary>
        /// Sets the output order of MapToBrands and BrandsOf and is the list Decode checks saved
        /// brands against; an id used elsewhere but missing here is dropped.
        /// </summary>
        public static readonly string[] BrandIds = {
            "nvidia", "amd-radeon", "intel-arc", "intel-cpu", "amd-ryzen", "amd-chipset",
            "asus", "msi", "gigabyte", "asrock", "realtek", "intel-network",
            "logitech", "razer", "corsair", "steelseries", "hyperx", "xbox-controller", "dualsense", "8bitdo",
            "turtle-beach", "cooler-master", "thrustmaster", "fanatec", "moza", "elgato", "wooting", "keychron", "endgame-gear",
            "lg-monitor", "samsung-monitor", "dell-monitor", "windows"
        };

        /// <summary>
        /// Sets the group order of MapToDevices' output and is the list Decode checks kinds
        /// against; KindLabels must keep the same length and order.
        /// </summary>
        public static readonly string[] Kinds = { "gpu", "cpu", "chipset", "board", "storage", "monitor", "mouse", "keyboard",
            "headset", "peripheral", "gamepad", "wheel", "network", "audio", "os" };

        /// <summary>
        /// DisplayName's lookup from brand id to the label a chip shows.
        /// </summary>
        private static readonly Dictionary<string, string> BrandNames =
            new Dictionary<string, string>
            {
                { "nvidia", "NVIDIA graphics" }, { "amd-radeon", "AMD Radeon graphics" }, { "intel-arc", "Intel Arc graphics" },
                { "intel-cpu", "Intel processor" }, { "amd-ryzen", "AMD Ryzen processor" }, { "amd-chipset", "AMD chipset" },
                { "asus", "ASUS / ROG" }, { "msi", "MSI" }, { "gigabyte", "Gigabyte / AORUS" }, { "asrock", "ASRock" },
                { "realtek", "Realtek network" }, { "intel-network", "Intel / Killer network" },
                { "logitech", "Logitech G" }, { "razer", "Razer" }, { "corsair", "Corsair" }, { "steelseries", "SteelSeries" }, { "hyperx", "HyperX" },
                { "xbox-controller", "Xbox controller" }, { "dualsense", "DualSense controller" },
                { "8bitdo", "8BitDo controller" },
                { "turtle-beach", "Turtle Beach / ROCCAT" }, { "cooler-master", "Cooler Master" }, { "thrustmaster", "Thrustmaster" },
                { "fanatec", "Fanatec" }, { "moza", "MOZA Racing" }, { "elgato", "Elgato" }, { "wooting", "Wooting" }, { "keychron", "Keychron" }, { "endgame-gear", "Endgame Gear" },
                { "lg-monitor", "LG monitor" }, { "samsung-monitor", "Samsung monitor" }, { "dell-monitor", "Dell / Alienware monitor" },
                { "windows", "Windows updates" },
            };

        // Virtual or loopback display adapters and network tunnels, checked
        // against the whole adapter label.
        private static readonly Regex VirtualAdapter =
            new Regex("remote display|basic display|basic render|miniport|hyper-v|vmware|virtualbox" +
                      "|virtual|loopback|vpn|tap-windows|tunnel|pseudo", RegexOptions.IgnoreCase);

        /// <summary>
        /// Index i labels Kinds[i], so peripheral shows as mouse / keyboard and gamepad as
        /// controller.
        /// </summary>
        private static readonly string[] KindLabels = { "graphics card", "processor", "chipset", "motherboard", "storage", "monitor",
            "mouse", "keyboard", "headset", "mouse / keyboard", "controller", "racing wheel", "network adapter", "sound", "Windows" };

        // Short maker words for rebuilt entry names.
        private static readonly Dictionary<string, string> MakerShort = new Dictionary<string, string>
        {
            { "logitech", "Logitech" }, { "razer", "Razer" }, { "corsair", "Corsair" }, { "steelseries", "SteelSeries" }, { "hyperx", "HyperX" },
            { "asus", "ASUS ROG" }, { "xbox-controller", "Xbox" }, { "dualsense", "PlayStation" }, { "8bitdo", "8BitDo" },
            { "turtle-beach", "Turtle Beach" }, { "cooler-master", "Cooler Master" }, { "thrustmaster", "Thrustmaster" }, { "fanatec", "Fanatec" },
            { "moza", "MOZA" }, { "elgato", "Elgato" }, { "wooting", "Wooting" }, { "keychron", "Keychron" }, { "endgame-gear", "Endgame Gear" },
            { "lg-monitor", "LG" }, { "samsung-monitor", "Samsung" }, { "dell-monitor", "Dell" },
            { "realtek", "Realtek" }, { "intel-network", "Intel" }
        };

        // Words that carry nothing model-specific: device interface noise,
        // class and audio words, maker names, Bluetooth service terms.
        private static readonly HashSet<string> Filler = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "usb", "hid", "compliant", "input", "device", "devices", "composite", "receiver", "wireless", "wired", "controller", "game",
            "gaming", "keyboard", "mouse", "audio", "pnp", "sound", "standard", "generic", "consumer", "control", "system", "vendor", "defined", "virtual", "headset",
            "headphones", "hands", "free", "hands-free", "stereo", "the", "and", "for", "of", "with", "windows", "interface", "dongle", "adapter",
            "bluetooth", "le", "high", "definition", "monitor", "pnp", "unknown", "microsoft",
            "sony", "logitech", "razer", "corsair", "steelseries", "hyperx", "kingston", "hp", "asus", "rog", "8bitdo", "g", "inc", "corp", "corporation", "co", "ltd",
            "speakers", "microphone", "information", "service", "attribute", "profile", "access", "battery", "gatt", "scan", "parameters", "over",
            "notification", "enumerator", "protocol", "transport", "firmware", "update", "dfu", "bootloader", "ag",
            "avrcp", "a2dp", "remote", "media", "port", "serial", "class"
        };
    }
}
