/*
 * Writes a marked configuration body to a file, reading, replacing or deleting only files that
 * start with the marker line, and runs every write under one static lock. Write first settles any
 * backup left over from an earlier run. It then loops: read the current owned content, stop if it
 * already matches, write a temp file, and commit it with the replace action or, when the platform
 * rejects that, by renaming the old file to the backup and moving the temp file into place.
 * Retryable IO errors repeat the loop with growing pauses, and the temp file is removed on every
 * exit. GameInputDelivery separately sends an input sequence with at most one full replay.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace SelreRa {
public static class OwnedControlConfiguration {
    /// <summary>
    /// Every body written is prefixed with this line, and ownership is decided by its presence
    /// alone.
    /// </summary>
    const string Marker = "// selrera-control-v1\n";
    static readonly object gate = new object();
    /// <summary>
    /// The CRLF form is also accepted, so a file whose line endings were converted still counts as
    /// owned.
    /// </summary>
    static readonly string WindowsMarker = Marker.Replace("\n", "\r\n");
    internal static bool HasMarker(string text) {
        return text.StartsWith(Marker, StringComparison.Ordinal) || text.StartsWith(WindowsMarker, StringComparison.Ordinal);
    }
    static string ReadOwned(string file) {
        // The size is checked before reading, so a large same-named file is refused without being
        // loaded. Anything over 262144 bytes, or lacking the marker, throws IOException and the
        // file is left untouched.
        if (new FileInfo(file).Length > 262144) throw new IOException("游戏配置存在同名文件，已保留原文件。请查看启动日志。");
        var text = File.ReadAllText(file);
        if (!HasMarker(text)) throw new IOException("游戏配置存在同名文件，已保留原文件。请查看启动日志。");
        return text;
    }
    public static void Write(string file, string body, CancellationToken token) {
        // Uses File.Replace with the same backup name as the core overload. The pause waits on the
        // token's handle, so cancelling during a retry delay ends the wait at once by throwing.
        Write(file, body, token, delegate(string source, string target) { System.IO.File.Replace(source, target, target + ".selrera-backup"); }, delegate(int delay) {
            if (token.WaitHandle.WaitOne(delay)) token.ThrowIfCancellationRequested();
        });
    }
    /// <summary>
    /// The replace and pause actions are injected so the commit step and the retry delays can be
    /// substituted. replace receives the temp path first and the target path second.
    /// </summary>
    public static void Write(string file, string body, CancellationToken token, Action<string, string> replace, Action<int> pause) {
        // The lock only serializes writers inside this process.
        lock (gate) {
            token.ThrowIfCancellationRequested();
            var backup = file + ".selrera-backup"; var tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // A backup left by an interrupted commit is moved back if the live file is gone, or
            // deleted once the live file is confirmed owned. If either file lacks the marker, the
            // write stops before anything changes.
            if (File.Exists(backup)) {
                ReadOwned(backup);
                if (!File.Exists(file)) File.Move(backup, file); else {
                    ReadOwned(file);
                    File.Delete(backup);
                }
            }
            var want = Marker + body;
            try {
                for (int attempt = 0; ; attempt++) {
                    token.ThrowIfCancellationRequested();
                    // null means there is no file yet, which takes the plain-move path. An
                    // existing file must be owned.
                    var old = File.Exists(file) ? ReadOwned(file) : null;
                    // Identical content returns without touching the file, so repeating the same
                    // body is a no-op.
                    if (old == want) return;
                    if (old != null && (File.GetAttributes(file) & FileAttributes.ReadOnly) != 0) throw new UnauthorizedAccessException("游戏控制配置为只读，已保留原文件。");
                    try {
                        File.WriteAllText(tmp, want, new UTF8Encoding(false));
                        if (old == null) File.Move(tmp, file);
                        else {
                            // The file is re-read just before committing, so a change made since
                            // this pass began aborts instead of being overwritten.
                            if (ReadOwned(file) != old) throw new IOException("游戏控制配置在写入期间发生变化，已停止本次操作。请重试。");
                            try { replace(tmp, file); }
                            catch (IOException ex) {
                                // The low 16 bits of HResult give the Win32 error code used in the
                                // comparisons below.
                                var win32 = ex.HResult & 0xFFFF;
                                // A failed replace may have left the previous content only in the backup.
                                // Restore it as the live copy, or drop the backup once the live copy
                                // is proven to hold the previous content.
                                if (File.Exists(backup)) {
                                    if (ReadOwned(backup) != old) throw;
                                    if (!File.Exists(file)) File.Move(backup, file);
                                    else if (ReadOwned(file) == old) File.Delete(backup);
                                    else throw;
                                }
                                // Only platform rejections of the replace call fall back to a
                                // rename with rollback; any other failure is rethrown.
                                if (win32 != 1175 && win32 != 1176 && win32 != 1177 && win32 != 50 && win32 != 1) throw;
                                // The rename path runs only while the live file still holds the
                                // previous content and no backup exists, so the move below never
                                // overwrites a backup.
                                if (!File.Exists(file) || ReadOwned(file) != old || File.Exists(backup)) throw;
                                // Carry over the ACL and attributes of the current file, then
                                // displace the previously loaded generation. Failing to remove
                                // the backup never turns the commit into a launch failure.
                                File.SetAccessControl(tmp, File.GetAccessControl(file));
                                File.SetAttributes(tmp, File.GetAttributes(file));
                                // From here until the temp file is moved in, the previous content
                                // exists only as the backup.
                                File.Move(file, backup);
                                try {
                                    token.ThrowIfCancellationRequested();
                                    File.Move(tmp, file);
                                } catch {
                                    // If the new file never arrived, the backup is moved back so
                                    // the live path again holds the previous content.
                                    if (!File.Exists(file)) File.Move(backup, file);
                                    throw;
                                }
                                try { File.Delete(backup); } catch (IOException ex2) { Log.Error("launch", "cfg_backup_cleanup_failed", "Owned configuration backup retained for recovery.", ex2); } catch (UnauthorizedAccessException ex2) { Log.Error("launch", "cfg_backup_cleanup_failed", "Owned configuration backup retained for recovery.", ex2); }
                                Log.Info("launch", "cfg_rename_committed", "ReplaceFile unavailable; committed owned configuration with rollback protection.");
                            }
                            // After a successful replace, the backup is deleted only if it is
                            // owned. An unowned backup makes ReadOwned throw IOException, which is
                            // logged, and the file is kept.
                            if (File.Exists(backup)) {
                                try { ReadOwned(backup); File.Delete(backup); }
                                catch (IOException ex) { Log.Error("launch", "cfg_backup_cleanup_failed", "Committed configuration; backup retained for recovery.", ex); }
                                // AV scanners commonly deny the delete with
                                // ACCESS_DENIED; the target already committed,
                                // so this cleanup is non-fatal.
                                catch (UnauthorizedAccessException ex) { Log.Error("launch", "cfg_backup_cleanup_failed", "Committed configuration; backup retained for recovery.", ex); }
                            }
                        }
                        return;
                    } catch (IOException ex) {
                        var win32 = ex.HResult & 0xFFFF;
                        // Only these two codes are retried, and only while attempt is below 2.
                        // Attempts 0 and 1 pause 100 ms and then 200 ms, and attempt 2 rethrows,
                        // so there are at most three tries.
                        if ((win32 != 32 && win32 != 33) || attempt >= 2) throw;
                        Log.Info("launch", "cfg_sharing_retry", "attempt=" + (attempt + 1) + "; win32=" + win32);
                        pause(100 * (attempt + 1));
                    }
                }
            } finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException ex) { Log.Error("launch", "cfg_temp_cleanup_failed", "Unable to remove owned configuration temporary file.", ex); } catch (UnauthorizedAccessException ex) { Log.Error("launch", "cfg_temp_cleanup_failed", "Unable to remove owned configuration temporary file.", ex); } }
        }
    }
}
public static class GameInputDelivery {
    /// <summary>
    /// Returns true only when send reports exactly the expected count. check runs before every pass
    /// and can stop delivery by throwing, and failure receives the sent count and the pass index on
    /// each miss.
    /// </summary>
    public static bool Send(int expected, Func<uint> send, Action check, Action pause, Action<uint, int> failure) {
        // Game input is not a transactional API. Sending an Enter/Space that
        // was not accepted, or trying to "recover" an ambiguous partial
        // delivery, can change an externalized choice or an edit box. The only
        // retry we allow is one full replay, and only when the OS accepted
        // zero records up front.
        for (var pass = 0; pass < 2; pass++) {
            check();
            var sent = send();
            // For example, with expected 4: if pass 0 returns 0, the code pauses, and pass 1
            // returning 4 gives true. If pass 0 returns 2, the result is false with no replay.
            if (sent == expected) return true;
            failure(sent, pass);
            // A non-zero count means some records did enter the game queue.
            // Replaying the full game-level sequence could duplicate an
            // externalized choice or an edit box; fail closed instead.
            if (sent != 0 || pass != 0) return false;
            pause();
        }
        return false;
    }
}
}
