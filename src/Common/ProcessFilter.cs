using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ElneTo.Common
{
    /// <summary>
    /// Executables and processes that are never a game: store launchers and their helpers, crash reporters,
    /// anti-cheat services, installers and redistributables, and Windows' own processes.
    /// </summary>
    public static class ProcessFilter
    {
        private static readonly HashSet<string> IgnoredNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // store launchers and their services
            "steam", "steamservice", "steamwebhelper", "gameoverlayui", "gameoverlayui64",
            "epicgameslauncher", "epicwebhelper", "epiconlineservices", "epiconlineserviceshost",
            "epiconlineservicesuserhelper", "eosoverlayrenderer-win64-shipping", "unrealcefsubprocess",
            "galaxyclient", "galaxyclient helper", "galaxycommunication", "gogalaxynotifications", "galaxyupdater",
            "battle.net", "battle.net helper", "agent", "blizzardbrowser", "blizzard battle.net",
            "riotclientservices", "riotclientux", "riotclientuxrender", "riotclientcrashhandler",
            "upc", "uplay", "uplaywebcore", "uplayservice", "ubisoftconnect", "ubisoftgamelauncher", "ubisoftgamelauncher64", "upc_uninstaller",
            "eadesktop", "eabackgroundservice", "ealocalhostsvc", "ealaunchhelper", "eaconnect_microsoft",
            "origin", "originwebhelperservice", "originclientservice", "originthinsetupinternal", "igoproxy", "igoproxy64",
            "xboxapp", "xboxpcapp", "xboxappservices", "gamingservices", "gamingservicesnet", "gamebar", "gamebarftserver",
            "gamelaunchhelper", "elneto",
            // crash reporters and helpers
            "crashreportclient", "crashpad_handler", "crashhandler", "crashsender", "crashreporter", "crashpad",
            "unitycrashhandler32", "unitycrashhandler64", "bugsplat", "bugsplathd64", "werfault", "wermgr",
            "cefsharp.browsersubprocess", "qtwebengineprocess", "nvcontainer", "nvidia share", "nvidia overlay",
            "nvdisplay.container", "radeonsoftware", "amdrsserv", "discord", "overwolf",
            // anti-cheat
            "easyanticheat", "easyanticheat_eos", "easyanticheat_setup", "easyanticheat_eos_setup",
            "beservice", "beservice_x64", "battleye", "battleyelauncher", "vgc", "vgtray", "vgk",
            "faceit", "faceitservice", "eaanticheat.gameservicelauncher", "eaanticheat.installer",
            "start_protected_game", "xigncode", "nprotect", "gameguard",
            // installers and redistributables
            "unins000", "unins001", "uninstall", "uninstaller", "setup", "installer", "install",
            "dxsetup", "dxwebsetup", "oalinst", "vcredist_x64", "vcredist_x86", "vc_redist.x64", "vc_redist.x86",
            "dotnetfx", "ndp48-x86-x64-allos-enu", "physxsetup", "ue4prereqsetup_x64", "ueprereqsetup_x64",
            "touchup", "quicksfv", "cleanup",
            // Windows and common desktop programs
            "system", "idle", "registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "svchost",
            "explorer", "dwm", "taskmgr", "conhost", "cmd", "powershell", "pwsh", "rundll32", "dllhost",
            "runtimebroker", "searchui", "searchapp", "searchhost", "searchindexer", "shellexperiencehost",
            "startmenuexperiencehost", "textinputhost", "applicationframehost", "backgroundtaskhost", "sihost",
            "ctfmon", "fontdrvhost", "audiodg", "spoolsv", "wmiprvse", "msmpeng", "securityhealthservice",
            "securityhealthsystray", "smartscreen", "lockapp", "useroobebroker", "taskhostw", "widgets",
            "msedge", "msedgewebview2", "chrome", "firefox"
        };

        private static readonly Regex IgnoredPattern = new Regex(
            @"^unins\d+$|vc_?redist|dxsetup|directx|dotnetfx|prereq|redistributable|crashreport|crashhandler|errorreporter|" +
            @"anticheat|webhelper|_setup$|setup_|^setup|installer|uninstall",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>True for a name (with or without ".exe", with or without a folder) that is never a game.</summary>
        public static bool IsIgnoredExecutableOrProcess(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return true;
            }
            string n = name.Trim();
            int slash = n.LastIndexOfAny(new[] { '\\', '/' });
            if (slash >= 0)
            {
                n = n.Substring(slash + 1);
            }
            if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                n = n.Substring(0, n.Length - 4);
            }
            return n.Length == 0 || IgnoredNames.Contains(n) || IgnoredPattern.IsMatch(n);
        }
    }
}
