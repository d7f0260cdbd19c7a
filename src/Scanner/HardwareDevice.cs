/*
 * Holds what the hardware scanner reads and what it turns into device entries. DiskRow and PnpRow
 * each hold one drive or one PnP instance, and HardwareFacts gathers all of one scan's raw
 * readings. HardwareDevice is the cleaned entry. Encode writes it as a colon-separated,
 * percent-encoded string for settings, and Decode rebuilds it, checking kind and brand against
 * HardwareScanner's tables. The row constructors turn null arguments into empty strings.
 */
using System;
using System.Collections.Generic;
using ElneTo.Common;

namespace ElneTo.Scanner {
    /// <summary>One drive row from WMI Win32_DiskDrive.</summary>
    public class DiskRow {
        public string Model = "";
        public string Firmware = "";
        public string Interface = "";
        public string MediaType = "";
        public string PnpId = "";

        public DiskRow() {}

        /// <summary>
        /// The scanner passes the drive's friendly name as model and the HardwareID's trailing
        /// segment as firmware, and leaves media empty; MapToDevices later shows Firmware as the
        /// drive's version.
        /// </summary>
        public DiskRow(string model, string firmware, string iface, string media, string pnpId) {
            Model = model ?? "";
            Firmware = firmware ?? "";
            Interface = iface ?? "";
            MediaType = media ?? "";
            PnpId = pnpId ?? "";
        }
    }

    /// <summary>PnP device row. Driver fields are optional.</summary>
    public class PnpRow {
        public string Id = "";
        public string Class = "";
        public string Name = "";
        public string BusReportedName = "";
        public string DriverVersion = "";
        public string DriverDate = "";
        public string DriverProvider = "";

        public PnpRow() {}

        public PnpRow(string id, string cls, string name, string busReportedName) {
            Id = id ?? ""; Class = cls ?? ""; Name = name ?? ""; BusReportedName = busReportedName ?? "";
        }

        /// <summary>
        /// The scanner builds every instance row through this overload; date arrives already as
        /// yyyy-MM-dd or empty.
        /// </summary>
        public PnpRow(string id, string cls, string name, string busReportedName, string version, string date, string provider) {
            Id = id ?? ""; Class = cls ?? ""; Name = name ?? ""; BusReportedName = busReportedName ?? "";
            DriverVersion = version ?? ""; DriverDate = date ?? ""; DriverProvider = provider ?? "";
        }
    }

    /// <summary>
    /// One scan's raw readings as strings. Gpus are provider|description|version|date, Boards
    /// maker|product, Monitors EDID code|name and Usb instance path|friendly name; Cpus and Network
    /// are single joined labels. An empty list means nothing was found or that family's read
    /// failed.
    /// </summary>
    public class HardwareFacts {
        public List<string> Gpus = new List<string>();
        public List<string> Cpus = new List<string>();
        public List<string> Boards = new List<string>();
        public string BiosVersion = "";
        public string BiosDate = "";
        public List<DiskRow> Disks = new List<DiskRow>();
        public List<string> Network = new List<string>();
        public List<string> Usb = new List<string>();
        public List<string> Monitors = new List<string>();
        public List<PnpRow> Devices = new List<PnpRow>(); // all PnP devices
        public string Windows = "";
    }

    /// <summary>
    /// A specifically-identified device carrying a kind, brand, product name and driver details.
    /// </summary>
    public class HardwareDevice {
        public string Kind = "";
        public string Brand = "";
        public string Name = "";
        public string Version = ""; // driver version string, e.g. "31.0.15.6094"
        public string Date = "";    // driver date as stored, e.g. "20250211000000.000000-000"

        public HardwareDevice() {}

        public HardwareDevice(string kind, string brand, string name) {
            Kind = kind; Brand = brand ?? ""; Name = name ?? "";
        }

        public HardwareDevice(string kind, string brand, string name, string version, string date) {
            Kind = kind; Brand = brand ?? ""; Name = name ?? "";
            Version = version ?? ""; Date = date ?? "";
        }

        /// <summary>
        /// Example: gpu, nvidia, GeForce RTX with no version or date gives
        /// gpu:nvidia:GeForce%20RTX; adding version 576.84 gives gpu:nvidia:GeForce%20RTX:576.84:
        /// with an empty fifth field, so output has three or five fields.
        /// </summary>
        public string Encode() {
            string s = Enc(Kind) + ":" + Enc(Brand) + ":" + Enc(Name);
            if (!string.IsNullOrEmpty(Version) || !string.IsNullOrEmpty(Date)) s += ":" + Enc(Version) + ":" + Enc(Date);
            return s;
        }

        /// <summary>
        /// Splitting on ':' works only because Enc escapes every colon as %3A. Four fields are
        /// accepted as well, the fourth read as version, and any exception inside the try yields
        /// null.
        /// </summary>
        public static HardwareDevice Decode(string s) {
            if (string.IsNullOrEmpty(s)) return null;
            string[] p = s.Split(':');
            if (p.Length < 3 || p.Length > 5) return null;
            try {
                string kind = Uri.UnescapeDataString(p[0]);
                string brand = Uri.UnescapeDataString(p[1]);
                string name = Uri.UnescapeDataString(p[2]);
                string ver = p.Length >= 4 ? Uri.UnescapeDataString(p[3]) : "";
                string date = p.Length >= 5 ? Uri.UnescapeDataString(p[4]) : "";
                var d = new HardwareDevice(kind, brand, name, ver, date);
                // An unknown kind or an empty name rejects the whole entry, while an unknown brand
                // only blanks the brand.
                if (Array.IndexOf(HardwareScanner.Kinds, d.Kind) < 0 || d.Name == "") return null;
                if (d.Brand != "" && Array.IndexOf(HardwareScanner.BrandIds, d.Brand) < 0) d.Brand = "";
                return d;
            } catch { return null; }
        }

        // Percent-encode UTF-8 so device names survive the settings delimiters.
        public static string Enc(string s) {
            // Works on the UTF-8 bytes, so a non-ASCII character becomes several %XX groups in
            // uppercase hex; only ASCII letters, digits, '-', '_' and '.' pass through, and null
            // encodes as empty.
            var sb = new System.Text.StringBuilder();
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(s ?? "")) {
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ||
                    c == '-' || c == '_' || c == '.') sb.Append(c);
                else sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
