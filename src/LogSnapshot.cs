/*
 * The redacted diagnostic log text that DiagnosticLog.Snapshot produces and ILogUploadTransport
 * sends: a fixed copy of its UTF-8 bytes.
 */
using System;

namespace SelreRa
{
    public sealed class LogSnapshot
    {
        private readonly byte[] bytes;
        public LogSnapshot(byte[] bytes) { this.bytes = (byte[])bytes.Clone(); }
        /// <summary>
        /// Returns a new copy each call, so a caller cannot change the snapshot.
        /// </summary>
        public byte[] ToArray() { return (byte[])bytes.Clone(); }
    }
}
