/*
 * Finds the one Dota 2 process in the launcher's session whose image is the selected
 * installation's dota2.exe, and records its pid, session, creation time and image path. Every
 * later action reopens the process and checks that identity again. SendKey and ExecuteRequest
 * bring the largest visible game window to the foreground and wait until no modifier key is held.
 * They then inject keyboard events with SendInput and stop as soon as focus or the process
 * changes. MissingReceiptLog reports whether a given log file has been written since that process
 * started.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace SelreRa
{
    // Sends verified commands to a user-started Dota 2 process.
    sealed class WindowsGameControlInput : IGameControlInput, IGameConsoleInput, IGameControlLogState
    {
        /// <summary>
        /// Identity captured by Find. Matches requires all four to agree with a freshly opened
        /// handle, so a reused pid that now belongs to a new process is rejected.
        /// </summary>
        readonly int id;
        readonly int session;
        readonly long created;
        readonly string image;

        WindowsGameControlInput(int pid, int gameSession, long creation, string path)
        {
            id = pid;
            session = gameSession;
            created = creation;
            image = path;
        }

        /// <summary>
        /// Null is never the same process; image paths are compared ignoring case.
        /// </summary>
        internal bool SameProcess(WindowsGameControlInput other)
        {
            return other != null && id == other.id
                && session == other.session
                && created == other.created
                && string.Equals(image, other.image, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true only when the stored process still matches, is responding, and the file is
        /// missing or was last written before the process was created. IO, access, Win32 and
        /// argument errors all report false, so a failed check never reads as a missing log.
        /// </summary>
        public bool MissingReceiptLog(string path)
        {
            try
            {
                using (VerifiedProcessHandle process = VerifiedProcessHandle.Open(id, false))
                {
                    if (!Matches(process)) return false;
                }
                using (System.Diagnostics.Process current = System.Diagnostics.Process.GetProcessById(id))
                {
                    if (!current.Responding) return false;
                }
                // created is a FILETIME value, so a log left by an earlier run of the game counts
                // as missing.
                return !System.IO.File.Exists(path) || System.IO.File.GetLastWriteTimeUtc(path) < DateTime.FromFileTimeUtc(created);
            }
            catch (System.IO.IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.ComponentModel.Win32Exception) { return false; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Returns null when no matching process runs in this session. Throws, rather than picking
        /// one, when two are found or when a process runs from another directory.
        /// </summary>
        public static IGameControlInput Find(Installation installation)
        {
            string expected = System.IO.Path.GetFullPath(System.IO.Path.Combine(installation.DotaDirectory, "game", "bin", "win64", "dota2.exe"));
            WindowsGameControlInput game = null;
            using (System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess())
            {
                foreach (int pid in new WindowsGameProcesses("", false).LiveIds())
                {
                    using (VerifiedProcessHandle process = VerifiedProcessHandle.Open(pid, false))
                    {
                        // Processes in other logon sessions are skipped, so another user's game
                        // neither matches nor raises an error.
                        if (!process.IsInSession(current.SessionId)) continue;
                        string actual = process.ImagePath;
                        // A mismatch aborts the whole search instead of skipping that process; the
                        // log records raw and canonical forms of both paths.
                        if (!InstallationPath.Same(actual, expected))
                        {
                            Log.Info("installation", "running_image_mismatch", "pid=" + pid
                                + "; client=" + installation.SteamExe + "; expected=" + expected
                                + "; actual=" + actual + "; canonicalExpected=" + InstallationPath.Canonical(expected)
                                + "; canonicalActual=" + InstallationPath.Canonical(actual));
                            throw new InvalidOperationException("运行中的 Dota 2 与当前客户端的安装目录不一致，请使用对应客户端重试。");
                        }
                        if (game != null) throw new InvalidOperationException("检测到多个 Dota 2 进程，请确认游戏状态后重试。");
                        // The path read from the process is stored, not expected, so later Matches
                        // calls compare the same kind of value.
                        game = new WindowsGameControlInput(pid, current.SessionId, process.CreationTime, actual);
                    }
                }
            }
            return game;
        }

        /// <summary>
        /// IsAlive is read last. A Win32 failure while the process is still alive propagates; once
        /// the process has exited, the failure just means no match.
        /// </summary>
        bool Matches(VerifiedProcessHandle process)
        {
            try
            {
                return process.IsInSession(session)
                    && process.CreationTime == created
                    && string.Equals(process.ImagePath, image, StringComparison.OrdinalIgnoreCase)
                    && process.IsAlive;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                if (process.IsAlive) throw;
                return false;
            }
        }

        /// <summary>
        /// Keeps this pid's visible window with the largest area. For example, a 1920x1080 window
        /// (2073600) beats an 800x600 one (480000), and negative widths or heights count as zero.
        /// Throws GameWindowPendingException while the process has no visible window.
        /// </summary>
        IntPtr FindWindow()
        {
            IntPtr found = IntPtr.Zero;
            long largest = 0;
            EnumWindow callback = (candidate, parameter) =>
            {
                uint processId;
                GetWindowThreadProcessId(candidate, out processId);
                if (processId == id && IsWindowVisible(candidate)
                    && GetWindowRect(candidate, out WindowRect area))
                {
                    long size = (long)Math.Max(0, area.right - area.left)
                        * Math.Max(0, area.bottom - area.top);
                    if (size > largest)
                    {
                        largest = size;
                        found = candidate;
                    }
                }
                return true;
            };
            EnumWindows(callback, IntPtr.Zero);
            if (found == IntPtr.Zero) throw new GameWindowPendingException();
            return found;
        }

        public void EnsureWindow()
        {
            using (VerifiedProcessHandle process = VerifiedProcessHandle.Open(id, false))
            {
                if (!Matches(process)) throw new InvalidOperationException("Dota 2 进程已变化，请重新点击启动。");
                FindWindow();
            }
        }

        /// <summary>
        /// Opens a new handle on every read. Win32 error 87 yields false; other errors propagate.
        /// </summary>
        public bool IsAlive
        {
            get
            {
                try
                {
                    using (VerifiedProcessHandle process = VerifiedProcessHandle.Open(id, false))
                        return Matches(process);
                }
                catch (System.ComponentModel.Win32Exception error)
                {
                    if (error.NativeErrorCode == 87) return false;
                    throw;
                }
            }
        }

        /// <summary>
        /// The order is identity, integrity, window, focus, then one last foreground and identity
        /// check just before injecting, so no key goes to another application.
        /// </summary>
        public void SendKey(int virtualKey, System.Threading.CancellationToken token)
        {
            using (VerifiedProcessHandle process = VerifiedProcessHandle.Open(id, false))
            {
                if (!Matches(process))
                    throw new InvalidOperationException("Dota 2 进程已变化，请重新点击启动。");
                int ourIntegrity = ProcessSecurity.CurrentIntegrity;
                int gameIntegrity = process.IntegrityLevel;
                // Windows does not deliver input to a process with higher integrity, so this fails
                // early with a clear message instead.
                if (ProcessSecurity.InputRequiresElevation(ourIntegrity, gameIntegrity))
                {
                    Log.Info("launch", "input_integrity_mismatch", "pid=" + id
                        + "; launcherIntegrity=" + ourIntegrity + "; gameIntegrity=" + gameIntegrity);
                    throw new InvalidOperationException("Dota 2 的运行权限高于启动器，Windows 已阻止控制。请以相同权限运行启动器，或正常权限重启游戏后重试。");
                }
                IntPtr window = FindWindow();
                // Command 9 restores a minimized window before focusing it.
                if (IsIconic(window)) ShowWindowAsync(window, 9);

                var focusWaitStarted = System.Diagnostics.Stopwatch.StartNew();
                // Loops until the game owns the foreground and Shift, Ctrl, Alt and both Windows
                // keys are up, because a held modifier would turn the key into a shortcut. Each
                // round retries focus, then waits 50 ms; the loop gives up after 5 seconds.
                while (GetForegroundWindow() != window || ModifiersDown())
                {
                    token.ThrowIfCancellationRequested();
                    if (!Matches(process))
                        throw new InvalidOperationException("Dota 2 进程已变化，请重新点击启动。");
                    FocusWindow(window);
                    if (focusWaitStarted.ElapsedMilliseconds >= 5000)
                    {
                        uint diagnosticPid;
                        GetWindowThreadProcessId(GetForegroundWindow(), out diagnosticPid);
                        Log.Info("launch", "hidden_control_focus_failed", "targetPid=" + id
                            + "; foregroundPid=" + diagnosticPid + "; modifiersDown=" + ModifiersDown());
                        throw new InvalidOperationException("暂时无法切换到 Dota 2，请松开按键并重试。");
                    }
                    if (token.WaitHandle.WaitOne(50)) token.ThrowIfCancellationRequested();
                }
                token.ThrowIfCancellationRequested();
                uint foregroundPid;
                GetWindowThreadProcessId(GetForegroundWindow(), out foregroundPid);
                if (foregroundPid != id || !Matches(process))
                    throw new InvalidOperationException("游戏窗口已变化，已停止发送。");

                var input = new NativeInput[1];
                input[0].type = 1;
                // Sends the layout's scan code for the key (flag 0x0008); a zero mapping means the
                // current layout has no such key.
                input[0].data.keyboard.scan = (ushort)MapVirtualKey((uint)virtualKey, 0);
                input[0].data.keyboard.flags = 0x0008;
                if (input[0].data.keyboard.scan == 0)
                    throw new InvalidOperationException("游戏控制按键无法映射，请检查键盘布局后重试。");
                SendChecked(input, "key_down:" + virtualKey, token);
                // The key is held for 120 ms. The release in finally runs even after cancellation,
                // and in cleanup mode, so the key is never left down.
                try
                {
                    token.WaitHandle.WaitOne(120);
                }
                finally
                {
                    input[0].data.keyboard.flags = 0x0008 | 0x0002;
                    SendChecked(input, "key_up:" + virtualKey, token, true);
                }
                if (token.WaitHandle.WaitOne(120)) token.ThrowIfCancellationRequested();
                token.ThrowIfCancellationRequested();
            }
        }

        static bool ModifiersDown()
        {
            return new[] { 0x10, 0x11, 0x12, 0x5B, 0x5C }.Any(key => (GetAsyncKeyState(key) & 0x8000) != 0);
        }

        /// <summary>
        /// Lighter check between single inputs: cancellation, foreground owner and process
        /// identity.
        /// </summary>
        void CheckForeground(System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            uint foregroundPid;
            GetWindowThreadProcessId(GetForegroundWindow(), out foregroundPid);
            if (foregroundPid != id || !IsAlive)
                throw new InvalidOperationException("游戏窗口已变化，已停止发送。");
        }

        /// <summary>
        /// Accepts only null, "disconnect", a local map command or a console command, plus a
        /// receipt named selrera_receipt_, 32 lowercase hex digits, then .cfg. It presses Escape,
        /// opens the console, then selects all existing input with Ctrl+A so typed text replaces
        /// it.
        /// </summary>
        public void ExecuteRequest(int consoleKey, string command, string receipt,
            System.Threading.CancellationToken token)
        {
            if (command != null && command != "disconnect" && !Game.IsLocalMapCommand(command)
                && !MatcherConnection.IsConsoleCommand(command))
                throw new ArgumentException("Invalid game command.");
            if (!System.Text.RegularExpressions.Regex.IsMatch(receipt, "^selrera_receipt_[a-f0-9]{32}\\.cfg$"))
                throw new ArgumentException("Invalid receipt filename.");
            SendKey(27, token);
            SendKey(consoleKey, token);
            CheckForeground(token);
            var selectAll = new NativeInput[2];
            selectAll[0].type = selectAll[1].type = 1;
            selectAll[0].data.keyboard.key = 0x11;
            selectAll[1].data.keyboard.key = 0x41;
            try
            {
                SendChecked(selectAll, "select_console_input", token);
                token.WaitHandle.WaitOne(120);
            }
            finally
            {
                // Both keys are released with flag 0x0002 even if the press failed or was
                // cancelled.
                selectAll[0].data.keyboard.flags = selectAll[1].data.keyboard.flags = 0x0002;
                SendChecked(selectAll, "release_console_input", token, true);
            }
            // With "disconnect" the typed line is: log_flags General Console InputService
            // -donotecho;disconnect;echoln selrera_receipt_<hex>;hideconsole.
            string sequence = "log_flags General Console InputService -donotecho;"
                + (command == null ? "" : command + ";")
                + "echoln " + System.IO.Path.GetFileNameWithoutExtension(receipt) + ";"
                + "hideconsole";
            // Each character goes as a Unicode down/up pair (0x0004), which does not depend on the
            // keyboard layout. Foreground is checked before every character, so typing stops once
            // focus moves.
            foreach (char c in sequence)
            {
                CheckForeground(token);
                var batch = new NativeInput[2];
                batch[0].type = batch[1].type = 1;
                batch[0].data.keyboard.scan = batch[1].data.keyboard.scan = c;
                batch[0].data.keyboard.flags = 0x0004;
                batch[1].data.keyboard.flags = 0x0004 | 0x0002;
                SendChecked(batch, "console_text", token);
            }
            CheckForeground(token);
            // Enter (13) submits the console line.
            SendKey(13, token);
        }

        /// <summary>
        /// GameInputDelivery retries using four callbacks: the SendInput call, a foreground check,
        /// a 100 ms pause, and a failure logger. In cleanup mode the check is skipped and the pause
        /// is a plain sleep, so key releases still go out after cancellation or focus loss.
        /// </summary>
        void SendChecked(NativeInput[] batch, string stage,
            System.Threading.CancellationToken token, bool cleanup = false)
        {
            bool sent = GameInputDelivery.Send(batch.Length, () => SendInput(
                    (uint)batch.Length, batch, System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeInput))), () =>
                {
                    if (!cleanup) CheckForeground(token);
                }, () =>
                {
                    if (cleanup) System.Threading.Thread.Sleep(100);
                    else if (token.WaitHandle.WaitOne(100)) token.ThrowIfCancellationRequested();
                }, (uint stageSent, int stageAttempt) => Log.Info("launch", "input_send_failed",
                    "stage=" + stage + "; pid=" + id + "; sent=" + stageSent
                    + "; expected=" + batch.Length
                    + "; win32=" + System.Runtime.InteropServices.Marshal.GetLastWin32Error()
                    + "; attempt=" + stageAttempt));
            if (sent) return;
            // After a failed press, the batch is resent with every input flagged key-up so nothing
            // stays held. Clone copies the structs, leaving the caller's batch unchanged.
            if (!cleanup)
            {
                var cleanupBatch = (NativeInput[])batch.Clone();
                for (int i = 0; i < cleanupBatch.Length; i++)
                    cleanupBatch[i].data.keyboard.flags |= 0x0002;
                uint released = SendInput((uint)cleanupBatch.Length, cleanupBatch,
                    System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeInput)));
                Log.Info("launch", "input_failure_cleanup", "stage=" + stage
                    + "; released=" + released + "; expected=" + cleanupBatch.Length);
            }
            throw new InvalidOperationException("Windows 未能发送游戏控制按键，已停止本次操作。"
                + "请确认游戏窗口可用且权限一致后重试。");
        }

        delegate bool EnumWindow(IntPtr window, IntPtr parameter);
        /// <summary>
        /// Tries SetForegroundWindow directly. If that is refused, it attaches this thread's input
        /// to the foreground and target threads, retries, and detaches in reverse order. Attaching
        /// to this thread itself, or to the same thread twice, is skipped.
        /// </summary>
        static void FocusWindow(IntPtr window)
        {
            if (SetForegroundWindow(window)) return;

            uint currentThread = GetCurrentThreadId();
            uint foregroundPid;
            uint foreground = GetWindowThreadProcessId(GetForegroundWindow(), out foregroundPid);
            uint target = GetWindowThreadProcessId(window, out foregroundPid);
            bool attachedForeground = false;
            bool attachedTarget = false;
            try
            {
                if (foreground != 0 && foreground != currentThread)
                    attachedForeground = AttachThreadInput(currentThread, foreground, true);
                if (target != currentThread && target != foreground)
                    attachedTarget = AttachThreadInput(currentThread, target, true);
                SetForegroundWindow(window);
            }
            finally
            {
                if (attachedTarget) AttachThreadInput(currentThread, target, false);
                if (attachedForeground) AttachThreadInput(currentThread, foreground, false);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct WindowRect { public int left, top, right, bottom; }

        [StructLayout(LayoutKind.Sequential)]
        struct KeyboardInput
        {
            public ushort key, scan;
            public uint flags, time;
            public UIntPtr extra;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct MouseInput
        {
            public int x, y;
            public uint data, flags, time;
            public UIntPtr extra;
        }

        /// <summary>
        /// Both members start at offset 0, so NativeInput has the size of the Win32 INPUT union
        /// that SendInput receives as its size argument.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        struct InputUnion
        {
            [FieldOffset(0)] public KeyboardInput keyboard;
            [FieldOffset(0)] public MouseInput mouse;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct NativeInput
        {
            public uint type;
            public InputUnion data;
        }

        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindow callback, IntPtr parameter);

        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr window);

        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr window, out WindowRect bounds);

        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr window);

        [DllImport("user32.dll")]
        static extern bool ShowWindowAsync(IntPtr window, int command);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr window);

        [DllImport("kernel32.dll")]
        static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        static extern bool AttachThreadInput(uint source, uint target, bool attach);

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int key);

        [DllImport("user32.dll")]
        static extern uint MapVirtualKey(uint code, uint type);

        /// <summary>
        /// SetLastError lets the failure logger read GetLastWin32Error after a short send.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern uint SendInput(uint count, NativeInput[] inputs, int size);
    }
}
