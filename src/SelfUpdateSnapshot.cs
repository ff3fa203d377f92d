/*
 * Carries update status as public mutable fields with no methods or validation, so readers see
 * whatever the writer last assigned.
 */
using System;

namespace SelreRa
{
    public sealed class SelfUpdateSnapshot
    {
        public SelfUpdateState State;
        public UpdateRelease Release;
        public string Error;
        public string CheckError;
        public long Received;
        public long Total;
        public bool Checking;
        public bool GameBusy;
        public bool Deferred;
        public long ManifestSequence;
        public DateTime LastCheckedUtc;
        public DateTime LastOnlineUtc;
        /// <summary>
        /// Only field with an initializer; the others start at null, zero, false or
        /// DateTime.MinValue.
        /// </summary>
        public int Countdown = -1;
    }
}
