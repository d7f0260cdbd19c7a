using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using ElneTo.Common;
using ElneTo.UI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ElneTo.Tests
{
    /// <summary>
    /// A private machine for one test: its own HOME (Mono's HKCU registry and %LOCALAPPDATA%), HKLM
    /// (MONO_REGISTRY_PATH) and data folder (WN_LOCAL_DIR), and the program run in it as a user would.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// Each sandbox gets a new random folder, so tests never share files. Dispose deletes it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "elneto-test-" + Guid.NewGuid().ToString("N"));
        public string Home { get { return Path.Combine(Root, "home"); } }
        public string Machine { get { return Path.Combine(Root, "hklm"); } }
        public string Data { get { return Path.Combine(Root, "data"); } }

        public static string ProgramExe
        {
            // The program under test is the assembly holding JsonHelper; Run starts it with mono.
            get { return typeof(ElneTo.Common.JsonHelper).Assembly.Location; }
        }

        /// <summary>
        /// This is read when the field is set up, before the constructor changes it, so Dispose
        /// puts back the value the test process had.
        /// </summary>
        private readonly string _dataBefore = Environment.GetEnvironmentVariable("WN_LOCAL_DIR");

        /// <summary>Also makes the data folder this process's own (WN_LOCAL_DIR) until disposed.</summary>
        public Sandbox()
        {
            // The variable is process-wide, so in-process code such as ConfigManager and NewsCache
            // uses this data folder. That is also why the tests must not run in parallel.
            Environment.SetEnvironmentVariable("WN_LOCAL_DIR", Data);
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Machine);
            Directory.CreateDirectory(Data);
        }

        public string Dir(string relative)
        {
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Replaces settings.json whole; no earlier field is kept.
        /// </summary>
        public void Settings(string json)
        {
            File.WriteAllText(Path.Combine(Data, "settings.json"), json);
        }

        /// <summary>The settings as the program saved them (read again while it is part-way through writing them).</summary>
        public Dictionary<string, object> SavedSettings()
        {
            // Retries for up to 20 s until the file parses, and may return null if it never does.
            // Pump also handles UI events, so an App running in this process can finish saving.
            return Pages.Pump(() =>
            {
                try { return JsonHelper.DeserializeObject(File.ReadAllText(Path.Combine(Data, "settings.json"))); }
                catch (Exception) { return null; }
            }, saved => saved != null);
        }

        /// <summary>Settings for a started App that asks nothing on start (no welcome, link or hardware prompt), with more fields.</summary>
        public void AppSettings(string site, string more = "")
        {
            // The three flags turn off the start-up prompts. more is pasted inside the object and
            // must start with a comma.
            Settings("{\"welcomeDone\":true,\"protocolDisabled\":true,\"hardwarePromptDone\":true,\"siteUrl\":" + JsonHelper.Serialize(site) + more + "}");
        }

        /// <summary>Writes registry values (name, value, ...) the way Mono keeps them: HKCU under HOME, HKLM under MONO_REGISTRY_PATH.</summary>
        public void Registry(bool machine, string key, params string[] pairs)
        {
            // Mono keeps each key as a folder, lowercased with backslashes turned into slashes,
            // and its values in values.xml there.
            string dir = Path.Combine(machine ? Path.Combine(Machine, "LocalMachine") : Path.Combine(Home, ".mono", "registry", "CurrentUser"),
                                      key.Replace('\\', '/').ToLowerInvariant());
            Directory.CreateDirectory(dir);
            var xml = new System.Text.StringBuilder("<values>\n");
            // pairs alternate name and value. Each call replaces the key's values.xml, so all
            // values of one key go in one call.
            for (int i = 0; i < pairs.Length; i += 2)
            {
                xml.Append("<value name=\"" + pairs[i] + "\" type=\"string\">" + SecurityElement.Escape(pairs[i + 1]) + "</value>\n");
            }
            File.WriteAllText(Path.Combine(dir, "values.xml"), xml + "</values>\n");
        }

        public string RegistryFile(string key)
        {
            return Path.Combine(Home, ".mono", "registry", "CurrentUser", key.Replace('\\', '/').ToLowerInvariant(), "values.xml");
        }

        /// <summary>A program run with mono in this sandbox.</summary>
        public ProcessStartInfo StartInfo(string exe, params string[] args)
        {
            // Each argument is wrapped in quotes so that paths with spaces stay one argument.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.EnvironmentVariables["HOME"] = Home;
            // A unique USER per sandbox gives each sandbox its own instance pipe, so a program
            // started in another sandbox is never found.
            psi.EnvironmentVariables["USER"] = Path.GetFileName(Root);   // the instance pipe is named after the user
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Machine;
            // MONO_IOMAP=all lets the program's Windows-style paths (backslashes, any case)
            // resolve on this file system.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["WN_LOCAL_DIR"] = Data;
            return psi;
        }

        public int Run(string exe, out string output, params string[] args)
        {
            using (Process p = Process.Start(StartInfo(exe, args)))
            {
                // stderr is read in the background while stdout is read here. Reading them one
                // after the other could stall if the child fills the stderr pipe.
                var stderr = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                // This wait starts only after stdout has closed. After 60 s the child is killed
                // and the test fails.
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    throw new TimeoutException("ElneTo " + string.Join(" ", args) + " did not finish");
                }
                // stderr comes after all of stdout, not interleaved with it.
                output += stderr.Result;
                return p.ExitCode;
            }
        }

        public int Run(out string output, params string[] args)
        {
            return Run(ProgramExe, out output, args);
        }

        /// <summary>Compiles a one-file C# program into <paramref name="folder"/>/<paramref name="name"/>.exe with mcs.</summary>
        public static string Compile(string folder, string name, string source, string options = "")
        {
            string file = Path.Combine(folder, name + ".cs");
            File.WriteAllText(file, source);
            string exe = Path.Combine(folder, name + ".exe");
            using (Process p = Process.Start(new ProcessStartInfo("mcs", options + " -out:\"" + exe + "\" \"" + file + "\"") { UseShellExecute = false }))
            {
                p.WaitForExit();
            }
            File.Delete(file);
            return exe;
        }

        /// <summary>
        /// Runs a private static method of a test class in a child process in this sandbox, where Mono reads the registry from the
        /// sandbox (a test process keeps the registry it read first); returns what the method printed.
        /// </summary>
        public string RunInChild(Type type, string method)
        {
            // The child loads the test assembly by path, finds the type by full name and calls the
            // private static method with no arguments. A non-zero exit fails the test and shows
            // the child's output.
            string exe = Compile(Root, "child", "class C { static void Main(string[] a) { System.Reflection.Assembly.LoadFrom(a[0])" +
                ".GetType(a[1]).GetMethod(a[2], System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null); } }");
            string output;
            Xunit.Assert.True(Run(exe, out output, type.Assembly.Location, type.FullName, method) == 0, output);
            return output;
        }

        /// <summary>A tiny program that leaves a marker file beside itself when it runs.</summary>
        public static string MarkerProgram(string folder, string name)
        {
            // The marker is written beside the exe, found from its assembly location, not into the
            // working folder, so tests look for folder/ran.txt.
            return Compile(folder, name, "class M { static void Main() { System.IO.File.WriteAllText(System.IO.Path.Combine(" +
                "System.IO.Path.GetDirectoryName(typeof(M).Assembly.Location), \"ran.txt\"), \"ran\"); } }");
        }

        /// <summary>
        /// Polls every 100 ms and returns false after ms rather than throwing, so callers assert
        /// with their own message.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int ms = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > ms)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WN_LOCAL_DIR", _dataBefore);
            // Failing to delete, for example while a child still holds a file, is ignored.
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>The site stand-in (stubs/Site) on a free 127.0.0.1 port, serving its shipped data folder.</summary>
    public sealed class SiteServer : IDisposable
    {
        private readonly Process _process;
        public readonly string Url;

        public SiteServer()
        {
            // Port 0 makes the system pick a free port. The listener is stopped at once so the
            // site can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            string site = typeof(ElneTo.Site.Account).Assembly.Location;
            // The data folder is found four levels above the site assembly, so this depends on
            // where the build puts it.
            string data = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(site), "..", "..", "..", "..", "stubs", "Site", "data"));
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + site + "\" " + port + " \"" + data + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The wait ends as soon as the site serves a data file.
            Sandbox.WaitFor(() =>
            {
                try { new WebClient().DownloadString(Url + "/data/releases.json"); return true; }
                catch (WebException) { return false; }
            });
        }

        public string NewPairingCode()
        {
            string page = new WebClient().DownloadString(Url + "/?pair=companion");
            // Returns an empty string when the page holds no code of the form wn_comp_ followed by
            // 24 lowercase hex digits.
            return System.Text.RegularExpressions.Regex.Match(page, "wn_comp_[0-9a-f]{24}").Value;
        }

        /// <summary>The site's page of what a pairing code's account has synced.</summary>
        public string LibraryPage(string code)
        {
            return new WebClient().DownloadString(Url + "/?pair=" + code);
        }

        public void Dispose()
        {
            // Kill throws if the site has already exited, which is ignored.
            try { _process.Kill(); } catch { }
            _process.Dispose();
        }
    }

    /// <summary>A window's page as the WebView2 stand-in shows it: messages typed into its box, the last state pushed.</summary>
    public static class Pages
    {
        /// <summary>Runs the UI loop until <paramref name="done"/> holds for the value, or 20 s have passed.</summary>
        public static T Pump<T>(Func<T> value, Func<T, bool> done)
        {
            // After 20 s the last value is returned even if done never held, and callers assert on
            // it.
            var until = DateTime.Now.AddSeconds(20);
            T v = value();
            while (!done(v) && DateTime.Now < until)
            {
                // DoEvents lets windows made on this thread handle their messages while the test
                // waits.
                Application.DoEvents();
                Thread.Sleep(20);
                v = value();
            }
            return v;
        }

        /// <summary>The first open window of a kind once its page is ready.</summary>
        public static T Open<T>() where T : WebWindow
        {
            return Pump(() => Application.OpenForms.OfType<T>().FirstOrDefault(), w => w != null && w.IsReady);
        }

        /// <summary>Types a message into the stand-in's one-line box and presses Enter, as the page would post it.</summary>
        public static void PostFromPage(WebWindow window, string json)
        {
            // The one editable box is the input; the read-only ones only show text. Single throws
            // if there is not exactly one.
            TextBox input = window.View.Controls.OfType<TextBox>().Single(t => !t.ReadOnly);
            input.Text = json;
            // OnKeyDown is protected, so it is called by reflection to press Enter without
            // keyboard focus.
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                           .Invoke(input, new object[] { new KeyEventArgs(Keys.Enter) });
        }

        public static string LastPushed(WebWindow window)
        {
            return window.View.Controls.OfType<RichTextBox>().Single().Text;
        }

        /// <summary>The last state the window pushed to its page, once <paramref name="done"/> holds for it.</summary>
        public static Dictionary<string, object> State(WebWindow window, Func<Dictionary<string, object>, bool> done)
        {
            return Pump(() =>
            {
                string pushed = LastPushed(window);
                // Only messages with a "state" field are parsed. Other messages give null, and
                // pumping goes on.
                return pushed.Contains("\"state\"") ? (Dictionary<string, object>)JsonHelper.DeserializeObject(pushed)["state"] : null;
            }, state => state != null && done(state));
        }
    }
}
