// Stands in for Microsoft.Web.WebView2.Core (the Edge WebView2 runtime, which cannot run here): only what WebHost and WebWindow call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind
    {
        Allow
    }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        // The stand-in is always present; its version is that of the build it is part of.
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder,
                                                              CoreWebView2EnvironmentOptions options)
        {
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// All three arguments are ignored here; the real call uses them to find the runtime and
        /// the user data folder, and can fail.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder,
                                                                CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2
    {
        private readonly Dictionary<string, string> _folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly WinForms.WebView2 _view;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            _view = view;
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// The access kind is ignored here; the real method applies it to how pages may reach the
        /// mapped files.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
                                                      CoreWebView2HostResourceAccessKind accessKind)
        {
            _folders[hostName] = folderPath;
        }

        // Succeeds when the address maps to a file on disk; completes after the call returns, like the real one.
        public void Navigate(string uri)
        {
            var u = new Uri(uri);
            string folder;
            bool ok = _folders.TryGetValue(u.Host, out folder) &&
                      File.Exists(Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')));
            _view.ShowAddress(uri, ok);
            _view.BeginInvoke((Action)delegate
            {
                var handler = NavigationCompleted;
                if (handler != null)
                {
                    handler(this, new CoreWebView2NavigationCompletedEventArgs(ok));
                }
            });
        }

        /// <summary>
        /// Here the message only reaches the view's ShowMessage; the real method delivers it to the
        /// page's script.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            _view.ShowMessage(webMessageAsJson);
        }

        internal void Receive(string json)
        {
            var handler = WebMessageReceived;
            if (handler != null)
            {
                handler(this, new CoreWebView2WebMessageReceivedEventArgs(json));
            }
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json)
        {
            WebMessageAsJson = json;
        }

        public string WebMessageAsJson { get; private set; }
    }
}
