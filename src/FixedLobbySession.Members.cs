/*
 * Members of FixedLobbySession that its built copies use and no copy declares: the ping helpers
 * MeasurePingsAsync filters and keys its report with, the events it raises after pings, chat,
 * room writes and abandon waits, the field behind MailboxScopeChanged, and the two constructors
 * the main window calls, which join the session to the matcher named by the launcher endpoint
 * and to the Windows Steam account reader.
 */
using System;

namespace SelreRa {
    public sealed partial class FixedLobbySession {
        public FixedLobbySession(string selectedClient, LauncherSteamAccount account, string map)
            : this(new MatcherClient(MatcherClient.LauncherEndpoint, LauncherWorkshopId, map), new WindowsLauncherSteamAccounts(), account) { }
        public FixedLobbySession(string clientPath, string map)
            : this(clientPath, new WindowsLauncherSteamAccounts().Read(clientPath, true), map) { }
        /// <summary>Raised after a round of server pings has been measured and reported.</summary>
        internal event Action PingsUpdated;
        /// <summary>Raised after a chat line has been sent.</summary>
        internal event Action ChatCountChanged;
        /// <summary>Raised while an abandon is awaited before a room entry, asking for a fresh probe.</summary>
        internal event Action WatchdogReprobeRequested;
        /// <summary>Called just before a room write that follows an earlier write in the same command.</summary>
        internal Action roomWriteStarting;
        Action ayn;
        static bool CanMeasurePing(MatcherServer server) { return !string.IsNullOrEmpty(server.PingUrl); }
        static bool IsReportablePing(MatcherServer server) { return server.PingMs.HasValue; }
        static string PingKey(MatcherServer server) { return server.Id; }
        static object PingValue(MatcherServer server) { return server.PingMs.Value; }
    }
}
