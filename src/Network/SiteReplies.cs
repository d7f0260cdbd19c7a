using System.Collections.Generic;

namespace ElneTo.Network
{
    /// <summary>What the site answered to a sync (or why nothing was sent).</summary>
    public class SyncResponse
    {
        public bool Ok;
        public int Count;
        public string Error;
        public string Message;
        public int HttpStatus;
        public string ColorTheme;
        public string FontId;
        public long ThemeUpdatedAt;
    }

    /// <summary>The site's view of a pairing code: is it known, and what did it last receive.</summary>
    public class PairStatus
    {
        public bool Ok;
        public int Count;
        public long LastSync;
        public string Error;
        public string Message;
        public string ColorTheme;
        public string FontId;
        public long ThemeUpdatedAt;
    }

    /// <summary>Body of a companion-code sync (serialized camelCase: token, games, colorTheme, fontId, themeUpdatedAt).</summary>
    public class SyncPayload
    {
        public string Token;
        public List<SyncedGameItem> Games = new List<SyncedGameItem>();
        public string ColorTheme;
        public string FontId;
        public long ThemeUpdatedAt;
    }

    /// <summary>One game as the site receives it (id, title, launcher, appId, launchUri, lastPlayedMs).</summary>
    public class SyncedGameItem
    {
        public string Id;
        public string Title;
        public string Launcher;
        public string AppId;
        public string LaunchUri;
        public long? LastPlayedMs;
    }

    /// <summary>A started website sign-in: the session to poll, the check code the page shows, the providers.</summary>
    public class HandshakeStart
    {
        public string Session;
        public string Confirm;
        public List<string> Providers;
        public string Error;
    }

    /// <summary>One poll of a website sign-in.</summary>
    public class AuthHandshakeResult
    {
        public bool Ok;
        public bool Pending;
        public bool Expired;
        public string Token;
        public string DisplayName;
    }
}
