/*
 * Plain data records for a workshop import: WorkshopImportProof names the manifest, app, item and
 * Steam manifest and lists one WorkshopFileProof per file, with its SHA-256 hash, length and tick
 * timestamp.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;

namespace SelreRa
{
    /// <summary>
    /// Derives from InvalidOperationException, so callers catching that base type also catch it.
    /// </summary>
    public sealed class WorkshopClientUnavailableException : InvalidOperationException
    {
        public WorkshopClientUnavailableException(string message) : base(message) { }
    }

    public sealed class WorkshopFileProof
    {
        public string Name;
        public string Sha256;
        public long Length;
        public long Ticks;
        public WorkshopFileProof() { }
    }

    public sealed class WorkshopImportProof
    {
        public string Manifest;
        public string App;
        public string Item;
        public string SteamManifest;
        public WorkshopFileProof[] Files;
        public WorkshopImportProof() { }
    }
}
