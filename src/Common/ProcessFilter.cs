/*
 * Decides whether an executable or process name can be set aside as never being a game. After one
 * trailing ".exe" is stripped, the name is ignored when it is in the fixed IgnoredNames set or
 * matches IgnoredPattern, and both checks ignore case. The set holds exact names, while the
 * pattern catches whole families of names, such as uninstallers, redistributables and setup
 * programs, by fragments that can sit anywhere in the name.
 */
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
        // Names the pattern below does not already cover.
        private static readonly HashSet<string> IgnoredNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // store launchers and their services
            "steam", "steamservice", "gameoverlayui", "gameoverlayui64",
            "epicgameslauncher", "epiconlineservices", "epiconlineserviceshost",
            "epiconlineservicesuserhelper", "eosoverlayrenderer-win64-shipping", "unrealcefsubprocess",
            "galaxyclient", "galaxyclient helper", "galaxycommunication", "gogalaxynotifications", "galaxyupdater",
            "battle.net", "battle.net helper", "agent", "blizzardbrowser", "blizzard battle.net",
            "riotclientservices", "riotclientux", "riotclientuxrender",
            "upc", "uplay", "uplaywebcore", "uplayservice", "ubisoftconnect", "ubisoftgamelauncher", "ubisoftgamelauncher64",
            "eadesktop", "eabackgroundservice", "ealocalhostsvc", "ealaunchhelper", "eaconnect_microsoft",
            "origin", "originclientservice", "originthinsetupinternal", "igoproxy", "igoproxy64",
            "xboxapp", "xboxpcapp", "xboxappservices", "gamingservices", "gamingservicesnet", "gamebar", "gamebarftserver",
            "gamelaunchhelper", "elneto",
            // crash reporters and helpers
            "crashpad_handler", "crashsender", "crashpad", "bugsplat", "bugsplathd64", "werfault", "wermgr",
            "cefsharp.browsersubprocess", "qtwebengineprocess", "nvcontainer", "nvidia share", "nvidia overlay",
            "nvdisplay.container", "radeonsoftware", "amdrsserv", "discord", "overwolf",
            // anti-cheat
            "beservice", "beservice_x64", "battleye", "battleyelauncher", "vgc", "vgtray", "vgk",
            "faceit", "faceitservice", "start_protected_game", "xigncode", "nprotect", "gameguard",
            // installers and redistributables
            "install", "dxwebsetup", "oalinst", "ndp48-x86-x64-allos-enu", "physxsetup", "touchup", "quicksfv", "cleanup",
            // Windows and common desktop programs
            "system", "idle", "registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "svchost",
            "explorer", "dwm", "taskmgr", "conhost", "cmd", "powershell", "pwsh", "rundll32", "dllhost",
            "runtimebroker", "searchui", "searchapp", "searchhost", "searchindexer", "shellexperiencehost",
            "startmenuexperiencehost", "textinputhost", "applicationframehost", "backgroundtaskhost", "sihost",
            "ctfmon", "fontdrvhost", "audiodg", "spoolsv", "wmiprvse", "msmpeng", "securityhealthservice",
            "securityhealthsystray", "smartscreen", "lockapp", "useroobebroker", "taskhostw", "widgets",
            "msedge", "msedgewebview2", "chrome", "firefox"
        };

        /// <summary>
        /// Only the alternatives with ^ or $ are anchored, and only the first is anchored at both
        /// ends; the rest match anywhere in the name. So "unins000" matches but "unins000x" does
        /// not, "vcredist_x64" and "GameInstaller" match on their fragments, "game_setup" matches
        /// _setup$, "setuptool" matches ^setup, and "mysetup" matches nothing.
        /// </summary>
        private static readonly Regex IgnoredPattern = new Regex(
            @"^unins\d+$|vc_?redist|dxsetup|directx|dotnetfx|prereq|redistributable|crashreport|crashhandler|errorreporter|" +
            @"anticheat|webhelper|_setup$|setup_|^setup|installer|uninstall",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>True for a name (with or without ".exe") that is never a game.</summary>
        public static bool IsIgnoredExecutableOrProcess(string name)
        {
            // Strips one trailing ".exe" in any case, so "Explorer.EXE" becomes "Explorer", which
            // the ignore-case set matches. The name should be bare, because a path such as
            // C:\Games\explorer.exe keeps its folders and misses the exact set.
            string n = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
            return IgnoredNames.Contains(n) || IgnoredPattern.IsMatch(n);
        }
    }
}
