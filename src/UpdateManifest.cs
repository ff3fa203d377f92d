/*
 * A launcher release as the verified update manifest describes it, and the verifier that opens a
 * signed manifest envelope. The envelope is JSON {Key, Manifest, Signature}: Manifest is the
 * base64 of the UTF-8 manifest JSON and Signature the base64 RSA PKCS#1 v1.5 SHA-256 signature of
 * those bytes under the deployment's trusted key named by Key. The manifest JSON is
 * {Sequence, ExpiresUtc, Latest}, Latest being null when no release is offered. Hash is lowercase
 * hex SHA-256, the form release hashes are compared in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SelreRa
{
    /// <summary>
    /// Identity names one build of Version; Hash and Size describe the artifact that Urls offer.
    /// The minimums are what Windows version, .NET Framework release and update protocol the build
    /// needs. Notes are the release notes by language code.
    /// </summary>
    public sealed class UpdateRelease
    {
        public Version Version, MinimumWindows;
        public string Identity, Hash, Priority;
        public long Size;
        public string[] Urls;
        public DateTime PublishedUtc;
        public int MinimumFramework, MinimumProtocol;
        public Dictionary<string, UpdateNotes> Notes;
        /// <summary>The notes in the given language, else the Chinese ones, else null.</summary>
        public UpdateNotes LocalNotes(string language)
        {
            UpdateNotes notes = null;
            if (Notes != null && !Notes.TryGetValue(language ?? "", out notes)) Notes.TryGetValue("zh", out notes);
            return notes;
        }
    }
    /// <summary>Envelope is the signed bytes the manifest was read from, kept to verify again later.</summary>
    public sealed class UpdateManifest
    {
        public int Sequence;
        public DateTime ExpiresUtc;
        public UpdateRelease Latest;
        public byte[] Envelope;
    }
    public static class UpdateManifestVerifier
    {
        sealed class SignedEnvelope { public string Key, Manifest, Signature; }
        sealed class ManifestBody { public int Sequence; public string ExpiresUtc; public ReleaseBody Latest; }
        sealed class ReleaseBody { public string Version, Identity, Hash, Priority, PublishedUtc, MinimumWindows; public long Size; public string[] Urls; public int MinimumFramework, MinimumProtocol; public Dictionary<string, UpdateNotes> Notes; }

        public static string Hash(byte[] data)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Reads a dotted version of two to parts numbers and fills the missing ones with 0, so
        /// "1.2" with 4 parts is 1.2.0.0 and compares equal to an assembly version; anything else
        /// is MANIFEST_INVALID.
        /// </summary>
        public static Version VersionOf(string text, int parts)
        {
            if (text == null || !Regex.IsMatch(text, "^[0-9]{1,9}(\\.[0-9]{1,9}){1," + (parts - 1) + "}$")) throw new SelfUpdateError("MANIFEST_INVALID", "Invalid version.");
            var numbers = new List<string>(text.Split('.')); while (numbers.Count < parts) numbers.Add("0");
            return new Version(String.Join(".", numbers));
        }
        /// <summary>
        /// Checks the signature before reading anything the manifest says, then, when fresh, that
        /// it has not expired at utcNow. An unknown key or a bad signature is SIGNATURE_INVALID,
        /// an expired manifest MANIFEST_EXPIRED, and malformed content MANIFEST_INVALID.
        /// </summary>
        public static UpdateManifest Verify(byte[] envelope, UpdateDeployment deployment, DateTime utcNow, bool fresh)
        {
            var json = new JavaScriptSerializer();
            SignedEnvelope signed; byte[] body, signature;
            try { signed = json.Deserialize<SignedEnvelope>(new UTF8Encoding(false, true).GetString(envelope)) ?? new SignedEnvelope(); body = Convert.FromBase64String(signed.Manifest); signature = Convert.FromBase64String(signed.Signature); }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidOperationException) { throw new SelfUpdateError("MANIFEST_INVALID", "Unreadable update envelope."); }
            string key;
            if (signed.Key == null || !deployment.TrustedKeys.TryGetValue(signed.Key, out key)) throw new SelfUpdateError("SIGNATURE_INVALID", "Update manifest is signed with an unknown key.");
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(key);
                if (!rsa.VerifyData(body, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new SelfUpdateError("SIGNATURE_INVALID", "Update manifest signature does not verify.");
            }
            ManifestBody content;
            UpdateManifest manifest = new UpdateManifest { Envelope = envelope };
            try
            {
                content = json.Deserialize<ManifestBody>(Encoding.UTF8.GetString(body)) ?? new ManifestBody();
                manifest.Sequence = content.Sequence;
                manifest.ExpiresUtc = Time(content.ExpiresUtc);
                ReleaseBody release = content.Latest;
                if (release != null)
                {
                    if (String.IsNullOrEmpty(release.Identity) || release.Hash == null || !Regex.IsMatch(release.Hash, "^[0-9a-f]{64}$") || release.Size <= 0 || release.Urls == null || release.Urls.Length == 0) throw new SelfUpdateError("MANIFEST_INVALID", "Incomplete release.");
                    manifest.Latest = new UpdateRelease { Version = VersionOf(release.Version, 4), Identity = release.Identity, Hash = release.Hash, Priority = release.Priority, Size = release.Size, Urls = release.Urls, PublishedUtc = Time(release.PublishedUtc), MinimumWindows = VersionOf(release.MinimumWindows, 4), MinimumFramework = release.MinimumFramework, MinimumProtocol = release.MinimumProtocol, Notes = release.Notes };
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidOperationException) { throw new SelfUpdateError("MANIFEST_INVALID", "Unreadable update manifest."); }
            if (fresh && utcNow > manifest.ExpiresUtc) throw new SelfUpdateError("MANIFEST_EXPIRED", "Update manifest has expired.");
            return manifest;
        }
        /// <summary>Times are ISO 8601 in UTC, e.g. 2026-12-15T21:00:00Z.</summary>
        static DateTime Time(string text) { return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal); }
    }
}
