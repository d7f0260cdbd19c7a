using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ElneTo.Common;

namespace ElneTo.Scanner
{
    /// <summary>Keeps the last detected library in library.json so it is there before the next scan.</summary>
    public static class LibraryStore
    {
        private const string FileName = "library.json";

        public static List<DetectedGame> Load(string folder)
        {
            var games = new List<DetectedGame>();
            string path = Path.Combine(folder, FileName);
            if (!File.Exists(path))
            {
                return games;
            }
            try
            {
                Dictionary<string, object> root = JsonHelper.DeserializeObject(File.ReadAllText(path));
                object list;
                if (root == null || !root.TryGetValue("games", out list) || !(list is List<object>))
                {
                    return games;
                }
                foreach (object o in (List<object>)list)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null || Str(d, "title") == null)
                    {
                        continue;
                    }
                    var g = new DetectedGame
                    {
                        Id = Str(d, "id"),
                        Title = Str(d, "title"),
                        Launcher = Str(d, "launcher"),
                        AppId = Str(d, "appId"),
                        InstallPath = Str(d, "installPath"),
                        ExecutablePath = Str(d, "executablePath"),
                        LaunchUri = Str(d, "launchUri")
                    };
                    string lastPlayed = Str(d, "lastPlayed");
                    if (lastPlayed != null)
                    {
                        g.LastPlayed = DateTime.Parse(lastPlayed, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    }
                    object procs;
                    if (d.TryGetValue("processNames", out procs) && procs is List<object>)
                    {
                        foreach (object p in (List<object>)procs)
                        {
                            if (p != null)
                            {
                                g.ProcessNames.Add(p.ToString());
                            }
                        }
                    }
                    games.Add(g);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not read the stored library: " + ex.Message);
            }
            return games;
        }

        public static void Save(string folder, List<DetectedGame> games)
        {
            try
            {
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, FileName);
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonHelper.Serialize(new Dictionary<string, object> { { "games", games } }));
                File.Copy(tmp, path, true);
                File.Delete(tmp);
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not store the library: " + ex.Message);
            }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? v.ToString() : null;
        }
    }
}
