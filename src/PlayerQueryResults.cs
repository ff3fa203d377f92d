/*
 * Holds the results of player lookups and hero statistics queries as plain records. Most of them
 * are mutable classes with public fields. The page and balance records read QueriedUtc from their
 * Freshness field instead of storing it again. Leaderboard pages page by a score-and-id cursor,
 * while history and recharge pages use a nullable NextBeforeId. The leaderboard cursor and the
 * statistics range check their arguments in the constructor and keep them in readonly fields, so
 * every instance that exists holds values that passed those checks.
 */
using System;
using System.Globalization;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using QRCoder;
using System.Windows.Forms;
namespace SelreRa
{
    public sealed class PlayerQueryWinRate
    {
        public int Matches;
        public int Wins;
        public int Losses;
        public int Unknown;
        public int Pending;
        /// <summary>
        /// Nullable, so a result can carry no win rate at all instead of a made-up zero.
        /// </summary>
        public decimal? WinRate;
        public QueryFreshness Freshness;
        public DateTime QueriedUtc
        {
            get { return Freshness.QueriedUtc; }
        }
    }

    public sealed class PlayerQueryLeaderboardEntry
    {
        public int PlayerId;
        public int SeasonScore;
        public string Nickname;
    }

    /// <summary>
    /// The score and id together mark where the next leaderboard page begins, and both stay fixed
    /// once built.
    /// </summary>
    public sealed class PlayerQueryLeaderboardCursor
    {
        public readonly int BeforeScore;
        public readonly int BeforeId;

        public PlayerQueryLeaderboardCursor(int score, int id)
        {
            // A score of 0 is allowed but an id of 0 is not. Either failure throws
            // ArgumentOutOfRangeException with the parameter name "cursor".
            if (score < 0 || id < 1)
            {
                throw new ArgumentOutOfRangeException("cursor");
            }

            BeforeScore = score;
            BeforeId = id;
        }
    }

    public sealed class PlayerQueryLeaderboardPage
    {
        public PlayerQueryLeaderboardEntry[] Items;
        /// <summary>
        /// Holds the cursor for fetching the following page.
        /// </summary>
        public PlayerQueryLeaderboardCursor NextCursor;
        public QueryFreshness Freshness;
        public DateTime QueriedUtc
        {
            get { return Freshness.QueriedUtc; }
        }
    }

    public sealed class PlayerQueryCost
    {
        public string Reason;
        public decimal Cost;
    }

    public sealed class PlayerQueryRecord
    {
        public int ReportId;
        public string MatchId;
        public string StartTime;
        public string EndTime;
        public DateTime CreatedUtc;
        public PlayerQueryOutcome Outcome;
        public decimal Team;
        public decimal Kills;
        public decimal Deaths;
        public decimal Assists;
        public decimal Golds;
        public decimal MoneyCostTotal;
        public decimal? SeasonScore;
        public string[] Heroes;
        public string[] Designations;
        public PlayerQueryCost[] MoneyCostEntries;
    }

    public sealed class PlayerQueryHistoryPage
    {
        public PlayerQueryRecord[] Items;
        /// <summary>
        /// Nullable, so a page can carry no value for fetching further history.
        /// </summary>
        public int? NextBeforeId;
        public QueryFreshness Freshness;
        public DateTime QueriedUtc
        {
            get { return Freshness.QueriedUtc; }
        }
    }

    public sealed class PlayerQueryBalance
    {
        public int PlayerId;
        public decimal Coins;
        public DateTime UpdatedUtc;
        public QueryFreshness Freshness;
        public DateTime QueriedUtc
        {
            get { return Freshness.QueriedUtc; }
        }
    }

    public sealed class PlayerQueryRecharge
    {
        public int Id;
        public decimal AmountMinor;
        public decimal ShellCoins;
        public string OrderId;
        public string Source;
        public DateTime RechargedUtc;
        /// <summary>
        /// Divides the minor-unit amount by 100, so an AmountMinor of 1250 gives 12.50.
        /// </summary>
        public decimal AmountYuan
        {
            get { return AmountMinor / 100m; }
        }
        /// <summary>
        /// True exactly when Source is null, so any non-null Source, even an empty string, counts
        /// as not legacy.
        /// </summary>
        public bool IsLegacy
        {
            get { return Source == null; }
        }
    }

    public sealed class PlayerQueryRechargePage
    {
        public PlayerQueryRecharge[] Items;
        public int? NextBeforeId;
        public QueryFreshness Freshness;
        public DateTime QueriedUtc
        {
            get { return Freshness.QueriedUtc; }
        }
    }

    /// <summary>
    /// Keeps the caller's own strings after checking them, so StartDate and EndDate always have the
    /// exact yyyy-MM-dd form.
    /// </summary>
    public sealed class ZenriliaStatisticsRange
    {
        public readonly string StartDate;
        public readonly string EndDate;
        public readonly int DayCount;

        public ZenriliaStatisticsRange(string startDate, string endDate)
        {
            DateTime start;
            DateTime end;
            // A date passes only if it is 10 characters long, parses with the exact invariant
            // format, and formats back to the same string. The end may not come before the start,
            // and the two may be at most 30 days apart. Two dates 30 days apart pass, and two
            // dates 31 days apart throw.
            if (startDate == null || endDate == null ||
                startDate.Length != 10 || endDate.Length != 10 ||
                !DateTime.TryParseExact(startDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out start) ||
                !DateTime.TryParseExact(endDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out end) ||
                start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) != startDate ||
                end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) != endDate ||
                end < start || (end - start).Days >= 31)
            {
                throw new ArgumentException("Invalid statistics date range");
            }
            StartDate = startDate;
            EndDate = endDate;
            // Counts both ends of the range, so equal dates give 1 and dates 30 days apart give
            // 31.
            DayCount = (end - start).Days + 1;
        }
    }

    public sealed class ZenriliaStatisticsEntry
    {
        public string Identifier;
        public long Appearances;
        public long Wins;
        public long Valid;
        /// <summary>
        /// Nullable, so an entry can carry no rate at all.
        /// </summary>
        public decimal? WinRate;
        public decimal? PickRate;
    }

    public sealed class ZenriliaStatisticsSync
    {
        public DateTime LastCompletedUtc;
        public DateTime SourceReadStartedUtc;
        public string Generation;
        public bool IsStale;
        public int RefreshIntervalMilliseconds;
    }

    public sealed class ZenriliaStatisticsSnapshot
    {
        public ZenriliaStatisticsKind Kind;
        public ZenriliaStatisticsRange Range;
        public long Participants;
        public ZenriliaStatisticsEntry[] Items;
        public ZenriliaStatisticsSync Sync;
    }

    internal static class HeroNames
    {
        /// <summary>
        /// Looks up the key in the "heroes" category of QueryGameCatalog.Name and returns whatever
        /// that call gives back.
        /// </summary>
        public static string Resolve(string key)
        {
            return QueryGameCatalog.Name("heroes", key);
        }
    }
}
