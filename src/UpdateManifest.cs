/*
 * A launcher release as the verified update manifest describes it, and the hashing the verifier
 * uses. Hash is lowercase hex SHA-256, the form release hashes are compared in.
 */
using System;
using System.Security.Cryptography;

namespace SelreRa
{
    /// <summary>
    /// Identity names one build of Version; Hash and Size describe the artifact that Urls offer.
    /// The minimums are what Windows version, .NET Framework release and update protocol the build
    /// needs.
    /// </summary>
    public sealed class UpdateRelease
    {
        public Version Version, MinimumWindows;
        public string Identity, Hash, Priority;
        public long Size;
        public string[] Urls;
        public DateTime PublishedUtc;
        public int MinimumFramework, MinimumProtocol;
        /// <summary>
        /// Interim (issue 3): the self-update issue fills this in from the manifest's notes.
        /// </summary>
        public UpdateNotes LocalNotes(string language) { throw new System.NotSupportedException(); }
    }
    public static class UpdateManifestVerifier
    {
        public static string Hash(byte[] data)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
