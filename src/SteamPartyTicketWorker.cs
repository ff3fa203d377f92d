/*
 * Obtains a one-time Steam ticket for a verifying game server by running a second copy of this
 * executable, so the launcher process itself never loads the Steam library. The parent side
 * (WithTicketAsync, ExchangeAsync) checks the selected account and starts the child with its own
 * process id and the request on the command line. It then reads a length-prefixed ticket from the
 * child's standard output and passes it to the caller's exchange callback, all within a 25-second
 * deadline. The child side (Execute, Run) confirms the parent owns its pipes, loads the Steam
 * library, requests the ticket, waits for its confirming callback and writes it out. It keeps
 * Steam running until the parent closes standard input. Both sides re-check the account and
 * session key at each step, and every ticket buffer is zeroed after use.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace SelreRa
{
    /// <summary>
    /// Obtains a ticket in a child process loaded from the selected Steam installation.
    /// The parent receives the ticket over redirected pipes, so the GUI process does not
    /// load Steam's library or hold Steamworks API state.
    /// </summary>
    internal sealed class SteamPartyTicketWorker : IDisposable
    {
        /// <summary>
        /// Upper bound on a ticket in bytes. The child sizes its request buffer with it and the
        /// parent rejects any length prefix above it, so both sides enforce the same limit.
        /// </summary>
        internal const int MaximumTicketBytes = 2048;

        /// <summary>
        /// Callback id matched against each dispatched message to find the reply to the ticket
        /// request. Only a message with this id, a size of 8 and the current ticket handle is
        /// accepted.
        /// </summary>
        private const int TicketResponseCallback = 163;
        /// <summary>
        /// Written into the child's SteamAppId and SteamGameId environment variables, and compared
        /// with the app id the initialized library reports; a mismatch aborts the child.
        /// </summary>
        private const int SteamAppId = 570;
        /// <summary>
        /// Byte count allocated, zeroed and passed as the verifier identity for the ticket request.
        /// </summary>
        private const int SteamIdentitySize = 136;
        /// <summary>
        /// Value required in the second 32-bit field of the ticket response; anything else aborts
        /// the child.
        /// </summary>
        private const int Success = 1;
        /// <summary>
        /// The single message used for every parent-side failure to get or keep the ticket, so
        /// callers cannot tell the causes apart.
        /// </summary>
        private const string Unavailable = "无法获取 Steam 组队身份凭据，请检查所选客户端的登录状态。";
        /// <summary>
        /// Used only when the internal deadline, not the caller's token, ended the wait.
        /// </summary>
        private const string TimedOut = "Steam 组队验证超时，请稍后重试。";
        /// <summary>
        /// Module handle set by the constructor and released only in Dispose, after shutdown.
        /// </summary>
        private readonly IntPtr library;
        private IntPtr user;
        /// <summary>
        /// Bound in Run before Initialize, so once initialized is true this field and cancelTicket
        /// are both set for Dispose to use.
        /// </summary>
        private ActionCall shutdown;
        private CancelTicket cancelTicket;
        /// <summary>
        /// Non-zero only after a successful ticket request; Dispose cancels the ticket only in that
        /// case.
        /// </summary>
        private uint ticketHandle;
        /// <summary>
        /// Set only by a successful init call. Dispose calls cancel and shutdown only when it is
        /// true, but frees the library either way.
        /// </summary>
        private bool initialized;

        private SteamPartyTicketWorker(string libraryPath)
        {
            // A zero handle throws with the last Win32 error. Because the constructor then fails,
            // no handle exists to free.
            library = LoadLibraryEx(libraryPath, IntPtr.Zero, 0x00000800 | 0x00000100);
            if (library == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Runs the ticket child process and hands the ticket to <paramref name="exchange"/>.
        /// The ticket buffer is cleared once the exchange has finished.
        /// </summary>
        internal static Task<T> WithTicketAsync<T>(
            string steamExe, uint accountId, ulong verifierSteamId,
            Func<byte[], CancellationToken, Task<T>> exchange, CancellationToken cancellation)
        {
            // Rejects a zero account id, a verifier id that fails IsGameServerSteamId, or a null
            // callback before any process starts. The throw happens synchronously rather than as a
            // faulted task.
            if (accountId == 0 || !IsGameServerSteamId(verifierSteamId) || exchange == null)
                throw new ArgumentException("Invalid Steam party verification request.");
            // Moves the whole exchange, including the blocking account checks and the pipe read,
            // off the caller's thread. An already-cancelled token means the work never starts.
            return Task.Run(() => ExchangeAsync(steamExe, accountId,
                verifierSteamId, exchange, cancellation), cancellation);
        }

        internal static bool IsGameServerSteamId(ulong steamId)
        {
            // Example: 0x0140000000000001 gives universe 1, account type (0x014 & 15) = 4 and a
            // low half of 1, so it passes. A zero low half, or a type other than 3 or 4, fails.
            ulong universe = steamId >> 56;
            ulong accountType = (steamId >> 52) & 15;
            return universe == 1 && (steamId & uint.MaxValue) != 0 && (accountType == 3 || accountType == 4);
        }

        private static async Task<TResult> ExchangeAsync<TResult>(
            string steamExe, uint accountId, ulong verifierSteamId,
            Func<byte[], CancellationToken, Task<TResult>> exchange, CancellationToken cancellation)
        {
            // The first check returns the current session key. Later checks pass it back, so a
            // sign-out or account switch during the exchange makes them throw.
            string sessionKey = CheckSelectedAccount(steamExe, accountId, null);
            int parentProcessId;
            using (var current = Process.GetCurrentProcess())
                parentProcessId = current.Id;
            // Arguments follow the order of Execute's parameters: parent id, Steam path, account
            // id, verifier id.
            string arguments = "--steam-party-ticket-worker " +
                parentProcessId.ToString(CultureInfo.InvariantCulture) + " " +
                LauncherOperations.QuoteArgument(steamExe) + " " +
                accountId.ToString(CultureInfo.InvariantCulture) + " " +
                verifierSteamId.ToString(CultureInfo.InvariantCulture);
            // The child is this same assembly started with the worker flag. Both streams are
            // redirected because the ticket returns on output and closing input releases the
            // child.
            var startInfo = new ProcessStartInfo(typeof(SteamPartyTicketWorker).Assembly.Location, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(typeof(SteamPartyTicketWorker).Assembly.Location)
            };
            string appId = SteamAppId.ToString(CultureInfo.InvariantCulture);
            // The child inherits these variables, so the Steam library it loads initializes for
            // SteamAppId.
            startInfo.EnvironmentVariables["SteamAppId"] = appId;
            startInfo.EnvironmentVariables["SteamGameId"] = appId;
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (var process = new Process { StartInfo = startInfo })
            {
                // One 25-second budget covers the start, the read, the exchange and both
                // re-checks. Because the source is linked, caller cancellation also cancels it.
                deadline.CancelAfter(TimeSpan.FromSeconds(25));
                // Checked after arming the deadline but before the start, so no child is launched
                // for an already-cancelled request.
                cancellation.ThrowIfCancellationRequested();
                if (!ProcessLaunchPolicy.Start(startInfo, false, (unused) => process.Start(), null, false))
                    throw new InvalidOperationException(L.T(Unavailable));
                // The read may block if the child initializes Steam slowly or hangs;
                // the deadline and termination below guarantee completion.
                byte[] ticket = null;
                // Runs on its own thread because BinaryReader reads block and ignore the token;
                // the token is only checked after the bytes arrive.
                var read = Task.Run(() => ReadTicket(process.StandardOutput.BaseStream, deadline.Token));
                // A delay that ends only when the deadline token fires, giving WhenAny a way out
                // of a read that never returns.
                var bounded = Task.Delay(-1, deadline.Token);
                try
                {
                    Task ready = await Task.WhenAny(read, bounded).ConfigureAwait(false);
                    // If the delay won, the deadline is cancelled, so this throws and the catch
                    // turns it into a timeout or the caller's cancellation.
                    if (!ReferenceEquals(ready, read))
                        deadline.Token.ThrowIfCancellationRequested();
                    ticket = await read.ConfigureAwait(false);
                    deadline.Token.ThrowIfCancellationRequested();
                    CheckSelectedAccount(steamExe, accountId, sessionKey);
                    // The child should still be in its handoff loop here. An exit means it failed
                    // a check or stopped early, so the ticket is not passed on.
                    if (process.HasExited)
                        throw new InvalidOperationException(L.T(Unavailable));
                    // The callback gets the deadline token, so its own work is bounded by the same
                    // 25 seconds.
                    TResult result = await exchange(ticket, deadline.Token).ConfigureAwait(false);
                    deadline.Token.ThrowIfCancellationRequested();
                    // Repeated after the exchange, so a result obtained while the account changed
                    // or the child quit is discarded.
                    CheckSelectedAccount(steamExe, accountId, sessionKey);
                    if (process.HasExited)
                        throw new InvalidOperationException(L.T(Unavailable));
                    return result;
                }
                catch (OperationCanceledException)
                {
                    // The caller's cancellation propagates unchanged first. Only a cancellation
                    // caused by the deadline alone becomes a TimeoutException.
                    cancellation.ThrowIfCancellationRequested();
                    if (deadline.IsCancellationRequested)
                        throw new TimeoutException(L.T(TimedOut));
                    throw;
                }
                finally
                {
                    // Closing input completes the child's ReadByte task, which ends its handoff
                    // loop and lets it cancel the ticket and shut Steam down.
                    try { process.StandardInput.Close(); } catch (IOException) { }
                    try
                    {
                        // Waits 1.5 s for a clean exit, then kills the child and waits another 1.5
                        // s. The caught exceptions are ignored so cleanup never replaces the
                        // exception already in flight.
                        if (!process.WaitForExit(1500))
                        {
                            process.Kill();
                            process.WaitForExit(1500);
                        }
                    }
                    catch (InvalidOperationException) { }
                    catch (Win32Exception) { }
                    // When no ticket was taken, such as after a timeout, the read may still finish
                    // later, so the continuation wipes it then.
                    if (ticket != null)
                        Array.Clear(ticket, 0, ticket.Length);
                    else
                        ClearTicketWhenAvailable(read);
                }
            }
        }

        /// <summary>
        /// Expects a 4-byte little-endian length followed by that many bytes, matching what Run
        /// writes. Disposing the reader also closes the stream.
        /// </summary>
        private static byte[] ReadTicket(Stream input, CancellationToken cancellation)
        {
            using (var reader = new BinaryReader(input))
            {
                int length;
                try { length = reader.ReadInt32(); }
                catch (EndOfStreamException) { throw new InvalidOperationException(L.T(Unavailable)); }
                // Example: a prefix of 0 or 4000 is rejected, while 240 allocates a 240-byte
                // buffer.
                if (length <= 0 || length > MaximumTicketBytes)
                    throw new InvalidOperationException(L.T(Unavailable));
                var ticket = new byte[length];
                try
                {
                    int read = 0;
                    while (read < length)
                    {
                        // Pipe reads can return partial data, so it loops. A count of 0 means the
                        // child closed its output before sending the full ticket.
                        int count = reader.Read(ticket, read, length - read);
                        if (count == 0) throw new InvalidOperationException(L.T(Unavailable));
                        read += count;
                    }
                    // If the deadline fired during the read, the catch wipes the bytes instead of
                    // returning them.
                    cancellation.ThrowIfCancellationRequested();
                    return ticket;
                }
                catch
                {
                    // Any failure, including cancellation, zeroes the partial ticket before
                    // rethrowing.
                    Array.Clear(ticket, 0, ticket.Length);
                    throw;
                }
            }
        }

        private static void ClearTicketWhenAvailable(Task<byte[]> ticket)
        {
            // Runs once the read settles. A completed ticket is zeroed, a fault is marked handled
            // so it is not left unobserved, and a cancelled read needs nothing.
            ticket.ContinueWith((completed) =>
            {
                if (completed.Status == TaskStatus.RanToCompletion)
                    Array.Clear(completed.Result, 0, completed.Result.Length);
                else if (completed.IsFaulted)
                    completed.Exception.Handle((unused) => true);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        private static string CheckSelectedAccount(string steamExe, uint accountId, string sessionKey)
        {
            // Reads the account status again on every call. It throws unless the account is active
            // and matches, and, when a key is given, the session key is unchanged.
            var status = new WindowsLauncherSteamAccounts().Read(steamExe, false);
            if (!status.Active || status.AccountId != accountId || (sessionKey != null && status.SessionKey != sessionKey))
                throw new InvalidOperationException(L.T(Unavailable));
            return status.SessionKey;
        }

        /// <summary>
        /// Child entry point with exit codes: 0 means the ticket was written and released, 3 means
        /// bad arguments or pipes not owned by the given parent, 2 means cancellation, and 1 means
        /// any other failure, timeouts included.
        /// </summary>
        internal static int Execute(int parent, string steamExe, uint accountId, ulong verifierSteamId)
        {
            try
            {
                if (accountId == 0 || !IsGameServerSteamId(verifierSteamId) || !OwnsWorkerPipes(parent))
                    return 3;
                string libraryPath;
                // The owner is created before any Steam work. Its EnsureAlive runs before the
                // library loads and inside every later check.
                using (var owner = new WorkerOwner(parent))
                {
                    string sessionKey = CheckSelectedAccount(steamExe, accountId, null);
                    // Only the path returned by ValidateUpdate is loaded.
                    libraryPath = LauncherOperations.ValidateUpdate(steamExe);
                    owner.EnsureAlive();
                    using (var worker = new SteamPartyTicketWorker(libraryPath))
                    using (Stream input = Console.OpenStandardInput())
                    {
                        // Completes when the parent writes a byte or closes input, where ReadByte
                        // returns -1. Run treats that completion as release.
                        Task<int> released = Task.Run(() => input.ReadByte());
                        // The expected id is the constant plus the account id. Every check in Run
                        // compares it with the signed-in user's id.
                        worker.Run(verifierSteamId, 76561197960265728UL + accountId, released,
                            () =>
                            {
                                // Re-check that the parent is still alive and that the
                                // selected account and its session are unchanged.
                                owner.EnsureAlive();
                                CheckSelectedAccount(steamExe, accountId, sessionKey);
                            });
                    }
                }
                return 0;
            }
            catch (OperationCanceledException) { return 2; }
            catch (Exception exception)
            {
                // Logs only the exception type name, so no message text or ticket data reaches the
                // log.
                Log.Info("party", "steam_ticket_unavailable", exception.GetType().Name);
                return 1;
            }
        }

        private static bool OwnsWorkerPipes(int parent)
        {
            // Requires a positive parent id, both streams redirected, and a real parent process id
            // equal to the argument.
            if (parent <= 0 || !Console.IsInputRedirected || !Console.IsOutputRedirected)
                return false;
            using (var current = Process.GetCurrentProcess())
            {
                ProcessBasicInformation information;
                int returnedLength;
                int size = Marshal.SizeOf(typeof(ProcessBasicInformation));
                // Info class 0 fills ProcessBasicInformation, a status of 0 means success, and
                // returnedLength must cover the whole struct before the parent id is trusted.
                return NtQueryInformationProcess(current.Handle, 0, out information, size, out returnedLength) == 0 &&
                    returnedLength >= size && information.ParentProcessId.ToInt64() == parent;
            }
        }

        /// <summary>
        /// All fields are pointer-sized and declared in order, so the layout matches the native one
        /// on 32-bit and 64-bit; only ParentProcessId is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            internal IntPtr ExitStatus;
            internal IntPtr Peb;
            internal IntPtr AffinityMask;
            internal IntPtr BasePriority;
            internal IntPtr ProcessId;
            internal IntPtr ParentProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(
            IntPtr process, int infoClass, out ProcessBasicInformation information,
            int length, out int returnedLength);

        /// <summary>
        /// Requests a ticket for the verifier, writes it to standard output and keeps
        /// Steam alive until the parent releases the worker or the handoff times out.
        /// </summary>
        private void Run(
            ulong verifierSteamId, ulong expectedSteamId, Task<int> released, Action checkOwner)
        {
            // Every entry point is bound before Initialize, so a missing export fails before Steam
            // starts. The shutdown and cancel entry points go into fields for Dispose.
            shutdown = Bind<ActionCall>("SteamAPI_Shutdown");
            ActionCall manualDispatchInit = Bind<ActionCall>("SteamAPI_ManualDispatch_Init");
            GetPipe getPipe = Bind<GetPipe>("SteamAPI_GetHSteamPipe");
            PipeCall runFrame = Bind<PipeCall>("SteamAPI_ManualDispatch_RunFrame");
            NextCallback nextCallback = Bind<NextCallback>("SteamAPI_ManualDispatch_GetNextCallback");
            PipeCall freeCallback = Bind<PipeCall>("SteamAPI_ManualDispatch_FreeLastCallback");
            GetInterface getUser = Bind<GetInterface>("SteamAPI_SteamUser_v023");
            GetInterface getUtils = Bind<GetInterface>("SteamAPI_SteamUtils_v010");
            GetAppId appId = Bind<GetAppId>("SteamAPI_ISteamUtils_GetAppID");
            GetSteamId getSteamId = Bind<GetSteamId>("SteamAPI_ISteamUser_GetSteamID");
            SetRemoteSteamId setTarget = Bind<SetRemoteSteamId>("SteamAPI_SteamNetworkingIdentity_SetSteamID64");
            LoggedOn loggedOn = Bind<LoggedOn>("SteamAPI_ISteamUser_BLoggedOn");
            GetTicket getTicket = Bind<GetTicket>("SteamAPI_ISteamUser_GetAuthSessionTicket");
            cancelTicket = Bind<CancelTicket>("SteamAPI_ISteamUser_CancelAuthTicket");
            if (released.IsCompleted) return;
            checkOwner();
            Initialize();
            // With manual dispatch, callbacks arrive only through the runFrame and nextCallback
            // loop below.
            manualDispatchInit();
            user = getUser();
            IntPtr utils = getUtils();
            int pipe = getPipe();
            if (user == IntPtr.Zero || utils == IntPtr.Zero || pipe == 0 ||
                appId(utils) != SteamAppId)
                throw new InvalidOperationException();
            // This buffer receives the ticket bytes, while identity holds the verifier identity.
            var ticket = new byte[MaximumTicketBytes];
            IntPtr identity = Marshal.AllocHGlobal(SteamIdentitySize);
            try
            {
                // Close the first CreateProcess-to-first-request race: if the parent gave
                // up while this worker was starting, exit without requesting a ticket.
                // Parent death while the request is still running is covered below.
                if (released.IsCompleted) return;
                checkOwner();
                if (!loggedOn(user) || getSteamId(user) != expectedSteamId)
                    throw new InvalidOperationException();
                // Zeroes the unmanaged block before setting the verifier id, so no leftover heap
                // bytes are sent.
                Marshal.Copy(new byte[SteamIdentitySize], 0, identity, SteamIdentitySize);
                setTarget(identity, verifierSteamId);
                uint length;
                ticketHandle = getTicket(user, ticket, ticket.Length, out length, identity);
                // The reported length must be non-zero and fit the buffer before it is used to
                // write the ticket.
                if (ticketHandle == 0 || length == 0 || length > (uint)ticket.Length)
                    throw new InvalidOperationException();
                var wait = Stopwatch.StartNew();
                bool acquired = false;
                // Polls every 100 ms for up to 8 s. Each pass re-checks the owner and user, runs a
                // frame and drains every queued callback.
                while (!released.IsCompleted && wait.ElapsedMilliseconds < 8000)
                {
                    checkOwner();
                    if (!loggedOn(user) || getSteamId(user) != expectedSteamId)
                        throw new InvalidOperationException();
                    runFrame(pipe);
                    SteamCallbackMessage message;
                    while (nextCallback(pipe, out message))
                    {
                        try
                        {
                            // ReadInt32 yields a signed value, so the handle is compared bit for
                            // bit through an unchecked cast.
                            if (message.Callback != TicketResponseCallback || message.Size != 8 ||
                                message.Data == IntPtr.Zero ||
                                Marshal.ReadInt32(message.Data) != unchecked((int)ticketHandle))
                                continue;
                            if (Marshal.ReadInt32(message.Data, 4) != Success)
                                throw new InvalidOperationException();
                            acquired = true;
                        }
                        finally { freeCallback(pipe); }
                    }
                    if (acquired) break;
                    Thread.Sleep(100);
                }
                // Release wins over success: the child exits quietly without writing anything.
                if (released.IsCompleted) return;
                if (!acquired) throw new TimeoutException();
                checkOwner();
                if (!loggedOn(user) || getSteamId(user) != expectedSteamId)
                    throw new InvalidOperationException();
                using (var output = new BinaryWriter(Console.OpenStandardOutput()))
                {
                    // The length prefix and bytes match ReadTicket. Flushing lets the parent's
                    // read complete while this process stays alive.
                    output.Write(unchecked((int)length));
                    output.Write(ticket, 0, unchecked((int)length));
                    output.Flush();
                }
            }
            finally
            {
                // The ticket buffer is zeroed and the identity block freed whether or not the
                // write succeeded.
                Array.Clear(ticket, 0, ticket.Length);
                Marshal.FreeHGlobal(identity);
            }
            // Keep Steam alive while the parent uses the ticket. Stop when the parent
            // releases the worker, the owner or account check fails, or 25 s have passed.
            var handoff = Stopwatch.StartNew();
            // The 25-second limit matches the parent's deadline, so neither side waits past the
            // other.
            while (!released.IsCompleted && handoff.ElapsedMilliseconds < 25000)
            {
                checkOwner();
                if (!loggedOn(user) || getSteamId(user) != expectedSteamId)
                    throw new InvalidOperationException();
                Thread.Sleep(150);
            }
        }

        private void Initialize()
        {
            // Prefers the flat initializer, where 0 means success and any error text goes into a
            // 1024-byte buffer that is discarded. Otherwise it uses InitSafe if exported, then
            // Init.
            if (GetProcAddress(library, "SteamAPI_InitFlat") == IntPtr.Zero)
            {
                string name = GetProcAddress(library, "SteamAPI_InitSafe") != IntPtr.Zero ?
                    "SteamAPI_InitSafe" : "SteamAPI_Init";
                initialized = Bind<InitSafe>(name)();
            }
            else
            {
                const int CapacityBytes = 1024;
                IntPtr message = Marshal.AllocHGlobal(CapacityBytes);
                try { initialized = Bind<InitFlat>("SteamAPI_InitFlat")(message) == 0; }
                finally { Marshal.FreeHGlobal(message); }
            }
            if (!initialized) throw new InvalidOperationException();
        }

        private T Bind<T>(string name) where T : class
        {
            IntPtr address = GetProcAddress(library, name);
            // A missing export throws, so no delegate is ever built from a null address.
            if (address == IntPtr.Zero) throw new InvalidOperationException();
            return (T)(object)Marshal.GetDelegateForFunctionPointer(address, typeof(T));
        }

        public void Dispose()
        {
            try
            {
                // The nested finally blocks free the library even if canceling the ticket or
                // shutdown throws.
                if (!initialized) return;
                try { if (ticketHandle != 0) cancelTicket(user, ticketHandle); }
                finally { shutdown(); }
            }
            finally { FreeLibrary(library); }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ActionCall();

        /// <summary>
        /// Native bool returns are marshaled as one byte.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private delegate bool InitSafe();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int InitFlat(IntPtr error);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void PipeCall(int pipe);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetPipe();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private delegate bool NextCallback(int pipe, out SteamCallbackMessage message);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetInterface();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetAppId(IntPtr utils);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ulong GetSteamId(IntPtr user);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SetRemoteSteamId(IntPtr identity, ulong steamId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private delegate bool LoggedOn(IntPtr user);

        /// <summary>
        /// Marked Out so the native writes into the array are copied back to managed code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint GetTicket(IntPtr user, [Out] byte[] ticket, int capacity,
            out uint length, IntPtr remoteIdentity);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void CancelTicket(IntPtr user, uint ticket);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

        /// <summary>
        /// Export names are looked up as narrow strings, hence the ANSI charset.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr library, string export);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr library);
    }
}
