/*
 * The lobby's map freshness probe: asks StrictWorkshopVersion.CheckOnline whether the installed map
 * is the workshop's current version. The lobby probes every 30 seconds, so the item's details read
 * online are reused for five minutes.
 */
using System;
using System.Threading;

namespace SelreRa
{
    public static class LobbyMapUpdateCheck
    {
        private static readonly object gate = new object();
        private static WorkshopNotes remote;
        private static DateTime remoteRead;
        /// <summary>
        /// Unknown without Dota; a failed online read throws, which the session turns into Unknown.
        /// </summary>
        public static LobbyMapFreshness Check(Installation installation, DateTime now, CancellationToken token)
        {
            if (!installation.DotaPresent) return LobbyMapFreshness.Unknown;
            WorkshopVersionCheck check = StrictWorkshopVersion.CheckOnline(installation, token, t =>
            {
                lock (gate)
                {
                    if (remote == null || remote.WorkshopId != installation.WorkshopId || now - remoteRead > TimeSpan.FromMinutes(5))
                    {
                        remote = new SteamNotesSource(installation.WorkshopId).Metadata(t);
                        remoteRead = now;
                    }
                    return remote;
                }
            });
            return check.IsCurrent ? LobbyMapFreshness.Current : LobbyMapFreshness.Outdated;
        }
    }
}
