/*
 * Public Steam profile pictures and identities for players the launcher shows. ValidSteamId
 * accepts an individual account's 64-bit Steam ID given as text or as a number. LoadAsync reads a
 * player's public profile through a disk-backed PublicSteamProfileStore, fetches the avatar image
 * it names (kept in the store's avatar files) and decodes it at the requested width.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace SelreRa {
    internal sealed class PublicSteamAvatars {
        private readonly PublicSteamProfileStore profiles = new PublicSteamProfileStore(Read, true);

        /// <summary>
        /// Returns the ID as invariant decimal text when it passes SteamBrowserIdentity.ValidSteamId,
        /// otherwise null.
        /// </summary>
        internal static string ValidSteamId(object value) {
            string text = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            return SteamBrowserIdentity.ValidSteamId(text) ? text : null;
        }

        /// <summary>
        /// A Dota player id is the 32-bit account id; the Steam ID is the individual-account base plus
        /// it. Anything that is not a positive 32-bit number gives null.
        /// </summary>
        internal static string FromDotaId(object value) {
            uint account;
            return uint.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out account)
                ? ValidSteamId(LauncherSteamAccount.SteamIdFromAccount(account)) : null;
        }

        /// <summary>
        /// An avatar address must be an absolute https URL without user information; it is returned
        /// in its canonical form, anything else gives null.
        /// </summary>
        internal static string AvatarUrl(object value) {
            Uri url;
            return Uri.TryCreate(value as string, UriKind.Absolute, out url) && url.Scheme == Uri.UriSchemeHttps && url.UserInfo.Length == 0
                ? url.AbsoluteUri : null;
        }

        /// <summary>
        /// Network, disk and malformed-data failures are expected while reading public profiles; any
        /// other exception is a fault.
        /// </summary>
        internal static bool ExpectedFailure(Exception error) {
            return error is WebException || error is IOException || error is UnauthorizedAccessException || error is TimeoutException
                || error is InvalidOperationException || error is ArgumentException || error is FormatException
                || error is NotSupportedException || error is System.Security.SecurityException;
        }

        /// <summary>The public profile of a valid Steam ID; anything else gives null.</summary>
        internal Task<PublicSteamProfile> ProfileAsync(string steamId, CancellationToken token) {
            return ValidSteamId(steamId) == null ? Task.FromResult<PublicSteamProfile>(null) : profiles.LoadAsync(steamId, token);
        }

        internal async Task<BitmapSource> LoadAsync(string steamId, string client, int pixels, CancellationToken token) {
            if (ValidSteamId(steamId) == null) return null;
            PublicSteamProfile profile = await profiles.LoadAsync(steamId, token).ConfigureAwait(false);
            if (profile == null || profile.Avatar.Length == 0) return null;
            byte[] bytes = profiles.ReadAvatar(steamId, profile.Avatar);
            if (bytes == null) {
                bytes = await Task.Run(() => Read(profile.Avatar, token), token).ConfigureAwait(false);
                profiles.SaveAvatar(steamId, profile.Avatar, bytes);
            }
            if (bytes == null) return null;
            token.ThrowIfCancellationRequested();
            using (var stream = new MemoryStream(bytes, false)) {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = pixels;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// One GET of at most 2 MiB with a ten-second limit; a status other than 200 gives null.
        /// </summary>
        private static byte[] Read(string url, CancellationToken token) {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = request.ReadWriteTimeout = 10000;
            using (token.Register(request.Abort))
            using (var response = (HttpWebResponse)request.GetResponse()) {
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 2097152) return null;
                using (Stream input = response.GetResponseStream())
                using (var output = new MemoryStream()) {
                    var buffer = new byte[16384];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                        if (output.Length + read > 2097152) return null;
                        output.Write(buffer, 0, read);
                    }
                    return output.ToArray();
                }
            }
        }
    }
}
