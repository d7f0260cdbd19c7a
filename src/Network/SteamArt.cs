using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ElneTo.Common;

namespace ElneTo.Network
{
    /// <summary>
    /// Steam header art for pop-ups. Each app's art is checked once (HEAD request); the answer is
    /// kept in steam-art.json in the data folder so later pop-ups never wait for the network.
    /// </summary>
    public static class SteamArt
    {
        private const string HeaderUrl = "https://cdn.akamai.steamstatic.com/steam/apps/{0}/header.jpg";

        private static readonly object Lock = new object();
        private static readonly Dictionary<string, bool> Known = new Dictionary<string, bool>();
        private static readonly HashSet<string> Tried = new HashSet<string>();
        private static string _file;

        public static void Init(string dataFolder)
        {
            lock (Lock)
            {
                _file = Path.Combine(dataFolder, "steam-art.json");
                try
                {
                    if (File.Exists(_file))
                    {
                        foreach (var kv in JsonHelper.DeserializeObject(File.ReadAllText(_file)))
                        {
                            Known[kv.Key] = (bool)kv.Value;
                        }
                    }
                }
                catch (Exception ex) { Logger.Warn("Steam art list unreadable: " + ex.Message); }
            }
        }

        /// <summary>
        /// The header-art address of a Steam app when that art exists, else null. An app not checked
        /// yet is checked now; on the UI thread the check runs in the background and this call
        /// answers null, the remembered answer serves the next time.
        /// </summary>
        public static string Resolve(string launcher, string appId)
        {
            if (!string.Equals(launcher, "steam", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrEmpty(appId) || !Regex.IsMatch(appId, @"^\d{1,10}$"))
                return null;
            lock (Lock)
            {
                bool exists;
                if (Known.TryGetValue(appId, out exists)) return exists ? string.Format(HeaderUrl, appId) : null;
                if (!Tried.Add(appId)) return null;
            }
            if (Application.MessageLoop)
            {
                ThreadPool.QueueUserWorkItem(_ => Check(appId));
                return null;
            }
            return Check(appId) ? string.Format(HeaderUrl, appId) : null;
        }

        private static bool Check(string appId)
        {
            string url = string.Format(HeaderUrl, appId);
            int status = 0;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "HEAD";
                req.Timeout = 5000;
                req.UserAgent = SiteApiClient.UserAgent;
                using (var resp = (HttpWebResponse)req.GetResponse()) status = (int)resp.StatusCode;
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                if (resp != null) { status = (int)resp.StatusCode; resp.Close(); }
            }
            catch (Exception ex) { Logger.Warn("Steam art check failed: " + ex.Message); }

            // Only a plain yes or no from the CDN is remembered; an unreachable or busy CDN is asked again next run.
            if (status != 200 && status != 403 && status != 404 && status != 410) return false;
            bool exists = status == 200;
            lock (Lock)
            {
                Known[appId] = exists;
                try
                {
                    File.WriteAllText(_file, JsonHelper.Serialize(Known));
                }
                catch (Exception ex) { Logger.Warn("Steam art list not saved: " + ex.Message); }
            }
            return exists;
        }
    }
}
