/*
 * The records the self-update installer keeps and hands around: the transaction plan saved as
 * plan.json, the receipts a helper or restarted launcher writes (ready.json, healthy.json), what
 * Startup tells the window start, the prepared hand-off, and the error carrying an update code
 * (MANIFEST_INVALID, SIGNATURE_INVALID, HASH_MISMATCH, ...) that UpdateMessages turns into text.
 */
using System;
using System.Diagnostics;

namespace SelreRa
{
    /// <summary>
    /// Times are FILETIME values (ParentStarted, HelperStarted) or UTC (OnlineUtc). Phase runs
    /// Preparing, AwaitingParent or Recovering, Replacing, Restarting, then Completed, or Aborted,
    /// Restoring, RolledBack, RecoveryRequired.
    /// </summary>
    public sealed class UpdateTransaction
    {
        public string Id, Nonce, User, Target, Stage, Backup, Helper, OldHash, OldVersion, EnvelopeBase64, Phase, Error;
        public int ParentPid, HelperPid;
        public long ParentStarted, HelperStarted;
        public DateTime OnlineUtc;
    }
    public sealed class UpdateReceipt
    {
        public string Id, Nonce, Hash, Version;
        public int Pid;
        public long Started;
    }
    /// <summary>
    /// SkipIdentity is the release not to offer again (rolled back from), or "recover:" and a
    /// transaction id; Transaction and Nonce name the update this start must report healthy; Busy
    /// says another launcher or helper holds the update.
    /// </summary>
    public sealed class UpdateStartup
    {
        public string SkipIdentity, Transaction, Nonce;
        public bool Busy;
    }
    public sealed class PreparedUpdate : IDisposable
    {
        public UpdateTransaction Plan;
        public Process Helper;
        public void Dispose() { if (Helper != null) Helper.Dispose(); }
    }
    public sealed class SelfUpdateError : Exception
    {
        public string Code { get; private set; }
        public SelfUpdateError(string code, string message) : base(message) { Code = code; }
    }
}
