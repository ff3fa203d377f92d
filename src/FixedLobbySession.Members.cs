/*
 * Remaining members of FixedLobbySession: the ping helpers
 * MeasurePingsAsync filters and keys its report with, the events it raises after pings, chat,
 * room writes and abandon waits, the field behind MailboxScopeChanged, and the constructor the
 * main window calls, which joins the session to the matcher named by the launcher endpoint, to
 * the Windows Steam account reader and to the map revision installed for the selected client.
 */
using System;

namespace SelreRa {
    public sealed partial class FixedLobbySession {
        public FixedLobbySession(string selectedClient, LauncherSteamAccount account, string map)
            : this(new MatcherClient(MatcherClient.LauncherEndpoint, LauncherWorkshopId, map), new WindowsLauncherSteamAccounts(), account, () => InstalledMatcherRevision.Read(selectedClient)) { }
        /// <summary>Raised after a round of server pings has been measured and reported.</summary>
        internal event Action PingsUpdated;
        /// <summary>Raised after a chat line has been sent.</summary>
        internal event Action ChatCountChanged;
        /// <summary>Raised while an abandon is awaited before a room entry, asking for a fresh probe.</summary>
        internal event Action WatchdogReprobeRequested;
        /// <summary>Called just before a room write that follows an earlier write in the same command.</summary>
        internal Action roomWriteStarting;
        Action mailboxScopeChanged;
        static bool CanMeasurePing(MatcherServer server) { return !string.IsNullOrEmpty(server.PingUrl); }
        static bool IsReportablePing(MatcherServer server) { return server.PingMs.HasValue; }
        static string PingKey(MatcherServer server) { return server.Id; }
        static object PingValue(MatcherServer server) { return server.PingMs.Value; }
    }
}
