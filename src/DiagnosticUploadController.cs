/*
 * Uploads a diagnostic bundle and turns the service's reply into a result the UI can show.
 * UploadFailureAsync filters out repeated launch-failure attempts, then hands off to UploadAsync.
 * UploadAsync reserves a slot in the store, builds and sends the bundle, parses the reply, records
 * any server wait, and saves report history on success. Busy, Progress, Result, Reports and
 * RetryUtc are shared state, and every change raises Changed through Notify. Cancel and Dispose
 * stop an upload in flight through the one CancellationTokenSource held while Busy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Web = System.Web.Script.Serialization;

namespace SelreRa
{
public sealed class DiagnosticUploadController : IDisposable
{
    readonly DiagnosticStore store;
    readonly IDiagnosticTransport transport;
    /// <summary>
    /// The builder is called with true first, and again with false only after a 413 reply.
    /// </summary>
    readonly Func<string, string, string, bool, DiagnosticBundle> build;
    CancellationTokenSource active;
    /// <summary>
    /// Together with order, this forms a bounded set of the last 64 attempt ids, with the oldest
    /// dropped first.
    /// </summary>
    readonly HashSet<string> attempts = new HashSet<string>();
    readonly Queue<string> order = new Queue<string>();
    bool disposed;
    /// <summary>
    /// Incremented per upload so progress callbacks from an earlier upload can tell they are stale.
    /// </summary>
    int generation;
    public bool Busy { get; private set; }
    public int Progress { get; private set; }
    public DiagnosticResult Result { get; private set; }
    public List<DiagnosticReport> Reports { get; private set; }
    public DateTime RetryUtc { get; private set; }
    /// <summary>
    /// Set by UploadConsent; an automatic upload after a failed launch asks for it first.
    /// </summary>
    public bool Consent { get; private set; }
    /// <summary>
    /// A replaceable clock; every time comparison and every time passed to the store goes through
    /// it.
    /// </summary>
    public Func<DateTime> UtcNow = () => DateTime.UtcNow;

    public event Action Changed;

    public DiagnosticUploadController(DiagnosticStore stateStore, IDiagnosticTransport uploadTransport,
        Func<string, string, string, bool, DiagnosticBundle> builder)
    {
        store = stateStore;
        transport = uploadTransport;
        build = builder;
        Reports = new List<DiagnosticReport>();
        // If the store cannot be read, Reports stays empty and RetryUtc stays DateTime.MinValue,
        // so the first upload is not held back.
        try
        {
            var state = store.Read();
            Reports = state.Reports;
            RetryUtc = state.RetryUtc;
        }
        catch (Exception ex) { Log.Error("diagnostics", "state_read_failed", "Diagnostic state is unavailable.", ex); }
    }

    void Notify()
    {
        // Once disposed, listeners are never called again, even by an upload that is still
        // finishing.
        if (!disposed && Changed != null) Changed();
    }

    public bool AutomaticAlreadyTriggered(string attemptId)
    {
        return attempts.Contains(attemptId);
    }
    public Task UploadFailureAsync(string attemptId)
    {
        if (disposed || string.IsNullOrEmpty(attemptId) || attempts.Contains(attemptId)) return Task.FromResult(0);
        // The id is recorded even when the upload is skipped because another is Busy, so that
        // launch failure is never sent later.
        attempts.Add(attemptId);
        order.Enqueue(attemptId);
        // When the 65th id arrives the oldest is evicted, and that old id could trigger an upload
        // again.
        if (order.Count > 64) attempts.Remove(order.Dequeue());
        return Busy ? Task.FromResult(0) : UploadAsync("launch_failed", "", "");
    }

    public Task UploadAsync(string trigger, string description, string contact) { return UploadAsync(trigger, logs => build(trigger, description, contact, logs)); }
    /// <summary>
    /// Sends a bundle built beforehand, such as the launch-failure one without logs, as it is,
    /// also after a 413 reply; its trigger is read from its meta part.
    /// </summary>
    public Task UploadAsync(DiagnosticBundle bundle) { return UploadAsync((string)new Web.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(bundle.MetaJson)["trigger"], logs => bundle); }

    async Task UploadAsync(string trigger, Func<bool, DiagnosticBundle> make)
    {
        // A failure marked not retryable blocks every later upload on this instance, while a
        // cancelled result or a retryable failure does not.
        if (disposed || Busy || (Result != null && !Result.Success && !Result.Cancelled && !Result.CanRetry)) return;
        if (UtcNow() < RetryUtc)
        {
            Result = DiagnosticResult.Failure("rate_limited", "上传太频繁，请稍后再试。", true);
            Notify();
            return;
        }
        Busy = true;
        Progress = 0;
        Result = null;
        active = new CancellationTokenSource();
        var token = active.Token;
        // Capturing the new generation before any await lets the progress callback compare against
        // the current upload.
        var attemptGeneration = ++generation;
        Notify();
        try
        {
            await Task.Run(() => ReserveSlot(), token);
            // Set before the send, so even a successful upload blocks another for 10 seconds.
            RetryUtc = UtcNow().AddSeconds(10);
            DiagnosticBundle bundle = await Task.Run(() => make(true), token);
            var progress = new Progress<int>(value =>
            {
                if (Busy && !disposed && generation == attemptGeneration)
                {
                    // Clamped to 0..99, so 100 appears only after a successful reply.
                    Progress = Math.Max(0, Math.Min(99, value));
                    Notify();
                }
            });
            DiagnosticReply reply = await transport.SendAsync(bundle, progress, token);
            if (reply.Status == 413)
            {
                // Checked before rebuilding, so a cancel during the first send does not start a
                // second build.
                token.ThrowIfCancellationRequested();
                bundle = await Task.Run(() => make(false), token);
                reply = await transport.SendAsync(bundle, progress, token);
            }
            // A reply that arrives after Cancel is thrown away and reported as cancelled.
            token.ThrowIfCancellationRequested();
            Result = Parse(reply);
            if (reply.Status == 429 || reply.Status == 503)
            {
                // The larger of the header and body values wins. For example, a header of 0 and a
                // body of 120 give 120. If both are 0, a 429 waits 3600 seconds and a 503 waits
                // 30. The wait is then clamped to the range 10..86400, so a value of 5 becomes 10.
                int seconds = Math.Max(reply.RetryAfterSeconds, JsonRetry(reply.Body));
                if (seconds == 0) seconds = reply.Status == 429 ? 3600 : 30;
                RetryUtc = UtcNow().AddSeconds(Math.Min(86400, Math.Max(10, seconds)));
                await Task.Run(() => store.Backoff(seconds, UtcNow()));
            }
            if (Result.Success)
            {
                var success = Result;
                Action save = () => store.Success(success, trigger);
                Progress = 100;
                try
                {
                    await Task.Run(save);
                    Reports = store.Read().Reports;
                }
                catch (Exception ex)
                {
                    // Fallback when the store fails: the new report goes first and the list is
                    // trimmed to 5, which keeps the history current in memory only.
                    Reports.Insert(0, new DiagnosticReport { Code = success.Code, ReceivedUtc = success.ReceivedUtc,
                        ExpiresUtc = success.ExpiresUtc, Trigger = trigger });
                    if (Reports.Count > 5) Reports.RemoveRange(5, Reports.Count - 5);
                    Log.Error("diagnostics", "history_save_failed", "Report was received but local history could not be saved.", ex);
                }
                Log.Info("diagnostics", "uploaded", "report_code=" + Result.Code + "; trigger=" + trigger);
            }
            else Log.Info("diagnostics", "upload_rejected", "HTTP=" + reply.Status + "; error=" + Result.Error);
        }
        catch (OperationCanceledException)
        {
            // Marked retryable so the guard at the top of UploadAsync lets the next attempt run.
            Result = new DiagnosticResult { Cancelled = true, CanRetry = true, Message = "诊断上传已取消。" };
        }
        catch (Exception ex)
        {
            Result = DiagnosticResult.Failure("upload_failed", "诊断上传失败，请检查网络或导出日志。", true);
            Log.Error("diagnostics", "upload_failed", "Diagnostic request did not complete.", ex);
        }
        finally
        {
            Busy = false;
            // Clearing active makes a later Cancel a no-op until the next upload creates a new
            // source.
            if (active != null) { active.Dispose(); active = null; }
            Notify();
        }
    }

    void ReserveSlot()
    {
        store.Reserve(UtcNow());
    }
    static int JsonRetry(string body)
    {
        try
        {
            // A malformed body throws one of the exceptions caught below, and the method then
            // returns 0, meaning no wait.
            var values = new Web.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
            object raw;
            int value;
            if (values.TryGetValue("retry_after_seconds", out raw) && int.TryParse(
                Convert.ToString(raw, CultureInfo.InvariantCulture), out value))
                return Math.Max(0, Math.Min(86400, value));
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        catch (NullReferenceException) { }
        return 0;
    }
    public static DiagnosticResult Parse(DiagnosticReply reply)
    {
        try
        {
            var values = new Web.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reply.Body);
            if (reply.Status == 201)
            {
                object code, receivedRaw, expiresRaw, retentionRaw;
                DateTime received;
                DateTime expires;
                int retention;
                // A 201 counts as success only with a code of exactly six characters from the
                // allowed set, both timestamps in the exact UTC format, an expiry after the
                // received time, and retention_days as an integer equal to 30. Anything else
                // becomes a retryable invalid_response.
                if (!values.TryGetValue("code", out code) || !(code is string)
                    || !Regex.IsMatch((string)code, "^[A-HJ-NP-Z2-9]{6}$")
                    || !values.TryGetValue("received_at", out receivedRaw)
                    || !DateTime.TryParseExact(Convert.ToString(receivedRaw), "yyyy-MM-dd'T'HH:mm:ss'Z'",
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out received)
                    || !values.TryGetValue("expires_at", out expiresRaw)
                    || !DateTime.TryParseExact(Convert.ToString(expiresRaw), "yyyy-MM-dd'T'HH:mm:ss'Z'",
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out expires) || expires <= received
                    || !values.TryGetValue("retention_days", out retentionRaw)
                    || !(retentionRaw is int)
                    || (retention = (int)retentionRaw) != 30)
                    return DiagnosticResult.Failure("invalid_response", "诊断服务返回异常，请稍后重试。", true);
                return new DiagnosticResult { Success = true, Code = (string)code, ReceivedUtc = received,
                    ExpiresUtc = expires, RetentionDays = retention };
            }
            object errorCode, messageRaw;
            values.TryGetValue("error", out errorCode);
            values.TryGetValue("message", out messageRaw);
            string message = messageRaw is string ? DiagnosticPrivacy.Text((string)messageRaw) : "诊断上传失败，请检查网络或导出日志。";
            // Truncated to at most 400 characters.
            if (message.Length > 400) message = message.Substring(0, 400);
            // Only 429 and 5xx statuses are retryable, so 4xx errors such as 404 block further
            // uploads.
            bool retry = reply.Status == 429 || reply.Status == 503 || reply.Status >= 500;
            return DiagnosticResult.Failure(errorCode is string ? (string)errorCode : "server_error",
                reply.Status == 400 || reply.Status == 415 ? "上传失败，请截图联系管理员。" : message, retry);
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        catch (NullReferenceException) { }
        // Reached when the body is not JSON or lacks fields. Retry is allowed except after 400,
        // 413 or 415.
        return DiagnosticResult.Failure("invalid_response", "诊断服务返回异常，请稍后重试。",
            reply.Status != 400 && reply.Status != 413 && reply.Status != 415);
    }

    /// <summary>
    /// Records the consent an automatic upload goes out under: the trigger, the notice the user
    /// was given and whether it was granted are written to the log.
    /// </summary>
    public void UploadConsent(string trigger, string notice, string contact, bool granted)
    {
        Log.Info("diagnostics", "consent", "trigger=" + trigger + "; granted=" + granted + "; notice=" + notice);
        Consent = granted;
    }
    /// <summary>
    /// Writes the bundle's zip to a new file in the exports folder beside the diagnostic state,
    /// sets its FilePath and hands the same bundle back.
    /// </summary>
    public async Task<DiagnosticBundle> ExportAsync(DiagnosticBundle bundle)
    {
        string folder = Path.Combine(store.DirectoryPath, "exports");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "SelreRa-diagnostics-" + UtcNow().ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip");
        using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
            await stream.WriteAsync(bundle.Zip, 0, bundle.Zip.Length);
        bundle.FilePath = path;
        Log.Info("diagnostics", "exported", "bytes=" + bundle.Zip.Length);
        return bundle;
    }

    public void Cancel()
    {
        // Does nothing when no upload is running.
        if (active != null) active.Cancel();
    }
    public void Dispose()
    {
        if (disposed) return;
        // Set before cancelling so the cancelled upload's final Notify raises no event.
        disposed = true;
        Cancel();
    }
}
}
