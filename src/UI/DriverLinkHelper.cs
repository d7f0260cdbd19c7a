using System.Collections.Generic;
using ElneTo.Scanner;

namespace ElneTo.UI
{
    /// <summary>The drivers tab: one row per scanned device, and its driver-news link on the site.</summary>
    public static class DriverLinkHelper
    {
        /// <summary>
        /// One row per device, in list order; "key" is the device's encoded form, which is what the
        /// page later sends back to OpenDriverLink.
        /// </summary>
        public static List<object> BuildDriversList(List<HardwareDevice> devices)
        {
            var rows = new List<object>();
            foreach (var d in devices)
            {
                rows.Add(new Dictionary<string, object>
                {
                    { "key", d.Encode() },
                    { "kind", HardwareScanner.KindLabel(d.Kind) },
                    { "brand", HardwareScanner.DisplayName(d.Brand) },
                    { "name", d.Name },
                    { "version", d.Version },
                    { "date", d.Date }
                });
            }
            return rows;
        }

        // Only a key that decodes to a known device becomes a link.
        public static void OpenDriverLink(string key)
        {
            if (HardwareDevice.Decode(key) == null)
            {
                return;
            }
            // The link is built from the key string exactly as the page sent it, wrapped as a
            // one-item list; the decoded device is only used as a check.
            WebWindow.OpenWebLink(App.DeviceNewsUrl(App.Instance.Config.Current.SiteUrl, new List<string> { key }));
        }
    }
}
