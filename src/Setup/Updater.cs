/*
 * Looks for a newer installer on a web site, verifies it and launches it. FindUpdate sends a HEAD
 * request and builds a stamp that the caller keeps and passes back, so an unchanged file is not
 * downloaded again. Otherwise it downloads the installer and its .sig, checks the signature with
 * SignatureValid, checks identity and version with Inspect, and returns the path only if the
 * version is newer than the running assembly. StartInstaller then runs that path. Each failure
 * yields a null path plus a status message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using ElneTo.Common;
using ElneTo.Network;

namespace ElneTo.Setup
{

    public static class Updater
    {
        public const string SetupPath = "downloads/MelleVexSetup.exe";

        public const string SigPath = SetupPath + ".sig";

        /// <summary>
        /// Public RSA key in the XML form FromXmlString reads; only signatures made with its
        /// private half pass.
        /// </summary>
        public const string UpdatePublicKey =
            "<RSAKeyValue>" +
            "<Modulus>6K3dD+rSSJhCIq6ZcNWa9Yn27ONzmVYt5ck5McfRUTe351gaJyjg4rQXjUlCsnvNzSHgnkgf" +
            "ooAdKboriMinQBLH87xaDJWelLp8i5K6g899U5gHL1+AUTgxTRV5dL+nkkUSXDxakxhkOA5uewAhoRkN" +
            "K3r6OjPwxevMP0YbtZ8hAVfLhReBajDeXlcfYf3kHZHY+MXvuxtaLd9b84JEBR9UmoHW2p657F40/pb8" +
            "mLq1FM3XH42Sxu0wXBIiyeR9d344qlw4vPbTmkzGYuHJYQi1U41zLXKGtBRQReWizjyIPlpROJe3RMkj" +
            "jbNTHRbMlpUpkrAYTB/Dt1eNd52cwbRH5Ek0O/bkXqEJ+gsp7MLSz/eASr5h/mdRK93e4tHRXENG1IVX" +
            "4+C1toEn7EXcQahdQhRC938VZ59o4i6QYhhFeo15+HKNVHYZM70vBc6WpV8+6TmV+nqT0IrklpGDGwTD" +
            "Nsn70XJ6c8u9LtU2xtvdpVBl0gjhvFq1HuekkJ7X</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// 100 MiB (104,857,600 bytes), checked against Content-Length and again against the bytes
        /// actually read.
        /// </summary>
        public const long MaxDownloadBytes = 100L * 1024L * 1024L; 
        public const string InstallerProductName = "ElneTo Companion";

        /// <summary>
        /// True only when the base64 text is an RSA PKCS#1 signature over the file's SHA-256 digest
        /// under UpdatePublicKey. A null signature, bad base64, an unreadable file or any crypto
        /// error ends in false.
        /// </summary>
        public static bool SignatureValid(string file, string sigBase64)
        {
            try
            {
                var sig = Convert.FromBase64String((sigBase64 ?? "").Trim());
                byte[] digest;
                using (var fs = File.OpenRead(file))
                using (var sha = SHA256.Create())
                    digest = sha.ComputeHash(fs);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported key out of the machine's key store.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(UpdatePublicKey);
                    
                    return rsa.VerifyHash(digest, CryptoConfig.MapNameToOID("SHA256"), sig);
                }
            }
            catch
            {
                return false; 
            }
        }

        public static Version Current
        {
            get { return Normalize(Assembly.GetExecutingAssembly().GetName().Version); }
        }

        public static string SetupUrl(string siteUrl)
        {
            return (string.IsNullOrEmpty(siteUrl) ? "https://portal.example" : siteUrl).TrimEnd('/') + "/downloads/MelleVexSetup.exe";
        }

        public static string UpdateSite(string siteUrl)
        {
            var dev = Environment.GetEnvironmentVariable("WN_DEV_UPDATE_SITE");
            return string.IsNullOrEmpty(dev) ? siteUrl : dev;
        }

        private static string TestDir
        {
            get
            {
                // Used only when the variable names an existing folder; FindUpdate then copies the
                // installer and .sig from it instead of using the network.
                var d = Environment.GetEnvironmentVariable("WN_TEST_UPDATE_DIR");
                return string.IsNullOrEmpty(d) || !Directory.Exists(d) ? null : d;
            }
        }

        public static Version Normalize(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }

        public static string FindUpdate(string siteUrl, string lastStamp, out string newStamp, out string status)
        {
            // On a signature failure or an exception the stamp is put back, so the file is fetched
            // again next time. If Inspect rejects the file or it is not newer, the new stamp is
            // kept and the unchanged file is skipped later.
            newStamp = lastStamp;
            status = null;
            var url = SetupUrl(UpdateSite(siteUrl));
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                status = "Updates need an https site address.";
                return null;
            }
            var tempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                       "ElneTo", "update");
            var tempPath = Path.Combine(tempDir, "MelleVexSetup-new.exe");
            string sig = null;
            try
            {
                // Removes leftovers from earlier checks; locked files are left.
                Directory.CreateDirectory(tempDir);
                foreach (var f in Directory.GetFiles(tempDir))
                {
                    try { File.Delete(f); } catch { }
                }

                if (TestDir != null)
                {
                    File.Copy(Path.Combine(TestDir, "MelleVexSetup.exe"), tempPath, true);
                    var s = Path.Combine(TestDir, "MelleVexSetup.exe.sig");
                    sig = File.Exists(s) ? File.ReadAllText(s) : null;
                }
                else
                {
                    var head = (HttpWebRequest)WebRequest.Create(url);          
                    head.Method = "HEAD"; head.Timeout = 10000;
                    // Redirects are not followed, so a 3xx response reaches the status check and
                    // counts as no download, as does an HTML content type.
                    head.AllowAutoRedirect = false; head.UserAgent = SiteApiClient.UserAgent;
                    using (var resp = (HttpWebResponse)head.GetResponse())
                    {
                        if (resp.StatusCode != HttpStatusCode.OK ||
                            (resp.ContentType ?? "").IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0)
                        { status = "There's no app download on the site yet."; return null; }
                        // Missing headers leave empty fields and an unknown length is -1, so the
                        // stamp can be 5242880||"abc" when there is no Last-Modified header.
                        newStamp = resp.ContentLength + "|" + resp.Headers["Last-Modified"] + "|" + resp.Headers["ETag"];
                    }
                    if (newStamp == lastStamp)
                    { status = "Up to date (version " + Current.ToString(3) + ")."; return null; }

                    var get = (HttpWebRequest)WebRequest.Create(url);
                    get.Timeout = 60000; get.AllowAutoRedirect = false; get.UserAgent = SiteApiClient.UserAgent;
                    using (var resp = (HttpWebResponse)get.GetResponse())
                    {
                        if (resp.StatusCode != HttpStatusCode.OK)
                        { status = "There's no app download on the site yet."; return null; }
                        // The header can be absent or wrong, so the copy loop counts bytes too.
                        // Going over the limit throws, and the general catch deletes the partial
                        // file.
                        if (resp.ContentLength > MaxDownloadBytes)
                        { status = "The download on the site is too big to be the app."; return null; }
                        using (var src = resp.GetResponseStream())
                        using (var dst = File.Create(tempPath))
                        {
                            var buf = new byte[81920]; long total = 0; int n;
                            while ((n = src.Read(buf, 0, buf.Length)) > 0)
                            {
                                total += n;
                                if (total > MaxDownloadBytes)
                                    throw new IOException("The download is larger than the app can be.");
                                dst.Write(buf, 0, n);
                            }
                        }
                    }
                    // A missing or unreachable .sig leaves sig null, which the signature check
                    // then rejects.
                    var sigRequest = (HttpWebRequest)WebRequest.Create(url + ".sig");
                    sigRequest.Timeout = 10000; sigRequest.AllowAutoRedirect = false; sigRequest.UserAgent = SiteApiClient.UserAgent;
                    try
                    {
                        using (var r = (HttpWebResponse)sigRequest.GetResponse())
                        using (var sr = new StreamReader(r.GetResponseStream()))
                            sig = r.StatusCode == HttpStatusCode.OK ? sr.ReadToEnd() : null;
                    }
                    catch (WebException) { sig = null; }
                }

                // Runs for the test folder and the network alike, before the file is inspected or
                // started.
                if (!SignatureValid(tempPath, sig))
                {
                    TryDelete(tempPath);
                    newStamp = lastStamp; 
                    status = "The update on the site isn't signed by ElneTo, so it wasn't installed.";
                    Logger.Warn("Update refused: missing or invalid signature.");
                    return null;
                }

                Version avail;
                status = Inspect(tempPath, out avail);
                if (status != null) { TryDelete(tempPath); return null; }
                // Both sides are normalized four-part versions, and an equal or older download is
                // deleted.
                if (avail <= Current)
                {
                    try { File.Delete(tempPath); } catch { }
                    status = "Up to date (version " + Current.ToString(3) + ").";
                    return null;
                }
                status = "Version " + avail.ToString(3) + " is ready.";
                return tempPath;
            }
            catch (WebException wex)
            {
                var r = wex.Response as HttpWebResponse;
                status = (r != null && r.StatusCode == HttpStatusCode.NotFound)
                    ? "There's no app download on the site yet."
                    : "Couldn't reach the site to check for updates.";
                Logger.Warn("Update check: " + wex.Message);
                newStamp = lastStamp;
                TryDelete(tempPath);
                return null;
            }
            catch (Exception ex)
            {
                Logger.Warn("Update check failed: " + ex.Message);
                status = "The update check didn't work. It will try again later.";
                newStamp = lastStamp;
                TryDelete(tempPath);
                return null;
            }
        }

        /// <summary>
        /// Returns null on success, or else an error text. It requires at least 100 KiB, the exact
        /// product name, and a description ending in Setup, both after trimming. The four file
        /// version parts become the version.
        /// </summary>
        public static string Inspect(string file, out Version version)
        {
            version = null;
            var fi = new FileInfo(file);
            if (!fi.Exists || fi.Length < 100 * 1024)
                return "The downloaded file was too small to be the installer.";
            try
            {
                var vi = FileVersionInfo.GetVersionInfo(file);
                if ((vi.ProductName ?? "").Trim() != InstallerProductName ||
                    (vi.FileDescription ?? "").Trim().EndsWith("Setup", StringComparison.Ordinal) == false)
                    return "The file on the site isn't the ElneTo Companion installer.";
                version = Normalize(new Version(vi.FileMajorPart, vi.FileMinorPart,
                                                vi.FileBuildPart, vi.FilePrivatePart));
                return null;
            }
            catch { return "The file on the site isn't the ElneTo Companion installer."; }
        }

        private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

        /// <summary>
        /// True means the silent, no-restart installer process was started, not that the
        /// installation succeeded.
        /// </summary>
        public static bool StartInstaller(string setupExe)
        {
            try
            {
                Process.Start(new ProcessStartInfo(setupExe, "/SILENT /NORESTART")
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(setupExe),
                });
                Logger.Info("Update downloaded; started the installer " + setupExe);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not start the update installer", ex);
                return false;
            }
        }
    }
}
