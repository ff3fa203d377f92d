/*
 * Uploads a diagnostic bundle as a two-part multipart POST, and keeps a small state file in each
 * directory that gates and records those uploads. HttpDiagnosticTransport builds the body from the
 * bundle's metadata JSON and zip bytes, streams it in chunks while reporting progress, and turns
 * the reply's status, body and Retry-After header into a DiagnosticReply. DiagnosticStore runs
 * every read and change of its state under a named mutex derived from the full directory path. It
 * repairs the loaded record, passes it to a mutation, then saves it back. Callers use Reserve
 * before an upload and Backoff or Success afterwards, and each of these is its own locked
 * read-modify-write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SelreRa
{
    /// <summary>
    /// The start. A command-line mode the launcher starts itself with is served by its own code and
    /// never loads a WPF class; anything else opens the window through StartWindow.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "";
            // The browser sign-in return: a second launcher process started from the cymetix:// link.
            if (mode.StartsWith("cymetix://", StringComparison.OrdinalIgnoreCase)) return SteamBrowserReturn.Handle(mode);
            // Map and Steam helper workers the launcher starts as its own children (LauncherOperations,
            // SteamPartyTicketWorker); malformed arguments end with 3.
            if (mode == "--update-worker" || mode == "--import-workshop-worker" || mode == "--steam-party-ticket-worker") return RunWorker(args);
            // The self-update helper: a copy of the launcher that swaps in a new release, or
            // finishes one a restart left unfinished.
            if (mode == "--apply-launcher-update" || mode == "--recover-launcher-update") return RunUpdateHelper(args);
            return StartWindow(args);
        }

        /// <summary>
        /// Exits with RunHelper's code (0 healthy, 1 failed or rolled back, 3 busy or aborted); a
        /// failure before the helper could start its transaction also gives 1.
        /// </summary>
        static int RunUpdateHelper(string[] args)
        {
            try { return new SelfUpdateInstaller(UpdateDeployment.Current).RunHelper(args[1], args[2], args[0] == "--recover-launcher-update"); }
            catch (Exception ex) { Log.Write("Self-update helper: " + ex); return 1; }
        }

        /// <summary>
        /// What SelfUpdateInstaller.Startup said about this start (including the
        /// --updated-launcher and --rolled-back-launcher restarts), for the main window: its
        /// SkipIdentity is the release not to offer, and the window reports Healthy with it once
        /// it works. UpdateError is the code of a failed Startup, shown as the updater's
        /// initialization error.
        /// </summary>
        internal static UpdateStartup UpdateStart = new UpdateStartup();
        internal static string UpdateError;

        static int RunWorker(string[] args)
        {
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            int parent; uint account; ulong verifier;
            if (args[0] == "--steam-party-ticket-worker")
                return args.Length == 5 && int.TryParse(args[1], System.Globalization.NumberStyles.None, invariant, out parent)
                    && uint.TryParse(args[3], System.Globalization.NumberStyles.None, invariant, out account)
                    && ulong.TryParse(args[4], System.Globalization.NumberStyles.None, invariant, out verifier)
                    ? SteamPartyTicketWorker.Execute(parent, args[2], account, verifier) : 3;
            bool import = args[0] == "--import-workshop-worker";
            if (args.Length != (import ? 6 : 5) || !int.TryParse(args[2], System.Globalization.NumberStyles.None, invariant, out parent)) return 3;
            return import ? NativeWorkshopWorker.ExecuteImport(args[1], parent, args[3], args[4], args[5])
                : NativeWorkshopWorker.Execute(args[1], parent, args[3], args[4]);
        }

        /// <summary>The window start, kept out of Main so a command-line mode never loads a window class.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static int StartWindow(string[] args)
        {
            Preferences preferences;
            try { preferences = Preferences.Load(Preferences.FilePath); }
            catch (Exception ex) { Log.Write("首选项读取失败: " + ex.Message); preferences = new Preferences(); }
            L.Configure(preferences.Language);
            // Errors follow the updater's own start: a SelfUpdateError gives its code, anything
            // else CHECK_NETWORK.
            try { SelfUpdateInstaller installer = new SelfUpdateInstaller(UpdateDeployment.Current); UpdateStart = installer.Startup(args); installer.StartRecovery(UpdateStart); }
            catch (Exception ex) { UpdateError = ex is SelfUpdateError ? ((SelfUpdateError)ex).Code : "CHECK_NETWORK"; Log.Write("Self-update startup: " + ex); }
            return OpenWindow(preferences, args);
        }

        /// <summary>The window itself, apart from the updater's start so that start runs even where WPF cannot load (Mono).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static int OpenWindow(Preferences preferences, string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // HandyControl is served from the embedded copy and the WPF application made before any
            // window or style asks for them.
            ModernControls.Initialize();
            ModernControls.ReduceMotion = preferences.ReduceMotion;
            using (MainForm form = new MainForm(preferences, false, UpdateStart.SkipIdentity, UpdateError))
            {
                // Before the first Shown, which is where the shell window is made.
                form.EnableModernShell(QueryIntegration(args));
                System.Windows.Forms.Application.Run(form);
            }
            return 0;
        }

        /// <summary>
        /// The records workspace's documented-integration flag, not its demo flag: --query-live or
        /// --query-integration, wherever it stands; without either WorkspaceQueryDeployment.IntegrationPreview.
        /// </summary>
        internal static bool QueryIntegration(string[] args)
        {
            bool? query = null;
            foreach (string argument in args) query = query ?? WorkspaceQueryDeployment.ExplicitIntegration(argument);
            return query ?? WorkspaceQueryDeployment.IntegrationPreview;
        }

        /// <summary>
        /// The address a SELRERA_* setting names in place of the shipped one: the shipped address
        /// without the setting, else only plain http on loopback (a stand-in on this machine);
        /// anything else is refused.
        /// </summary>
        internal static Uri Setting(string name, string shipped)
        {
            var address = new Uri(Environment.GetEnvironmentVariable(name) ?? shipped);
            if (address.AbsoluteUri != new Uri(shipped).AbsoluteUri && (!address.IsLoopback || address.Scheme != "http"))
                throw new ArgumentException("Unexpected " + name + " address.");
            return address;
        }
    }

    public sealed class HttpDiagnosticTransport : IDiagnosticTransport
    {
        public const string Endpoint = "https://log.launcher.example/api/v1/diag/bundles";
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        private readonly Uri endpoint;
        private readonly int deadlineMilliseconds;
        /// <summary>
        /// The SELRERA_DIAGNOSTICS_URL setting points a run at a diagnostics service on this machine
        /// (plain http on loopback, such as the stand-in); without it the fixed endpoint is used.
        /// </summary>
        public HttpDiagnosticTransport() : this(new Uri(Environment.GetEnvironmentVariable("SELRERA_DIAGNOSTICS_URL") ?? Endpoint), 120 * 1000) { }
        public HttpDiagnosticTransport(Uri address, int totalMilliseconds)
        {
            // Accepts the fixed endpoint exactly; any other address must be plain http on
            // loopback, and everything else is refused before a request can be built.
            if (address.AbsoluteUri != Endpoint && (!address.IsLoopback || address.Scheme != "http"))
                throw new ArgumentException("Unexpected diagnostic endpoint.");
            // The deadline for the whole upload must lie between 100 ms and 120 s, and the
            // parameterless constructor uses the upper bound.
            if (totalMilliseconds < 100 || totalMilliseconds > 120000)
                throw new ArgumentException("Invalid diagnostic deadline.");
            endpoint = address;
            deadlineMilliseconds = totalMilliseconds;
        }
        public System.Threading.Tasks.Task<DiagnosticReply> SendAsync(
            DiagnosticBundle bundle, IProgress<int> progress, System.Threading.CancellationToken token)
        {
            // Runs the blocking upload on the thread pool; if the token is already cancelled when
            // the work is scheduled, the task comes back cancelled without calling Send.
            return System.Threading.Tasks.Task.Run(() => Send(bundle, progress, token), token);
        }
        private DiagnosticReply Send(DiagnosticBundle bundle, IProgress<int> progress,
            System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            string boundary = "SelreRaDiag" + Guid.NewGuid().ToString("N");
            // head holds the opening boundary, the meta part with its JSON, and the headers of the
            // file part; the zip bytes follow it directly and tail closes the body.
            byte[] head = Utf8.GetBytes("--" + boundary +
                "\r\nContent-Disposition: form-data; name=\"meta\"\r\nContent-Type: application/json; charset=utf-8\r\n\r\n" +
                bundle.MetaJson + "\r\n--" + boundary +
                "\r\nContent-Disposition: form-data; name=\"bundle\"; filename=\"diag.zip\"\r\nContent-Type: application/zip\r\n\r\n");
            byte[] tail = Utf8.GetBytes("\r\n--" + boundary + "--\r\n");
            // The exact body size is needed because ContentLength is sent up front while write
            // buffering is off. Example: a 300-byte head, a 1,000,000-byte zip and a 60-byte tail
            // give 1,000,360.
            long length = head.Length + bundle.Zip.Length + tail.Length;
            // Limits are 8 KiB of meta JSON, 8 MiB of zip and 9 MiB for the whole body, all
            // checked before any connection is opened.
            if (Utf8.GetByteCount(bundle.MetaJson) > 8192 || bundle.Zip.Length > 8388608 || length > 9437184)
                throw new IOException("Diagnostic request is too large.");
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(endpoint);
            request.Method = "POST"; request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.UserAgent = "SelreRaLauncher/" + bundle.Version; request.Accept = "application/json";
            // Redirects are not followed, so the body only ever goes to the checked endpoint.
            request.ContentLength = length; request.AllowAutoRedirect = false;
            // The 15 s timeouts bound each single blocking call, while the timer below bounds the
            // whole exchange.
            request.AllowWriteStreamBuffering = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.KeepAlive = false;
            request.ServicePoint.Expect100Continue = false;
            bool expired = false;
            // Cancellation and the deadline timer both abort the request, which makes a blocked
            // read or write fail; expired records which of the two fired.
            using (token.Register(request.Abort))
            using (var timer = new System.Threading.Timer(delegate { expired = true; request.Abort(); }, null, deadlineMilliseconds, Timeout.Infinite))
            {
                // An abort from the token or the timer surfaces as a WebException, IOException or
                // ObjectDisposedException. Cancellation wins first, then an expired deadline
                // becomes a TimeoutException, and any other failure is rethrown unchanged.
                try
                {
                    using (var requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(head, 0, head.Length);
                        // Writes the zip in 16 KiB slices and checks for cancellation between
                        // them.
                        for (int offset = 0; offset < bundle.Zip.Length; offset += 16384)
                        {
                            token.ThrowIfCancellationRequested();
                            int count = Math.Min(16384, bundle.Zip.Length - offset);
                            requestStream.Write(bundle.Zip, offset, count);
                            // Reports the percentage of the body written so far, held at 99 until
                            // a response arrives. Example: head 300, offset 0, count 16384 and
                            // length 1,000,360 give 16684*100/1,000,360 = 1.
                            if (progress != null) progress.Report(Math.Min(99, (int)((head.Length + offset + count) * 100L / length)));
                        }
                        requestStream.Write(tail, 0, tail.Length);
                    }
                    System.Net.HttpWebResponse response;
                    // Error statuses arrive as a WebException; when it carries a response, that
                    // response is read like a success so the caller still sees the status and
                    // body.
                    try { response = (System.Net.HttpWebResponse)request.GetResponse(); }
                    catch (System.Net.WebException ex)
                    {
                        response = ex.Response as System.Net.HttpWebResponse;
                        if (response == null) throw;
                    }
                    using (response)
                    using (var memory = new MemoryStream())
                    using (var stream = response.GetResponseStream())
                    {
                        byte[] chunk = new byte[4096];
                        int bytes;
                        while ((bytes = stream.Read(chunk, 0, chunk.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            // Caps the buffered reply at 64 KiB, checked before each chunk is
                            // appended.
                            if (memory.Length + bytes > 65536) throw new IOException("Diagnostic response is too large.");
                            memory.Write(chunk, 0, bytes);
                        }
                        byte[] data = memory.ToArray();
                        int retry = RetrySeconds(response.Headers["Retry-After"]);
                        // The decoder throws on invalid UTF-8 instead of substituting characters;
                        // RetryAfterSeconds is 0 when the header is absent.
                        return new DiagnosticReply { Status = (int)response.StatusCode, Body = new UTF8Encoding(false, true).GetString(data), RetryAfterSeconds = retry };
                    }
                }
                catch (System.Net.WebException) { token.ThrowIfCancellationRequested(); if (expired) throw new TimeoutException("Diagnostic upload timed out."); throw; }
                catch (IOException) { token.ThrowIfCancellationRequested(); if (expired) throw new TimeoutException("Diagnostic upload timed out."); throw; }
                catch (ObjectDisposedException) { token.ThrowIfCancellationRequested(); if (expired) throw new TimeoutException("Diagnostic upload timed out."); throw; }
            }
        }
        /// <summary>
        /// Reads Retry-After either as whole seconds or as a date and clamps the result to 0
        /// through 86400; a missing or unparsable value gives 0. Example: a date 90.2 s ahead
        /// rounds up to 91.
        /// </summary>
        public static int RetrySeconds(string value)
        {
            int seconds;
            // NumberStyles.None accepts only bare digits, so anything with a sign or whitespace
            // falls through to the date parse.
            if (int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out seconds))
                return Math.Max(0, Math.Min(86400, seconds));
            DateTimeOffset date;
            if (DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out date))
                return (int)Math.Max(0, Math.Min(86400, Math.Ceiling((date.UtcDateTime - DateTime.UtcNow).TotalSeconds)));
            return 0;
        }
    }

    /// <summary>
    /// One accepted upload as kept on disk: its code, the trigger label, and the received and
    /// expiry times.
    /// </summary>
    public sealed class DiagnosticReport { public string Code, Trigger; public DateTime ReceivedUtc, ExpiresUtc; }
    /// <summary>
    /// The persisted record. RetryUtc is the earliest time the next upload may be reserved, and
    /// Reports are kept newest first, at most five.
    /// </summary>
    public sealed class DiagnosticState { public string MachineId; public DateTime RetryUtc; public List<DiagnosticReport> Reports = new List<DiagnosticReport>(); }
    public sealed class DiagnosticStore
    {
        private readonly string directory, path, mutexName;
        public string DirectoryPath { get { return directory; } }
        public DiagnosticStore(string dataDirectory)
        {
            directory = Path.GetFullPath(dataDirectory);
            path = Path.Combine(directory, "diagnostics-state.json");
            // The lock name depends on the upper-cased full path, so stores opened on the same
            // directory through different casing or relative forms share one mutex; the Global
            // prefix makes it span sessions.
            mutexName = @"Global\SelreRaDiagnostics_" + UpdateManifestVerifier.Hash(System.Text.Encoding.UTF8.GetBytes(directory.ToUpperInvariant()));
        }
        private DiagnosticState Access(Action<DiagnosticState> mutate)
        {
            // Inherited rules are disabled and only the current user and LocalSystem are granted
            // access; the ACL applies when this call creates the mutex.
            var security = new System.Security.AccessControl.MutexSecurity();
            security.SetAccessRuleProtection(true, false);
            // Mono has no Windows account identity, so off Windows the mutex gets no rules.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
            security.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User,
                System.Security.AccessControl.MutexRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            security.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                System.Security.AccessControl.MutexRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            }
            bool created, owned;
            using (var mutex = new Mutex(false, mutexName, out created, security))
            {
                owned = false;
                try
                {
                    // Waits at most one second. An abandoned mutex still counts as acquired, since
                    // the state below is repaired on load anyway.
                    try { owned = mutex.WaitOne(1000); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new IOException("Diagnostic state is busy.");
                    UpdateFiles.PrivateDirectory(directory); UpdateFiles.NoReparse(path);
                    DiagnosticState state = null;
                    try
                    {
                        // A missing or oversized file, or an ArgumentException or
                        // InvalidOperationException while reading, leaves state null and starts a
                        // fresh record.
                        if (File.Exists(path) && new FileInfo(path).Length <= 16384) state = UpdateFiles.ReadJson<DiagnosticState>(path);
                    }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                    // A record without a D-format GUID MachineId is discarded whole, including its
                    // reports and rate limit, and gets a new random id.
                    Guid id; if (state == null || !Guid.TryParseExact(state.MachineId, "D", out id)) state = new DiagnosticState { MachineId = Guid.NewGuid().ToString("D") };
                    if (state.Reports == null) state.Reports = new List<DiagnosticReport>();
                    // Keeps only reports whose code is six characters from this set, which
                    // excludes I, O, 0 and 1, then cuts the list to its first five.
                    state.Reports.RemoveAll(r => r == null || !Regex.IsMatch(r.Code ?? "", "^[A-HJ-NP-Z2-9]{6}$"));
                    if (state.Reports.Count > 5) state.Reports.RemoveRange(5, state.Reports.Count - 5);
                    foreach (DiagnosticReport report in state.Reports)
                    {
                        // Any trigger that fails the pattern, including one saved by Success, is
                        // replaced with unknown on the next load.
                        if (!Regex.IsMatch(report.Trigger ?? "", "^[a-z0-9_]{1,32}$")) report.Trigger = "unknown";
                    }
                    // Caps a far-future RetryUtc at one day from now, so a bad file cannot block
                    // uploads for longer than that.
                    if (state.RetryUtc > DateTime.UtcNow.AddDays(1)) state.RetryUtc = DateTime.UtcNow.AddDays(1);
                    // The mutation runs inside the lock, and the list is trimmed again afterwards
                    // because Success inserts at the front.
                    if (mutate != null) mutate(state);
                    if (state.Reports.Count > 5) state.Reports.RemoveRange(5, state.Reports.Count - 5);
                    // Every access saves, even Read, so the repairs above are written back.
                    Save(state); return state;
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }
        private void Save(DiagnosticState state)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(state));
            if (bytes.Length > 16384) throw new IOException("Diagnostic metadata exceeds its storage limit.");
            // Writes to a sibling temporary file and then swaps it in, so the state file is
            // replaced whole; the finally removes the temporary if any step failed.
            string temporary = path + ".tmp";
            UpdateFiles.NoReparse(temporary);
            try
            {
                using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) stream.Write(bytes, 0, bytes.Length);
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        public DiagnosticState Read() { return Access(null); }
        public void Reserve(DateTime now)
        {
            Access(delegate(DiagnosticState state)
            {
                // Refuses while an earlier reservation or backoff is still in force; otherwise it
                // blocks the next reservation for 10 s.
                if (now < state.RetryUtc) throw new InvalidOperationException("Diagnostic upload is rate limited.");
                state.RetryUtc = now.AddSeconds(10);
            });
        }
        public void Backoff(int seconds, DateTime now)
        {
            Access(delegate(DiagnosticState state)
            {
                // Clamps the wait to between 10 s and one day and only ever extends RetryUtc.
                // Example: seconds 3 gives now plus 10 s, and a RetryUtc already later than that
                // is left unchanged.
                DateTime until = now.AddSeconds(Math.Max(10, Math.Min(86400, seconds)));
                if (state.RetryUtc < until) state.RetryUtc = until;
            });
        }
        public void Success(DiagnosticResult result, string trigger)
        {
            Access(delegate(DiagnosticState state)
            {
                // The newest report goes first, and Access then drops anything past five.
                state.Reports.Insert(0, new DiagnosticReport { Code = result.Code, ReceivedUtc = result.ReceivedUtc, ExpiresUtc = result.ExpiresUtc, Trigger = trigger });
            });
        }
    }
}
