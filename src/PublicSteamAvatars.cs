/*
 * Public Steam profile pictures and identities for players the launcher shows. ValidSteamId
 * accepts an individual account's 64-bit Steam ID given as text or as a number.
 */
using System;
using System.Globalization;

namespace SelreRa {
    internal sealed class PublicSteamAvatars {
        /// <summary>
        /// Returns the ID as invariant decimal text when it passes SteamBrowserIdentity.ValidSteamId,
        /// otherwise null.
        /// </summary>
        internal static string ValidSteamId(object value) {
            string text = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            return SteamBrowserIdentity.ValidSteamId(text) ? text : null;
        }
    }
}
