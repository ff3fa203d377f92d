/*
 * A player's membership as read from the commerce service: the UTC expiry of the latest qualifying
 * monthly card and the time the entry should be read again. Parse turns store rows into a UTC
 * expiry and a refresh time two minutes after the given clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SelreRa
{
    internal sealed class LobbyMembership
    {
        internal DateTime RedUntilUtc;
        internal DateTime RefreshUtc;
        /// <summary>
        /// Compares against the live clock, so it turns false once the expiry passes, without
        /// parsing again.
        /// </summary>
        internal bool IsRed { get { return RedUntilUtc > DateTime.UtcNow; } }

        /// <summary>
        /// Throws InvalidDataException for data about another game, mode or player. Otherwise it
        /// keeps the latest qualifying expiry that is later than now. With no such row, RedUntilUtc
        /// stays DateTime.MinValue and IsRed is false.
        /// </summary>
        internal static LobbyMembership Parse(IDictionary<string, object> data, string steamId, DateTime now)
        {
            if (CommerceData.Text(data, "game") != "zenrilia" || CommerceData.Text(data, "mode") != "dota") throw new InvalidDataException("Membership scope mismatch");
            var player = CommerceData.Object(data, "player");
            if (CommerceData.Text(player, "platformId") != steamId) throw new InvalidDataException("Membership player mismatch");
            var latest = DateTime.MinValue;
            foreach (IDictionary<string, object> row in CommerceData.Rows(player, "vip").OfType<IDictionary<string, object>>())
            {
                IDictionary<string, object> tier = CommerceData.Object(row, "tier");
                string code = CommerceData.Text(tier, "code");
                string type = CommerceData.Text(row, "type");
                // The type is read from three spellings in turn, and the first non-empty one is
                // used.
                if (type.Length == 0) type = CommerceData.Text(row, "productType");
                if (type.Length == 0) type = CommerceData.Text(row, "product_type");
                // A row qualifies by tier code BIG or SUPREME, or by type BIG_MONTHLY_CARD.
                if (code != "BIG" && code != "SUPREME" && type != "BIG_MONTHLY_CARD") continue;
                string expirationText = CommerceData.Text(row, "expiredAt");
                if (expirationText.Length == 0) expirationText = CommerceData.Text(row, "expired_at");
                DateTime expires;
                // A timestamp without a zone is taken as UTC, and every result is converted to
                // UTC. Unparsable or past dates are skipped. For example, rows expiring at 10:00
                // and 12:00 UTC with now at 11:00 give 12:00.
                if (DateTime.TryParse(expirationText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out expires) && expires > now && expires > latest) latest = expires;
            }
            // RefreshUtc is the passed-in now plus two minutes. For example, 11:00 gives 11:02.
            return new LobbyMembership { RedUntilUtc = latest, RefreshUtc = now.AddMinutes(2) };
        }
    }
}
