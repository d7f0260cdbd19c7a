/*
 * Saves the detected game list to library.json in a given folder and reads it back. Both
 * directions swallow errors into a warning, so callers always get a list and never an exception.
 */
using System;
using System.Collections.Generic;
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
                // No file yet gives an empty list.
                return games;
            }
            try
            {
                // A missing "games" key or an entry of the wrong type throws here; games read
                // before the failure stay in the returned list.
                foreach (object o in (List<object>)JsonHelper.DeserializeObject(File.ReadAllText(path))["games"])
                {
                    var g = new DetectedGame();
                    JsonHelper.Fill(g, (Dictionary<string, object>)o);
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
                // Creates the folder on first save.
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, FileName),
                                  JsonHelper.Serialize(new Dictionary<string, object> { { "games", games } }));
            }
            catch (Exception ex)
            {
                // A failed write only logs, so the previous file, if any, is left as it was.
                Logger.Warn("Could not store the library: " + ex.Message);
            }
        }
    }
}
