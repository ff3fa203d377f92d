/*
 * Appends JSON-line diagnostic records to a two-file rotating log and guards every read and write
 * with a named mutex derived from the folder path, so several processes can share one log. Each
 * record is capped at 16 KB and each file at 512 KB. Every locked action first checks the folder
 * chain for reparse points, then trims and repairs the files. Snapshot reads the tails of the
 * older and current files, redacts every line again and fits the result within 1 MB under a
 * header, and Export writes that snapshot through a temporary file. The bundle builder validates
 * its inputs, scrubs the snapshot and context text through DiagnosticPrivacy, zips several JSON
 * files in memory, and rejects results over fixed size limits.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Windows.Threading;
using System.ComponentModel;
using System.IO.Compression;
using System.Globalization;
using System.Net.Security;
using System.Drawing.Imaging;
using HandyControl.Themes;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SelreRa
{
    /// <summary>
    /// Writes into launcher.log and rotates older content to launcher.log.1, so at most two files
    /// of MaximumFileBytes each exist at any time.
    /// </summary>
    public sealed class DiagnosticLog
    {
        /// <summary>
        /// Two full files already reach this cap, so the snapshot body can lose its oldest lines to
        /// make room for the header.
        /// </summary>
        public const int MaximumTotalBytes = 1024 * 1024;
        public const int MaximumFileBytes = 512 * 1024;
        /// <summary>
        /// Applies to a serialized record line including its newline, to the character clip in
        /// Redact, and to the window RepairPartialRecord scans backwards.
        /// </summary>
        public const int MaximumRecordBytes = 16 * 1024;
        /// <summary>
        /// No byte-order mark is emitted, so appended records and snapshot text never gain a BOM
        /// partway through a file.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        private readonly string directory, current, previous, mutexName;
        private readonly int processId;
        private readonly string version;
        /// <summary>
        /// Counts records this instance failed to write; it is incremented atomically in Write and
        /// copied into each later record as dropped_before.
        /// </summary>
        private int dropped;
        public int DroppedRecords { get { return Volatile.Read(ref dropped); } }
        public string DirectoryPath { get { return directory; } }
        public DiagnosticLog(string directoryPath)
        {
            // A full path without a trailing separator lets the mutex name and the export
            // containment check agree for different spellings of the same folder.
            directory = Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar);
            // Rejects a drive root: C:\ becomes C: after the trim, which is shorter than 3
            // characters and equals its own trimmed root, so log files are never placed directly
            // in a root.
            if (directory.Length < 3 || String.Equals(directory, Path.GetPathRoot(directory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Use a dedicated diagnostic data folder.", "directoryPath");
            current = Path.Combine(directory, "launcher.log");
            previous = current + ".1";
            // Process id and version are captured once and stamped on every record and snapshot
            // header.
            using (Process proc = Process.GetCurrentProcess()) processId = proc.Id;
            version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Hashing the upper-cased path gives every process that logs to the same folder, in
            // any letter case, the same Global mutex name, while distinct folders get distinct
            // locks.
            using (SHA256 hash = SHA256.Create()) mutexName = @"Global\SelreRaLog_" + BitConverter.ToString(hash.ComputeHash(Utf8.GetBytes(directory.ToUpperInvariant()))).Replace("-", "");
        }
        private Mutex CreateMutex()
        {
            MutexSecurity security = new MutexSecurity();
            // Protecting the ACL discards inherited entries, so only the current user and
            // LocalSystem are granted rights when this call creates the mutex.
            security.SetAccessRuleProtection(true, false);
            // Mono has no Windows account identity, so off Windows the mutex gets no rules.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
            security.AddAccessRule(new MutexAccessRule(WindowsIdentity.GetCurrent().User, MutexRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), MutexRights.FullControl, AccessControlType.Allow));
            }
            bool created;
            // The mutex is not initially owned; ownership comes only from the WaitOne in Locked.
            return new Mutex(false, mutexName, out created, security);
        }
        /// <summary>
        /// Waits up to 250 ms, treats an abandoned mutex as acquired, and throws IOException when
        /// the mutex is still busy, so Write counts a dropped record instead of blocking. Prepare
        /// runs inside the lock, so every action sees trimmed, newline-terminated files. The mutex
        /// is released only if it was acquired.
        /// </summary>
        private void Locked(Action action)
        {
            using (Mutex mutex = CreateMutex()) {
                bool owned = false;
                try { try { owned = mutex.WaitOne(250); } catch (AbandonedMutexException) { owned = true; } if (!owned) throw new IOException("Diagnostic log is busy."); Prepare(); action(); }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Throws when an existing file or folder is a reparse point such as a junction or symbolic
        /// link; paths that do not exist yet pass.
        /// </summary>
        private static void NoReparse(string path) { if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Diagnostic logs cannot use a redirected path."); }
        private void Prepare()
        {
            // Checks the log folder and every ancestor up to the root before the folder is
            // created.
            for (string part = directory; part != null; part = Path.GetDirectoryName(part)) NoReparse(part);
            Directory.CreateDirectory(directory);
            NoReparse(current); NoReparse(previous);
            // After these calls, both files are no larger than MaximumFileBytes and start on a
            // whole line, even if they were oversized beforehand.
            Repair(previous); Repair(current);
            // Makes the current file end with a newline before the next append, so a half-written
            // record never merges with the next one.
            RepairPartialRecord(current);
        }
        /// <summary>
        /// Truncates the file to just after its last newline, looking back at most
        /// MaximumRecordBytes. If no newline lies in that window, the file is emptied.
        /// </summary>
        private static void RepairPartialRecord(string path)
        {
            if (!File.Exists(path)) return;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) {
                if (stream.Length == 0) return;
                stream.Position = stream.Length - 1;
                // Byte 10 is the newline, and a file that already ends with one is left untouched.
                if (stream.ReadByte() == 10) return;
                // A complete record is never longer than MaximumRecordBytes, so the last record
                // boundary must lie inside this window unless the whole tail is broken.
                long start = Math.Max(0, stream.Length - MaximumRecordBytes);
                byte[] tail = new byte[stream.Length - start];
                stream.Position = start;
                int total = 0, count;
                while (total < tail.Length && (count = stream.Read(tail, total, tail.Length - total)) > 0) total += count;
                int newline = total - 1;
                while (newline >= 0 && tail[newline] != 10) newline--;
                // Keeps the bytes through the newline that was found. Example: a window starting
                // at offset 900 whose last newline is at index 49 gives a length of 950.
                stream.SetLength(newline >= 0 ? start + newline + 1 : 0);
            }
        }
        /// <summary>
        /// A missing file counts as empty, so rotation and repair treat an absent log like a new
        /// one.
        /// </summary>
        private static long Length(string path)
        {
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }
        /// <summary>
        /// Returns at most limit bytes from the end of the file. When the read starts mid-file,
        /// bytes up to and including the first newline are dropped so the result begins on a whole
        /// line. Example: a 600 KB file with a 512 KB limit reads the final 524288 bytes and then
        /// skips the leading fragment.
        /// </summary>
        private static byte[] Tail(string path, int limit)
        {
            if (!File.Exists(path) || limit <= 0) return new byte[0];
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                bool partial = stream.Length > limit;
                int count = (int)Math.Min(stream.Length, limit);
                byte[] buffer = new byte[count];
                stream.Position = stream.Length - count;
                int total = 0, read;
                while (total < count && (read = stream.Read(buffer, total, count - total)) > 0) total += read;
                int start = 0;
                // If the window holds no newline, start reaches total and an empty array is
                // returned.
                if (partial) while (start < total && buffer[start++] != 10) { }
                byte[] output = new byte[total - start];
                Buffer.BlockCopy(buffer, start, output, 0, output.Length);
                return output;
            }
        }
        /// <summary>
        /// Rewrites an oversized file with only its last whole lines that fit within
        /// MaximumFileBytes.
        /// </summary>
        private static void Repair(string path)
        {
            if (Length(path) <= MaximumFileBytes) return;
            byte[] tail = Tail(path, MaximumFileBytes);
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read)) stream.Write(tail, 0, tail.Length);
        }
        /// <summary>
        /// Counts UTF-16 chars, not bytes, and backs off one char rather than splitting a surrogate
        /// pair. The added marker makes a clipped result 12 chars longer than limit.
        /// </summary>
        private static string Clip(string value, int limit)
        {
            if (value == null) return "";
            if (value.Length <= limit) return value;
            if (limit > 0 && char.IsHighSurrogate(value[limit - 1])) limit--;
            return value.Substring(0, limit) + " [truncated]";
        }
        /// <summary>
        /// Clips the text, then replaces the exact profile folder, any other drive-letter Users
        /// path, bearer tokens, and key=value or key: value secrets. Example: C:\Users\someone\game
        /// token=abc becomes %USERPROFILE%\game token=[redacted].
        /// </summary>
        public static string Redact(string text)
        {
            text = Clip(text, MaximumRecordBytes);
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Escaping makes the backslashes and dots in the profile path match literally, and
            // case is ignored.
            if (!String.IsNullOrEmpty(profile)) text = Regex.Replace(text, Regex.Escape(profile), m => "%USERPROFILE%", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            text = Regex.Replace(text, @"(?i)[a-z]:[\\/]users[\\/][^\\/\s""<>]+", "%USERPROFILE%");
            // The bearer prefix is kept through $1, and only the token characters are replaced.
            text = Regex.Replace(text, @"(?i)(bearer\s+)[a-z0-9._~+/=-]+", "$1[redacted]");
            // A value ends at whitespace, &, a comma or a semicolon, so in a=1&token=x&b=2 only x
            // is replaced.
            text = Regex.Replace(text, @"(?i)((?:password|passwd|token|access_token|refresh_token|api_key|authorization|cookie)\s*[=:]\s*)[^\s&,;]+", "$1[redacted]");
            return text;
        }
        /// <summary>
        /// Builds one JSON line in which each text field is clipped to its own limit before
        /// redaction. The exception chain is flattened to at most four levels.
        /// </summary>
        private byte[] Record(LogLevel level, string component, string eventName, string message, Exception exception)
        {
            Dictionary<string, object> item = new Dictionary<string, object>{
                {"schema",1},{"utc",DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture)},{"pid",processId},{"version",version},{"level",level.ToString()},{"component",Redact(Clip(component,64))},{"event",Redact(Clip(eventName,96))},{"message",Redact(Clip(message,8*1024))},{"dropped_before",DroppedRecords}
            };
            if (exception != null) {
                StringBuilder builder = new StringBuilder();
                Exception current = exception;
                for (int depth = 0; current != null && depth < 4; depth++, current = current.InnerException) {
                    builder.AppendLine(current.GetType().FullName + ": " + Clip(current.Message, 1024));
                    builder.AppendLine(Clip(current.StackTrace, 2048));
                    // Later levels overwrite win32_error, so it holds the code of the deepest
                    // Win32Exception within the four levels.
                    Win32Exception win32 = current as Win32Exception;
                    if (win32 != null) item["win32_error"] = win32.NativeErrorCode;
                }
                // Type and HRESULT describe the outermost exception, while the exception field
                // holds the redacted text of the whole chain.
                item["exception_type"] = exception.GetType().FullName;
                item["hresult"] = exception.HResult;
                item["exception"] = Redact(builder.ToString());
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The trailing newline counts toward the size limit and marks where the record ends
            // for RepairPartialRecord.
            byte[] bytes = Utf8.GetBytes(serializer.Serialize(item) + "\n");
            // Each pass keeps about half of message and exception plus the truncation marker, and
            // sets truncated, until the line fits within MaximumRecordBytes.
            while (bytes.Length > MaximumRecordBytes) {
                item["truncated"] = true;
                foreach (string key in new[]{"message","exception"}) if (item.ContainsKey(key)) { string value=(string)item[key]; item[key]=Clip(value,value.Length/2); }
                bytes=Utf8.GetBytes(serializer.Serialize(item)+"\n");
            }
            return bytes;
        }
        /// <summary>
        /// Returns false instead of throwing on lock, I/O and access failures, and counts each one
        /// in DroppedRecords. The record is serialized before the mutex is taken.
        /// </summary>
        public bool Write(LogLevel level, string component, string eventName, string message, Exception exception = null)
        {
            try { byte[] bytes = Record(level, component, eventName, message, exception); Locked(delegate {
                // Rotates when this append would push the current file past MaximumFileBytes: the
                // old backup is deleted, current becomes previous, and the record starts a new
                // file.
                if (Length(current) + bytes.Length > MaximumFileBytes) { if (File.Exists(previous)) File.Delete(previous); if (File.Exists(current)) File.Move(current, previous); }
                // Append mode with FileShare.Read lets other processes read the file while only
                // the mutex holder writes.
                using (FileStream stream = new FileStream(current, FileMode.Append, FileAccess.Write, FileShare.Read)) stream.Write(bytes, 0, bytes.Length);
            }); return true; }
            catch (IOException) { } catch (UnauthorizedAccessException) { } catch (System.Security.SecurityException) { } catch (WaitHandleCannotBeOpenedException) { }
            Interlocked.Increment(ref dropped); return false;
        }
        /// <summary>
        /// Only the file reads happen under the lock; redaction runs afterwards. Older content
        /// comes first so lines stay in time order.
        /// </summary>
        public LogSnapshot Snapshot()
        {
            byte[] recent = null, older = null;
            Locked(delegate { older = Tail(previous, MaximumFileBytes); recent = Tail(current, MaximumFileBytes); });
            // Redacting on read puts plain-text lines and every string field of JSON records
            // through the current rules.
            string body = RedactChunks(Utf8.GetString(older)) + RedactChunks(Utf8.GetString(recent));
            string header = "# SelreRa diagnostic snapshot v1\n# Created UTC: " + DateTime.UtcNow.ToString("o") + "\n# Launcher: " + version + "; process: " + processId + "; dropped in this process: " + DroppedRecords + "\n# UTF-8; JSON lines (older releases may contain plain text).\n";
            // available is the byte budget left for the body after the header.
            int available = MaximumTotalBytes - Utf8.GetByteCount(header), start;
            byte[] bodyBytes = Utf8.GetBytes(body);
            // Drops the oldest bytes, then skips to the next newline. Example: a body 300 bytes
            // over budget starts reading at byte 300 and begins after the first newline at or
            // beyond it.
            if (bodyBytes.Length > available) { start = bodyBytes.Length - available; while (start < bodyBytes.Length && bodyBytes[start++] != 10) { } body = Utf8.GetString(bodyBytes, start, bodyBytes.Length - start); }
            return new LogSnapshot(Utf8.GetBytes(header + body));
        }
        /// <summary>
        /// A line that starts with { and parses with a schema key has each string field redacted
        /// and is then re-serialized. Any other line, including malformed JSON, is redacted as
        /// plain text.
        /// </summary>
        private static string RedactChunks(string text)
        {
            StringBuilder builder = new StringBuilder();
            using (StringReader reader = new StringReader(text)) {
                string line;
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                while ((line = reader.ReadLine()) != null) {
                    Dictionary<string, object> item = null;
                    try { if (line.StartsWith("{", StringComparison.Ordinal)) item = serializer.Deserialize<Dictionary<string, object>>(line); } catch (ArgumentException) { } catch (InvalidOperationException) { }
                    if (item != null && item.ContainsKey("schema")) {
                        // The keys are copied first so that values can be assigned into the
                        // dictionary during the loop.
                        foreach (string key in new List<string>(item.Keys)) if (item[key] is string) item[key] = Redact((string)item[key]);
                        builder.AppendLine(serializer.Serialize(item));
                    } else builder.AppendLine(Redact(line));
                }
            }
            return builder.ToString();
        }
        /// <summary>
        /// Refuses destinations inside the log folder and any path that passes through a reparse
        /// point. The snapshot goes to a uniquely named temporary file beside the target and is
        /// then swapped in, so the target never holds partial output.
        /// </summary>
        public void Export(string destination)
        {
            string target = Path.GetFullPath(destination);
            // The separator suffix keeps a sibling folder such as Logs2 from counting as inside
            // Logs.
            if (String.Equals(target, directory, StringComparison.OrdinalIgnoreCase) || target.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Choose an export location outside the launcher's data folder.");
            for (string part = target; part != null; part = Path.GetDirectoryName(part)) NoReparse(part);
            string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // File.Replace handles an existing target, which File.Move would refuse.
            try { byte[] bytes = Snapshot().ToArray(); using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.Write(bytes, 0, bytes.Length); if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
    /// <summary>
    /// Creates one DiagnosticLog on first use from Preferences.DataDirectory. Emit also swallows
    /// ArgumentException, such as the one the constructor throws for a root folder, so these calls
    /// never throw that exception.
    /// </summary>
    public static class Log
    {
        private static readonly Lazy<DiagnosticLog> instance = new Lazy<DiagnosticLog>(() => new DiagnosticLog(Preferences.DataDirectory));
        public static DiagnosticLog Current { get { return instance.Value; } }
        private static void Emit(LogLevel level, string component, string eventName, string message, Exception exception)
        {
            try { Current.Write(level, component, eventName, message, exception); }
            catch (IOException) { } catch (UnauthorizedAccessException) { } catch (System.Security.SecurityException) { } catch (ArgumentException) { }
        }
        /// <summary>
        /// Text with no component is recorded under the component legacy and the event message.
        /// </summary>
        public static void Write(string text) { Emit(LogLevel.Info, "legacy", "message", text, null); }
        public static void Info(string component, string eventName, string message) { Emit(LogLevel.Info, component, eventName, message, null); }
        public static void Error(string component, string eventName, string message, Exception exception) { Emit(LogLevel.Error, component, eventName, message, exception); }
    }
    /// <summary>
    /// Plain data the caller fills in before building a bundle. DateTime.MinValue in a time field
    /// is written as null in update.json.
    /// </summary>
    public sealed class DiagnosticContext
    {
        public string Locale, Platform, SteamPath, DotaPath, WorkshopPath, LaunchPhase, UpdateState, UpdateError;
        public bool DotaInstalled, WorkshopInstalled, ClientRunning, MinimizeAfterLaunch;
        public static string BuildChannel { get { return "prod"; } }
        public long UpdateReceived, UpdateTotal, ManifestSequence;
        public DateTime LastCheckedUtc, LastOnlineUtc;
    }
    /// <summary>
    /// The result of Build: the metadata JSON, the zipped files and the total file size before
    /// compression. FilePath is set once DiagnosticUploadController.ExportAsync has written the zip.
    /// </summary>
    public sealed class DiagnosticBundle { public string MetaJson, Version, FilePath; public byte[] Zip; public int UncompressedBytes; }
    public sealed class DiagnosticReply { public int Status, RetryAfterSeconds; public string Body; }
    public sealed class DiagnosticResult
    {
        public bool Success, Cancelled, CanRetry;
        public string Code, Error, Message;
        public DateTime ReceivedUtc, ExpiresUtc;
        public int RetentionDays;
        /// <summary>
        /// Leaves Success false and sets only the error code, the message and the retry flag.
        /// </summary>
        public static DiagnosticResult Failure(string error, string message, bool retry) { return new DiagnosticResult { Error = error, Message = message, CanRetry = retry }; }
    }
    /// <summary>
    /// A stricter pass for text leaving the machine. On top of DiagnosticLog.Redact, it covers
    /// quoted values, session and account keys, the user and machine names, and ssfn followed by
    /// digits.
    /// </summary>
    public static class DiagnosticPrivacy
    {
        /// <summary>
        /// Null is treated as empty, and trailing newlines are trimmed so a single value comes back
        /// without one.
        /// </summary>
        public static string Text(string value)
        {
            StringBuilder builder = new StringBuilder();
            using (StringReader reader = new StringReader(value ?? "")) {
                string line;
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                while ((line = reader.ReadLine()) != null) {
                    Dictionary<string, object> item = null;
                    try { if (line.StartsWith("{", StringComparison.Ordinal)) item = serializer.Deserialize<Dictionary<string, object>>(line); } catch (ArgumentException) { } catch (InvalidOperationException) { }
                    // Lines that are not JSON objects, or that fail to parse, are scrubbed as raw
                    // text.
                    if (item == null) builder.AppendLine(Raw(line));
                    else { Sanitize(item); builder.AppendLine(serializer.Serialize(item)); }
                }
            }
            return builder.ToString().TrimEnd('\r', '\n');
        }
        private static void Sanitize(Dictionary<string, object> item)
        {
            // Keys that match a secret name lose their whole value, nested objects are walked
            // recursively, and other strings go through Raw. Arrays and numbers are left as they
            // are.
            foreach (string key in new List<string>(item.Keys)) if (Regex.IsMatch(key, @"(?i)^(password|passwd|token|access_token|refresh_token|api_key|authorization|cookie|session_?id|account_?name|steam_?account|login_?name)$")) item[key]="[redacted]"; else if (item[key] is string) item[key] = Raw((string)item[key]); else if (item[key] is Dictionary<string, object>) Sanitize((Dictionary<string, object>)item[key]);
        }
        private static string Raw(string text)
        {
            // Runs before DiagnosticLog.Redact so a quoted value such as "token": "a b" is
            // replaced whole, including spaces where the later unquoted pattern would stop.
            text = Regex.Replace(text, @"(?i)((?:password|passwd|token|access_token|refresh_token|api_key|authorization|cookie|session_?id|account_?name|steam_?account|login_?name)\s*[""']?\s*[=:]\s*)""[^""]*""", "$1\"[redacted]\"");
            text = DiagnosticLog.Redact(text);
            // Whole-word replacement catches the account and computer names even outside profile
            // paths.
            text = RedactIdentity(text, Environment.UserName, "<user>");
            text = RedactIdentity(text, Environment.MachineName, "<pc>");
            // Catches unquoted values and values after an opening quote; a value ends at
            // whitespace, a quote or a separator.
            text = Regex.Replace(text, @"(?i)((?:password|passwd|token|access_token|refresh_token|api_key|authorization|cookie|session_?id|account_?name|steam_?account|login_?name)\s*[""']?\s*[=:]\s*[""']?)[^\s""'&,;}]+", "$1[redacted]");
            // A cookie header loses the rest of its line.
            text = Regex.Replace(text, @"(?im)(\bcookie\s*:\s*)[^\r\n]+", "$1[redacted]");
            text = Regex.Replace(text, @"(?i)(ssfn)[0-9]+", "$1[redacted]");
            return text;
        }
        /// <summary>
        /// The lookarounds make sure no letter, digit or underscore touches the match, so pc1
        /// inside pc12 is kept. An empty identity leaves the text unchanged.
        /// </summary>
        public static string RedactIdentity(string text, string identity, string replacement)
        {
            if (String.IsNullOrEmpty(identity)) return text;
            return Regex.Replace(text, @"(?<![\p{L}\p{N}_])" + Regex.Escape(identity) + @"(?![\p{L}\p{N}_])", _ => replacement, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }
        public static string Json(object value) { JavaScriptSerializer serializer = new JavaScriptSerializer(); return serializer.Serialize(value); }
    }
    public static class DiagnosticBundleBuilder
    {
        /// <summary>
        /// Validates all inputs before collecting anything. machineId must be a hyphenated GUID,
        /// and trigger must be 1 to 32 lowercase letters, digits or underscores. Description may
        /// have at most 1000 characters and contact at most 64, and channel must be prod, test or
        /// dev.
        /// </summary>
        public static DiagnosticBundle Build(DiagnosticLog log, string machineId, DiagnosticContext context, string trigger, string description, string contact, bool includeLogs, string channel = null)
        {
            Guid guid;
            if (!Guid.TryParseExact(machineId, "D", out guid) || !Regex.IsMatch(trigger ?? "", @"^[a-z0-9_]{1,32}$")) throw new ArgumentException("Invalid diagnostic identity or trigger.");
            if ((description ?? "").Length > 1000 || (contact ?? "").Length > 64) throw new ArgumentException("Diagnostic text is too long.");
            channel = channel ?? DiagnosticContext.BuildChannel;
            if (channel != "prod" && channel != "test" && channel != "dev") throw new ArgumentException("Invalid diagnostic channel.");
            string launcherVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Description and contact are stripped of control characters and redacted. Locale
            // falls back to zh-CN, and client_time carries the local UTC offset.
            Dictionary<string, object> meta = new Dictionary<string, object>{{"schema",1},{"machine_id",machineId},{"launcher_version",launcherVersion},{"channel",channel},{"trigger",trigger},{"description",Field(description,1000,true)},{"contact",Field(contact,64,true)},{"os_version","Windows "+Environment.OSVersion.Version+" x64"},{"locale",context.Locale??"zh-CN"},{"client_time",DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz",CultureInfo.InvariantCulture)}};
            // Any other platform value is left out of meta.
            if (context.Platform == "steam" || context.Platform == "steamchina") meta["platform"] = context.Platform;
            UTF8Encoding utf8 = new UTF8Encoding(false);
            List<string> collectionErrors = new List<string>();
            Dictionary<string, string> files = new Dictionary<string, string>();
            // A failed snapshot does not stop the bundle; only the exception type name is kept,
            // and it goes into diag.json.
            if (includeLogs) { try { files["logs/launcher.log"] = DiagnosticPrivacy.Text(utf8.GetString(log.Snapshot().ToArray())); } catch (Exception error) { collectionErrors.Add("logs: " + error.GetType().Name); } }
            files["system.json"]=DiagnosticPrivacy.Json(new{os_version=meta["os_version"],framework=Environment.Version.ToString(),architecture="x64",processor_count=Environment.ProcessorCount});
            // Each path is scrubbed with DiagnosticPrivacy.Text, so a path under the user profile
            // appears as %USERPROFILE%.
            files["steam.json"]=DiagnosticPrivacy.Json(new{platform=context.Platform,client_path=DiagnosticPrivacy.Text(context.SteamPath),client_running=context.ClientRunning,dota_installed=context.DotaInstalled,dota_path=DiagnosticPrivacy.Text(context.DotaPath),workshop_id=Game.WorkshopId,workshop_installed=context.WorkshopInstalled,workshop_path=DiagnosticPrivacy.Text(context.WorkshopPath)});
            files["settings.json"]=DiagnosticPrivacy.Json(new{locale=context.Locale,minimize_after_launch=context.MinimizeAfterLaunch,update_before_launch=true});
            files["update.json"]=DiagnosticPrivacy.Json(new{state=context.UpdateState,error=DiagnosticPrivacy.Text(context.UpdateError),received=context.UpdateReceived,total=context.UpdateTotal,manifest_sequence=context.ManifestSequence,last_checked_utc=context.LastCheckedUtc==DateTime.MinValue?null:context.LastCheckedUtc.ToString("o"),last_online_utc=context.LastOnlineUtc==DateTime.MinValue?null:context.LastOnlineUtc.ToString("o")});
            // diag.json is built last so it includes any collection error recorded above.
            files["diag.json"]=DiagnosticPrivacy.Json(new{schema=1,packed_utc=DateTime.UtcNow.ToString("o"),launcher_version=launcherVersion,launch_phase=DiagnosticPrivacy.Text(context.LaunchPhase),errors=collectionErrors});
            int uncompressed=0; byte[] zip;
            // leaveOpen keeps memory usable after the archive is disposed. The explicit Dispose
            // writes the zip's central directory before ToArray copies the bytes, so the copy is a
            // complete zip.
            using (MemoryStream memory=new MemoryStream()) using (ZipArchive archive=new ZipArchive(memory,ZipArchiveMode.Create,true,utf8)) { foreach(KeyValuePair<string,string> file in files){byte[] bytes=utf8.GetBytes(file.Value);uncompressed+=bytes.Length;using(Stream entry=archive.CreateEntry(file.Key,CompressionLevel.Optimal).Open()) entry.Write(bytes,0,bytes.Length);} archive.Dispose(); zip=memory.ToArray(); }
            string metaJson=DiagnosticPrivacy.Json(meta);
            // Meta JSON is limited to 8 KB, the zip to 8 MB and the uncompressed files to 32 MB.
            // Exceeding any limit throws instead of returning a bundle.
            if(utf8.GetByteCount(metaJson)>8192||zip.Length>8*1024*1024||uncompressed>32*1024*1024) throw new IOException("Diagnostic bundle exceeds protocol limits.");
            return new DiagnosticBundle{MetaJson=metaJson,Zip=zip,Version=launcherVersion,UncompressedBytes=uncompressed};
        }
        /// <summary>
        /// Removes control characters except tab, LF and CR, trims, and optionally redacts. It then
        /// cuts to maximum chars without splitting a surrogate pair. Redaction can lengthen the
        /// text, so the cut comes after it.
        /// </summary>
        private static string Field(string text, int maximum, bool redact)
        {
            text=Regex.Replace(text??"","[\\x00-\\x08\\x0b\\x0c\\x0e-\\x1f\\x7f]","").Trim(); if(redact)text=DiagnosticPrivacy.Text(text); if(text.Length>maximum){int cut=maximum;if(char.IsHighSurrogate(text[cut-1]))cut--;text=text.Substring(0,cut);} return text;
        }
    }
}
