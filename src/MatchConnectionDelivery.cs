/*
 * Hands a match link to the game client and decides what happens after a failure. Send tries the
 * shell protocol launch first, then starts the client directly, optionally with elevation. Final
 * Win32 failures become MatchConnectionDeliveryException, and its RequiresManualRecovery flag
 * blocks retries in CanRetry. MatchConnectionSchedule tracks one match key at a time: up to three
 * automatic attempts with a delay between them, manual sends, one reconnect per confirmed
 * disconnect, and a bounded set of delivered keys.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SelreRa
{
    public sealed class MatchConnectionDeliveryException : InvalidOperationException
    {
        public MatchConnectionDeliveryException()
            : base("无法将连接请求交给客户端，请检查 Steam 或蒸汽平台后重试。") { }

        /// <summary>
        /// The message is chosen in priority order: elevation attempted, then permission rejected,
        /// then the generic text. The first two also mark the failure for manual recovery.
        /// </summary>
        internal MatchConnectionDeliveryException(System.ComponentModel.Win32Exception error,
            bool attemptedElevation = false)
            : base(attemptedElevation ? "Windows 未能以管理员权限交付入局请求。请检查客户端路径和系统安全提示。"
                : ProcessLaunchPolicy.PermissionRejected(error)
                ? "Windows 拒绝交付入局请求。请点击「返回对局」，按系统提示授权。"
                : "无法将连接请求交给客户端，请检查 Steam 或蒸汽平台后重试。", error)
        {
            RequiresManualRecovery = attemptedElevation || ProcessLaunchPolicy.PermissionRejected(error);
        }

        internal bool RequiresManualRecovery { get; private set; }
    }

    sealed class MatchConnectionBusyException : InvalidOperationException
    {
        internal MatchConnectionBusyException()
            : base("启动器正在处理其他操作，请稍后返回对局。") { }
    }

    static class MatchConnectionDelivery
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        static extern int AssocQueryStringW(uint flags, uint query, string scheme,
            string verb, StringBuilder value, ref uint length);

        /// <summary>
        /// Asks the shell for the executable registered to open scheme, using a buffer of 32768
        /// characters. Flag 0x1000 is passed only on Windows 6.2 and later. Returns the status
        /// code; executable stays empty unless the status is 0.
        /// </summary>
        internal static int ReadProtocolAssociation(string scheme, out string executable)
        {
            var value = new StringBuilder(32768);
            uint length = (uint)value.Capacity;
            uint flags = Environment.OSVersion.Version >= new Version(6, 2) ? 0x00001000u : 0;
            int status = AssocQueryStringW(flags, 2, scheme, "open", value, ref length);
            executable = status == 0 ? value.ToString() : "";
            return status;
        }

        /// <summary>
        /// Delivery errors retry unless they need manual recovery, and busy errors always retry.
        /// Matcher errors never retry when the write outcome is unknown. Status 0 retries only for
        /// NETWORK or TIMEOUT, and MATCH_NOT_READY retries with 200 or 409. Otherwise 408, 429 and
        /// any 5xx retry: for example 503 retries and 404 does not.
        /// </summary>
        internal static bool CanRetry(Exception error)
        {
            var delivery = error as MatchConnectionDeliveryException;
            if (delivery != null) return !delivery.RequiresManualRecovery;
            if (error is MatchConnectionBusyException) return true;
            var request = error as MatcherRequestException;
            if (request == null || request.WriteOutcomeUnknown) return false;
            if (request.Status == 0) return request.Code == "NETWORK" || request.Code == "TIMEOUT";
            if (request.Code == "MATCH_NOT_READY" && (request.Status == 200 || request.Status == 409)) return true;
            return request.Status == 408 || request.Status == 429
                || (request.Status >= 500 && request.Status < 600);
        }

        /// <summary>
        /// check runs before each start. Win32 error 1223 from any start becomes
        /// OperationCanceledException. A shell failure falls through to the client. A client
        /// failure tries elevation when requested, otherwise it throws. Any process returned is
        /// disposed right away.
        /// </summary>
        internal static void Send<T>(
            ProcessStartInfo shell, ProcessStartInfo client, Func<ProcessStartInfo, T> start,
            Action check, System.Threading.CancellationToken token, Func<bool> useProtocol = null,
            bool requestElevation = false)
            where T : class, IDisposable
        {
            token.ThrowIfCancellationRequested();
            T process = default(T);
            // A false useProtocol skips the shell, and the skip is logged.
            if (useProtocol == null || useProtocol())
            {
                token.ThrowIfCancellationRequested();
                check();
                bool started = false;
                try { process = start(shell); started = true; }
                catch (System.ComponentModel.Win32Exception error)
                {
                    if (error.NativeErrorCode == 1223) throw new OperationCanceledException();
                    Log.Info("client", "match_uri_shell_rejected",
                        "Windows error=" + error.NativeErrorCode);
                }
                if (started) { using (process) return; }
            }
            else Log.Info("client", "match_uri_handler_unverified",
                "The effective protocol handler could not be verified as the selected client.");
            token.ThrowIfCancellationRequested();
            check();
            try { process = start(client); }
            catch (System.ComponentModel.Win32Exception error)
            {
                if (error.NativeErrorCode == 1223) throw new OperationCanceledException();
                Log.Info("client", "match_uri_client_rejected",
                    "Windows error=" + error.NativeErrorCode);
                if (requestElevation)
                {
                    try
                    {
                        if (ProcessLaunchPolicy.TryElevateClient(client, error, start, () =>
                            {
                                token.ThrowIfCancellationRequested();
                                check();
                            }, out process)) { using (process) return; }
                    }
                    catch (System.ComponentModel.Win32Exception fallback)
                    {
                        // A failure during elevation is reported with the elevation message and
                        // always requires manual recovery.
                        throw new MatchConnectionDeliveryException(fallback, true);
                    }
                }
                throw new MatchConnectionDeliveryException(error);
            }
            using (process) return;
        }
    }

    /// <summary>
    /// Holds state only for the current key; a call with any other key resets it through Select.
    /// The delivered-key set survives key changes.
    /// </summary>
    sealed class MatchConnectionSchedule
    {
        const int MaxAutomaticAttempts = 3;
        const double RetryDelaySeconds = 10;
        readonly System.Collections.Generic.HashSet<string> sent =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        readonly System.Collections.Generic.Queue<string> order = new System.Collections.Generic.Queue<string>();
        string current;
        int attempts;
        double retryAt;
        bool manual;
        bool inFlight;
        bool disconnected;
        bool reconnectUsed;
        volatile bool confirmedDisconnected;
        volatile string reconnecting;

        void Select(string key)
        {
            if (current == key) return;
            current = key;
            attempts = 0;
            retryAt = 0;
            manual = false;
            inFlight = false;
            disconnected = false;
            reconnectUsed = false;
            confirmedDisconnected = false;
            reconnecting = null;
        }

        /// <summary>
        /// On the first Disconnected, reconnectUsed takes the value of inFlight, so a send already
        /// under way counts as the reconnect. Connected clears both flags.
        /// </summary>
        internal void ObserveConnection(string key, MatcherPlayerConnectionState state)
        {
            Select(key);
            confirmedDisconnected = state == MatcherPlayerConnectionState.Disconnected;
            if (state == MatcherPlayerConnectionState.Disconnected)
            {
                if (!disconnected) { disconnected = true; reconnectUsed = inFlight; }
            }
            else if (state == MatcherPlayerConnectionState.Connected)
            {
                disconnected = false;
                reconnectUsed = false;
            }
        }

        /// <summary>
        /// Allows one reconnect per confirmed disconnection.
        /// </summary>
        internal bool HasPendingReconnect(string key)
        {
            return current == key && confirmedDisconnected && !reconnectUsed;
        }

        internal bool IsReconnecting(string key)
        {
            return reconnecting != null && reconnecting == key;
        }

        internal bool StillDisconnected { get { return confirmedDisconnected; } }

        /// <summary>
        /// Returns whether the caller may send now, and marks the attempt in flight. A reconnect
        /// must be automatic and pending; it uses up the reconnect and sets manual, so no automatic
        /// retries follow. Automatic sends are refused after a manual send, after delivery, after
        /// three attempts, or before retryAt. Any send made during a disconnection also uses up the
        /// reconnect.
        /// </summary>
        internal bool Begin(string key, bool automatic, double now, bool reconnect = false)
        {
            Select(key);
            if (inFlight) return false;
            if (reconnect)
            {
                if (!automatic || !HasPendingReconnect(key)) return false;
                reconnectUsed = inFlight = true;
                manual = true;
                reconnecting = key;
                return true;
            }
            if (automatic && (manual || HasSent(key) || attempts >= MaxAutomaticAttempts || now < retryAt))
                return false;
            if (disconnected) reconnectUsed = true;
            if (automatic) attempts++; else manual = true;
            inFlight = true;
            return true;
        }

        /// <summary>
        /// Returns whether another automatic attempt should follow. For example, if attempt 1 fails
        /// retryably at now=100 with retryAfterSeconds=30, retryAt becomes 130 and the result is
        /// true; after attempt 3 it is false. Results for another key are ignored, and a
        /// non-retryable failure sets manual.
        /// </summary>
        internal bool Complete(string key, bool accepted, bool retryableFailure, double now,
            int retryAfterSeconds = 0)
        {
            if (key != current) return false;
            inFlight = false;
            // Completing a reconnect never asks for a retry; only an accepted one marks the key
            // delivered.
            if (IsReconnecting(key))
            {
                reconnecting = null;
                if (accepted) Suppress(key);
                return false;
            }
            if (accepted) Suppress(key);
            else if (retryableFailure)
                retryAt = now + Math.Max(RetryDelaySeconds, retryAfterSeconds);
            else manual = true;
            return !accepted && retryableFailure && !manual && attempts < MaxAutomaticAttempts;
        }

        internal bool HasSent(string key)
        {
            lock (sent) return sent.Contains(key);
        }

        /// <summary>
        /// True while the second or third automatic attempt is in flight.
        /// </summary>
        internal bool IsAutomaticRetry(string key)
        {
            return current == key && inFlight && !IsReconnecting(key) && !manual && attempts > 1;
        }

        /// <summary>
        /// Keeps at most 200 keys; the 201st evicts the oldest by insertion. Duplicates return
        /// early, so the queue never holds a key twice.
        /// </summary>
        internal void Suppress(string key)
        {
            lock (sent)
            {
                if (!sent.Add(key)) return;
                order.Enqueue(key);
                if (order.Count > 200) sent.Remove(order.Dequeue());
            }
        }
    }
}
