using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using ElneTo.Common;

namespace ElneTo.UI
{
    /// <summary>
    /// Shared WebView2 configuration for every native surface (quick panel, what-changed card, settings):
    /// one environment, and the embedded pages unpacked to a folder on disk.
    /// </summary>
    public static class WebHost
    {
        public const string HostName = "app.elneto";
        public const string Origin = "https://" + HostName + "/";

        private static readonly object Sync = new object();
        private static Task<CoreWebView2Environment> _envTask;
        private static string _uiFolder;

        /// <summary>Where to send someone who lacks the WebView2 runtime.</summary>
        public static string RuntimeDownloadUrl
        {
            get { return "https://go.microsoft.com/fwlink/p/?LinkId=2124703"; }
        }

        public static string LocalRoot
        {
            get
            {
                var overridden = Environment.GetEnvironmentVariable("WN_LOCAL_DIR");
                if (!string.IsNullOrEmpty(overridden))
                {
                    return overridden;
                }

                // Migrate the old data folder name before anything creates the new folder.
                LegacyNames.MigrateDataFolders();
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElneTo");
            }
        }

        /// <summary>
        /// Installed WebView2 runtime version, or null when the runtime is missing.
        /// </summary>
        public static string RuntimeVersion()
        {
            try
            {
                var unused = UiFolder;
                return CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            }
            catch
            {
                return null;
            }
        }

        public static string UiFolder
        {
            get
            {
                lock (Sync)
                {
                    // Re-unpack when the page has gone missing from the folder on disk.
                    if (_uiFolder == null || !File.Exists(Path.Combine(_uiFolder, "toast.html")))
                    {
                        _uiFolder = Unpack();
                    }

                    return _uiFolder;
                }
            }
        }

        // WebView2 needs real files, not an embedded stream. One folder per assembly version PLUS the file's
        // own timestamp, so a rebuild that changed the pages without bumping the version still gets a fresh
        // folder. Older ui-* folders are removed when a new one is unpacked.
        private static string Unpack()
        {
            var overridden = Environment.GetEnvironmentVariable("WN_UI_DIR");
            var assembly = Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version.ToString();
            var stamp = File.GetLastWriteTimeUtc(assembly.Location).Ticks.ToString("x");
            var root = Path.Combine(LocalRoot, "ui-" + version + "-" + stamp);
            try
            {
                if (!File.Exists(Path.Combine(root, "toast.html")))
                {
                    if (Directory.Exists(LocalRoot))
                    {
                        foreach (var old in Directory.GetDirectories(LocalRoot, "ui-*"))
                        {
                            try { Directory.Delete(old, true); } catch { }
                        }
                    }

                    var stagingPath = root + ".tmp";
                    if (Directory.Exists(stagingPath))
                    {
                        Directory.Delete(stagingPath, true);
                    }

                    Directory.CreateDirectory(stagingPath);
                    foreach (var name in assembly.GetManifestResourceNames())
                    {
                        string leaf = null;
                        if (name.StartsWith("ui/", StringComparison.Ordinal))
                        {
                            leaf = name.Substring(3);
                        }

                        if (leaf == null || leaf.Contains("..") || leaf.Contains("/") || leaf.Contains("\\"))
                        {
                            continue;
                        }

                        using (var stream = assembly.GetManifestResourceStream(name))
                        using (var file = File.Create(Path.Combine(stagingPath, leaf)))
                        {
                            stream.CopyTo(file);
                        }
                    }

                    // Write to a sibling staging folder first, then move it into place, or copy over a folder
                    // that already exists.
                    if (Directory.Exists(root))
                    {
                        foreach (var existing in Directory.GetFiles(stagingPath))
                        {
                            File.Copy(existing, Path.Combine(root, Path.GetFileName(existing)), true);
                        }

                        Directory.Delete(stagingPath, true);
                    }
                    else
                    {
                        Directory.Move(stagingPath, root);
                    }
                }
            }
            catch (Exception x)
            {
                Logger.Error("Could not unpack the app's pages", x);
            }

            if (!string.IsNullOrEmpty(overridden) && Directory.Exists(overridden))
            {
                return overridden;
            }

            return root;
        }

        public static Task<CoreWebView2Environment> GetEnvironmentAsync()
        {
            lock (Sync)
            {
                if (_envTask != null && (_envTask.IsFaulted || _envTask.IsCanceled))
                {
                    _envTask = null;
                }

                if (_envTask == null)
                {
                    var folder = UiFolder;
                    var data = Path.Combine(LocalRoot, "WebView2");
                    try { Directory.CreateDirectory(data); } catch { }
                    _envTask = CoreWebView2Environment.CreateAsync(null, data, null);
                    Logger.Info("WebView2 pages from " + folder);
                }

                return _envTask;
            }
        }

        /// <summary>
        /// Stop handing out an environment that turned out to be unusable, so the next window that asks gets
        /// a fresh creation instead of the same dead object.
        /// </summary>
        public static void ForgetEnvironment(CoreWebView2Environment dead)
        {
            lock (Sync)
            {
                if (_envTask == null)
                {
                    return;
                }

                if (dead == null)
                {
                    // The creation itself failed: forget a faulted or cancelled task so the next consumer retries.
                    if (_envTask.IsFaulted || _envTask.IsCanceled)
                    {
                        _envTask = null;
                    }

                    return;
                }

                if (_envTask.Status == TaskStatus.RanToCompletion && ReferenceEquals(_envTask.Result, dead))
                {
                    _envTask = null;
                }
            }
        }
    }
}
