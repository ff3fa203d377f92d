/*
 * Decides whether an installed workshop map matches the newest published content manifest, and
 * turns its notes into styled text runs. StrictWorkshopVersion reads the client's workshop record
 * through KeyValues and checks several things: the installed and details entries, status flags, pending
 * download folders, total size and package files. It also hashes these into a fingerprint.
 * CheckOnline fetches the remote manifest under a timeout and counts the install current only if
 * the fingerprint taken before the fetch still equals one taken after local verification.
 * LocalWorkshopVersion gives a looser comparison across library roots. NotesMarkup builds merged
 * NoticeRun segments from change text and bbcode descriptions, and Export flattens them back to
 * text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SelreRa {
    public static class StrictWorkshopVersion {
        /// <summary>
        /// Accepts only a canonical decimal number: digits only, parses as ulong, is neither zero
        /// nor ulong.MaxValue, and prints back identically. For example, "0123" fails because it
        /// reprints as "123", and " 5" or "+5" fail the digit test.
        /// </summary>
        public static bool ValidManifest(string value) {
            ulong parsed;
            return !string.IsNullOrEmpty(value) && value.All(c => c >= '0' && c <= '9') && ulong.TryParse(value, out parsed) && parsed != 0 && parsed != ulong.MaxValue && value == parsed.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// I/O, access and format failures become "", which CheckOnline treats as "not current";
        /// any other exception still propagates.
        /// </summary>
        public static string TryFingerprint(Installation installation) {
            try { return Fingerprint(installation); } catch (IOException) { return ""; } catch (UnauthorizedAccessException) { return ""; } catch (FormatException) { return ""; }
        }
        public static string ManifestPath(Installation installation) {
            if (string.IsNullOrEmpty(installation.WorkshopDirectory)) throw new IOException("地图尚未安装完整，请完成下载后重试。");
            // The record sits three directory levels above the item folder; GetFullPath collapses
            // the ".." segments so PendingDownload can take its directory.
            return Path.GetFullPath(Path.Combine(installation.WorkshopDirectory, "..", "..", "..", "appworkshop_570.acf"));
        }
        private static KeyValues App(Installation installation) {
            string manifestPath = ManifestPath(installation);
            FileInfo manifest = new FileInfo(manifestPath);
            // Oversized records are rejected before being read whole into memory; a missing file
            // makes FileInfo.Length throw FileNotFoundException, an IOException that callers
            // catch.
            if (manifest.Length > 8L * 1024 * 1024) throw new IOException("地图安装记录无效，请在客户端完成更新后重试。");
            KeyValues app = KeyValues.Parse(File.ReadAllText(manifestPath)).Find("AppWorkshop");
            // A root without AppWorkshop, or with any other appid, is treated as a corrupt record.
            if (app == null || app.Get("appid") != "570") throw new IOException("地图安装记录无效，请在客户端完成更新后重试。");
            return app;
        }
        /// <summary>
        /// Returns null when either the group or the item id is absent, so every caller must
        /// null-check.
        /// </summary>
        private static KeyValues Item(KeyValues app, string group, string workshopId) {
            KeyValues root = app.Find(group);
            return root == null ? null : root.Find(workshopId);
        }
        public static string InstalledManifest(Installation installation) {
            try {
                KeyValues item = Item(App(installation), "WorkshopItemsInstalled", installation.WorkshopId);
                // Never throws for the caught failure types; a missing entry or missing manifest
                // field both yield "".
                return item == null ? "" : item.Get("manifest") ?? "";
            } catch (IOException) { return ""; } catch (UnauthorizedAccessException) { return ""; } catch (FormatException) { return ""; }
        }
        /// <summary>
        /// Probes downloads and temp beside the record, each under both the bare id and the 570
        /// subfolder layout; any non-empty folder among the four means a download is still in
        /// progress. ManifestPath can throw IOException here when WorkshopDirectory is empty.
        /// </summary>
        public static bool PendingDownload(Installation installation) {
            string workshop = Path.GetDirectoryName(ManifestPath(installation));
            foreach (string collection in new[] { "downloads", "temp" })
                foreach (string layout in new[] { installation.WorkshopId, Path.Combine("570", installation.WorkshopId) }) {
                    string path = Path.Combine(workshop, collection, layout);
                    if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any()) return true;
                }
            return false;
        }
        public static bool Matches(Installation installation, string remoteManifest) {
            ulong manifestId;
            if (!ulong.TryParse(remoteManifest, out manifestId) || manifestId == 0 || manifestId == ulong.MaxValue || !installation.WorkshopPresent) return false;
            if (!ClientMatches(installation, remoteManifest)) return false;
            // For this one item id, when WorkshopImport holds a receipt, a mismatch against that
            // receipt fails the check unless SteamReplaced reports true.
            if (installation.WorkshopId == Game.WorkshopId && WorkshopImport.HasReceipt(installation) && !WorkshopImport.Matches(installation, remoteManifest) && !WorkshopImport.SteamReplaced(installation))
                return false;
            return true;
        }
        public static bool ClientMatches(Installation installation, string remoteManifest) { return ClientMismatch(installation, remoteManifest).Length == 0; }
        /// <summary>
        /// Returns "" when the install matches, otherwise a reason code naming the first failing
        /// check. The checks run in this order: target, installed manifest, details manifest,
        /// status flags, pending files, size, packages. Because the null installed entry is handled
        /// first, the later installed.Get calls cannot hit null.
        /// </summary>
        public static string ClientMismatch(Installation installation, string remoteManifest) {
            if (!ValidManifest(remoteManifest) || !installation.WorkshopPresent) return "missing_map_or_invalid_target";
            KeyValues app = App(installation);
            KeyValues installed = Item(app, "WorkshopItemsInstalled", installation.WorkshopId), details = Item(app, "WorkshopItemDetails", installation.WorkshopId);
            if (installed == null || installed.Get("manifest") != remoteManifest) return "installed_manifest=" + (installed == null ? "missing" : installed.Get("manifest"));
            // A missing details entry or an empty details manifest is tolerated; only a non-empty,
            // different value counts as a mismatch.
            if (details != null && !string.IsNullOrEmpty(details.Get("manifest")) && details.Get("manifest") != remoteManifest) return "details_manifest=" + details.Get("manifest");
            // A flag that is absent counts as clear; any present value other than "0" in either
            // entry means the client still has work pending.
            foreach (KeyValues item in new[] { installed, details }) if (item != null) foreach (string field in new[] { "NeedsUpdate", "Downloading", "DownloadPending" }) if (item.Get(field) != null && item.Get(field) != "0") return field + "=" + item.Get(field);
            if (PendingDownload(installation)) return "pending_download_files";
            if (installed.Get("size") != null) {
                ulong expected;
                // Sums every file under the item folder recursively with checked arithmetic, so an
                // overflow throws OverflowException instead of wrapping. An unparseable or zero
                // expected size counts as incomplete, while an install larger than expected
                // passes.
                if (!ulong.TryParse(installed.Get("size"), out expected) || expected == 0 || Directory.EnumerateFiles(installation.WorkshopDirectory, "*", SearchOption.AllDirectories).Aggregate(0UL, (sum, file) => checked(sum + (ulong)new FileInfo(file).Length)) < expected) return "installed_size_incomplete";
            }
            string[] packages = Directory.GetFiles(installation.WorkshopDirectory, "*.vpk");
            // Only top-level .vpk files count: at least one must exist and none may be empty.
            return packages.Length > 0 && packages.All(file => new FileInfo(file).Length > 0) ? "" : "vpk_missing_or_empty";
        }
        public static string Fingerprint(Installation installation) {
            // Any change to the record or the packages between two calls changes the result, which
            // CheckOnline relies on to detect an install changing during verification.
            if (installation.WorkshopId == Game.WorkshopId && WorkshopImport.HasReceipt(installation)) return WorkshopImport.Fingerprint(installation);
            KeyValues app = App(installation);
            var builder = new System.Text.StringBuilder(Path.GetFullPath(installation.WorkshopDirectory));
            builder.Append('|').Append(installation.DotaDirectory).Append('|').Append(PendingDownload(installation));
            foreach (string group in new[] { "WorkshopItemsInstalled", "WorkshopItemDetails" }) {
                KeyValues item = Item(app, group, installation.WorkshopId);
                builder.Append('|').Append(group);
                if (item != null) foreach (string field in new[] { "manifest", "size", "NeedsUpdate", "Downloading", "DownloadPending" })
                    builder.Append('|').Append(field).Append('=').Append(item.Get(field) ?? (field == "NeedsUpdate" || field == "Downloading" || field == "DownloadPending" ? "0" : ""));
            }
            // Sorting case-insensitively keeps the hash independent of directory enumeration
            // order, while the length and UTC write ticks catch packages rewritten in place.
            foreach (string file in Directory.EnumerateFiles(installation.WorkshopDirectory, "*.vpk").OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) {
                FileInfo info = new FileInfo(file); builder.Append('|').Append(info.Name).Append(':').Append(info.Length).Append(':').Append(info.LastWriteTimeUtc.Ticks);
            }
            return WorkshopNotes.Digest(builder.ToString());
        }
        public static bool TryVerifyOnline(Installation installation, System.Threading.CancellationToken token) { return TryVerifyOnline(installation, token, t => new SteamNotesSource(installation.WorkshopId).Metadata(t)); }
        /// <summary>
        /// Turns the listed failure types into false. Since CheckOnline wraps fetch failures in
        /// InvalidOperationException, a failed or timed-out fetch also ends here as false.
        /// </summary>
        public static bool TryVerifyOnline(Installation installation, System.Threading.CancellationToken token, Func<System.Threading.CancellationToken, WorkshopNotes> fetch) {
            try { return CheckOnline(installation, token, fetch).IsCurrent; }
            catch (Exception ex) {
                // If the caller's own token was cancelled, OperationCanceledException escapes
                // whatever the original error was; only cancellation of the internal timeout falls
                // through to false.
                token.ThrowIfCancellationRequested();
                if (!(ex is IOException || ex is UnauthorizedAccessException || ex is OperationCanceledException || ex is ArgumentException || ex is FormatException || ex is InvalidOperationException)) throw;
                Log.Info("workshop", "fast_check_unavailable", ex.GetType().Name);
                return false;
            }
        }
        public static WorkshopVersionCheck CheckOnline(Installation installation, System.Threading.CancellationToken token) { return CheckOnline(installation, token, t => new SteamNotesSource(installation.WorkshopId).Metadata(t)); }
        public static WorkshopVersionCheck CheckOnline(Installation installation, System.Threading.CancellationToken token, Func<System.Threading.CancellationToken, WorkshopNotes> fetch) {
            // The fingerprint is taken before the network call so that any change to the install
            // during the fetch makes the final comparison fail.
            var total = Stopwatch.StartNew(); string before = TryFingerprint(installation); WorkshopNotes remote;
            try {
                using (System.Threading.CancellationTokenSource request = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token)) {
                    // The linked source cancels after 10.5 seconds or when the caller cancels; the
                    // check right after fetch catches a fetch that returned without honouring the
                    // token.
                    request.CancelAfter(10500); remote = fetch(request.Token); request.Token.ThrowIfCancellationRequested();
                }
                token.ThrowIfCancellationRequested();
                // The response must name the same item and carry a canonical manifest; otherwise
                // the IOException below turns it into the user-facing failure.
                if (remote == null || remote.WorkshopId != installation.WorkshopId || !ValidManifest(remote.ContentManifest)) throw new IOException("Invalid target content ID from the map version source.");
            } catch (Exception ex) {
                token.ThrowIfCancellationRequested();
                // UnauthorizedAccessException and FormatException are not in this list, so they
                // propagate unchanged, as does any other unlisted type.
                if (!(ex is IOException || ex is OperationCanceledException || ex is ArgumentException || ex is InvalidOperationException)) throw;
                Log.Error("workshop", "target_version_unavailable", "No fresh content ID; refusing to substitute an SDK file handle or cached announcement.", ex);
                throw new InvalidOperationException("暂时无法获取地图最新版本，已停止启动。请重试；若仍失败，请上传诊断日志。", ex);
            }
            bool current = false; long metadataMilliseconds = total.ElapsedMilliseconds;
            // Current requires a non-empty fingerprint from before the fetch, a passing Matches,
            // and an unchanged fingerprint afterwards; local failures leave it false instead of
            // failing the check.
            try { current = before != "" && Matches(installation, remote.ContentManifest) && before == Fingerprint(installation); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (FormatException) { }
            Log.Info("workshop", "target_version_received", "source=SteamWebAPI; manifest=" + remote.ContentManifest + "; installedCurrent=" + current + "; metadataMs=" + metadataMilliseconds + "; localVerifyMs=" + (total.ElapsedMilliseconds - metadataMilliseconds));
            // The earlier fingerprint is returned so the caller can detect later changes against
            // the same baseline.
            return new WorkshopVersionCheck(remote.ContentManifest, current, before);
        }
    }
    public sealed class LocalWorkshopVersion {
        public string Manifest = "";
        public string Fingerprint = "";
        /// <summary>
        /// Walks every library root, falling back to the executable's folder alone if listing
        /// fails. Manifest ends as the value from the last root that lists the item. Fingerprint is
        /// the sorted root:manifest:timeupdated entries joined by "|", or "" when no root has the
        /// item.
        /// </summary>
        public static LocalWorkshopVersion Read(string steamExe) {
            var result = new LocalWorkshopVersion();
            if (!File.Exists(steamExe)) return result;
            var parts = new List<string>();
            List<string> roots;
            try { roots = Steam.Libraries(Path.GetDirectoryName(steamExe)); }
            catch (Exception ex) { Log.Write("地图库版本读取失败: " + ex.Message); roots = new List<string> { Path.GetDirectoryName(steamExe) }; }
            foreach (string root in roots) {
                string path = Path.Combine(root, "steamapps", "workshop", "appworkshop_570.acf");
                if (!File.Exists(path)) continue;
                try {
                    // A null at any level skips the root; parse or read errors are logged and also
                    // skip it.
                    KeyValues app = KeyValues.Parse(File.ReadAllText(path)).Find("AppWorkshop"), installed = app == null ? null : app.Find("WorkshopItemsInstalled"), item = installed == null ? null : installed.Find(Game.WorkshopId);
                    if (item == null) continue;
                    string manifest = item.Get("manifest") ?? ""; parts.Add(root + ":" + manifest + ":" + (item.Get("timeupdated") ?? ""));
                    result.Manifest = manifest;
                } catch (Exception ex) { Log.Write("地图版本读取失败: " + ex.Message); }
            }
            result.Fingerprint = string.Join("|", parts.OrderBy(p => p));
            return result;
        }
        public bool NeedsUpdate(WorkshopNotes remote) {
            // Both this and Matches need non-empty manifests on each side, so when either side is
            // unknown both return false.
            return remote != null && Manifest != "" && remote.ContentManifest != "" && Manifest != remote.ContentManifest;
        }
        public bool Matches(WorkshopNotes remote) {
            return remote != null && Manifest != "" && remote.ContentManifest != "" && Manifest == remote.ContentManifest;
        }
    }
    /// <summary>
    /// One text segment with a single combined style and an optional link target; a null Url means
    /// plain text.
    /// </summary>
    public sealed class NoticeRun { public string Text, Url; public NoticeStyle Style;
    }
    public static class NotesMarkup {
        /// <summary>
        /// Non-positive timestamps render as a dash instead of a date.
        /// </summary>
        public static string Date(long unix) { return unix <= 0 ? "—" : WorkshopNotes.LocalDate(unix).ToString("g", L.Culture); }
        /// <summary>
        /// Emits a heading and body for either the change notes or a placeholder, then the
        /// description parsed as bbcode; change text is parsed without bbcode. A null result or
        /// null notes yields only a placeholder section. Each body ends with a blank line.
        /// </summary>
        public static List<NoticeRun> Document(NotesResult result) {
            var runs = new List<NoticeRun>();
            Action<string> heading = text => { runs.Add(new NoticeRun { Text = L.T(text) + "\n", Style = NoticeStyle.Bold | NoticeStyle.Heading }); };
            Action<string, bool> body = (text, bbcode) => { runs.AddRange(Parse(text, bbcode)); runs.Add(new NoticeRun { Text = "\n\n" }); };
            WorkshopNotes notes = result == null ? null : result.Notes;
            if (notes == null) { heading("暂无可用说明"); body(L.T("可稍后重新同步，或在工坊中查看原文。"), false); return runs; }
            if (notes.ChangeFetchedUnix > 0) {
                // The change section is labelled latest only when the notes are current and the
                // result is neither offline nor marked unavailable.
                bool current = notes.ChangesCurrent && !result.Offline && !result.ChangesUnavailable;
                heading(current ? "最新改动" : "缓存的改动记录");
                runs.Add(new NoticeRun { Text = L.F("作者发布于 {0}", Date(notes.ChangePublishedUnix)) + (current ? "" : L.T(" · 最新记录暂未确认")) + "\n\n", Style = NoticeStyle.Italic });
                body(string.IsNullOrEmpty(notes.ChangeText) ? L.T("作者未附加文字说明。") : notes.ChangeText, false);
            } else { heading("更新记录"); body(L.T("暂未读取到改动记录；公开说明仍可在下方查看。"), false); }
            heading("游戏公开说明");
            body(notes.Description, true);
            return runs;
        }
        public static string LinkTarget(string value) {
            // Accepts only absolute http or https addresses and returns their normalised
            // AbsoluteUri; Export reuses this to decide whether a label already shows its target.
            Uri target; return Uri.TryCreate(value, UriKind.Absolute, out target) && (target.Scheme == "http" || target.Scheme == "https") ? target.AbsoluteUri : null;
        }
        public static List<NoticeRun> Parse(string value, bool bbcode) {
            // HTML entities are decoded and the text normalised before any link or tag scanning.
            string source = NotesText.Normalize(System.Net.WebUtility.HtmlDecode(value ?? ""));
            var runs = new List<NoticeRun>();
            if (!bbcode) { Plain(runs, source, NoticeStyle.Normal, null, true); return runs; }
            // Image and video blocks are dropped with their contents; Singleline lets a block span
            // lines, and the lazy match stops at the first closing tag.
            source = System.Text.RegularExpressions.Regex.Replace(source, @"\[(?:img|previewyoutube)(?:=[^\]]*)?\].*?\[/(?:img|previewyoutube)\]",
                "", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            // The stack holds open tags: the current style is the OR of every open frame, and the
            // innermost url frame supplies the link.
            var stack = new List<Frame>(); int cursor = 0;
            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(source,
                @"\[(?<close>/)?(?<tag>b|i|u|strike|h[1-6]|url|list|olist|quote|code|spoiler|\*)(?:=(?<value>[^\]]*))?\]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
                // Text before each tag takes the style of the tags open at that point; for
                // example, "[b]a[i]b[/i][/b]" gives "a" as Bold and "b" as Bold|Italic.
                NoticeStyle current = stack.Aggregate(NoticeStyle.Normal, (combined, frame) => combined | frame.Style);
                string currentUrl = stack.LastOrDefault(frame => frame.Tag == "url") == null ? null : stack.Last(frame => frame.Tag == "url").Url;
                Plain(runs, source.Substring(cursor, match.Index - cursor), current, currentUrl, false);
                string tag = match.Groups["tag"].Value.ToLowerInvariant();
                bool close = match.Groups["close"].Success;
                if (tag == "*") Append(runs, "\n• ", current, null);
                else if (close) {
                    // Closing pops the matching frame and everything opened after it, so in
                    // "[b][i]x[/b]y" the "y" is plain; an unmatched close tag only has its newline
                    // effect.
                    int index = stack.FindLastIndex(frame => frame.Tag == tag);
                    if (index >= 0) stack.RemoveRange(index, stack.Count - index);
                    if (tag.StartsWith("h") || tag == "list" || tag == "olist") Append(runs, "\n", NoticeStyle.Normal, null);
                } else {
                    // url, list, olist, quote, code and spoiler push Normal, adding no style but
                    // still being tracked for closing and links.
                    NoticeStyle style = tag == "b" ? NoticeStyle.Bold : tag == "i" ? NoticeStyle.Italic : tag == "u" ? NoticeStyle.Underline : tag == "strike" ? NoticeStyle.Strike : tag.StartsWith("h") ? NoticeStyle.Bold | NoticeStyle.Heading : NoticeStyle.Normal;
                    string linkValue = match.Groups["value"].Value;
                    // For a bare [url], the address is taken from the text up to the next [/url],
                    // and that text is still emitted as the link label.
                    if (tag == "url" && linkValue == "") {
                        int end = source.IndexOf("[/url]", match.Index + match.Length, StringComparison.OrdinalIgnoreCase);
                        if (end >= 0) linkValue = source.Substring(match.Index + match.Length, end - match.Index - match.Length);
                    }
                    if (tag.StartsWith("h") && runs.Count > 0 && !runs.Last().Text.EndsWith("\n")) Append(runs, "\n", NoticeStyle.Normal, null);
                    // An address that LinkTarget rejects leaves Url null, so the enclosed text
                    // goes through Plain's raw-link detection instead.
                    stack.Add(new Frame { Tag = tag, Style = style, Url = tag == "url" ? LinkTarget(linkValue) : null });
                }
                cursor = match.Index + match.Length;
            }
            // Unclosed tags keep applying to the trailing text after the last tag.
            NoticeStyle finalStyle = stack.Aggregate(NoticeStyle.Normal, (combined, frame) => combined | frame.Style);
            Frame finalLink = stack.LastOrDefault(frame => frame.Tag == "url");
            Plain(runs, source.Substring(cursor), finalStyle, finalLink == null ? null : finalLink.Url, false);
            return runs;
        }
        private sealed class Frame { public string Tag;
 public NoticeStyle Style;
 public string Url; }
        /// <summary>
        /// With a url, the whole text becomes one link. Otherwise it scans for raw http(s)
        /// addresses and, when pairs is set, "label (address)" pairs whose label becomes the link
        /// text and whose parenthesised address is dropped.
        /// </summary>
        private static void Plain(List<NoticeRun> runs, string text, NoticeStyle style, string url, bool pairs) {
            if (url != null) {
                Append(runs, text, style, url);
                return;
            }
            string expression = pairs
                ? @"(?<label>[^\r\n()]+?)\s*\((?<url>https?://[^\s)]+)\)|(?<raw>https?://[^\s<>\[\]()]+)"
                : @"(?<raw>https?://[^\s<>\[\]()]+)";
            int cursor = 0;
            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(text, expression, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
                Append(runs, text.Substring(cursor, match.Index - cursor), style, null);
                bool labeled = match.Groups["label"].Success;
                // Trailing punctuation, including full-width comma and full stop, is trimmed from
                // raw addresses; the next lines emit it as plain text after the link.
                string candidate = labeled ? match.Groups["url"].Value : match.Groups["raw"].Value.TrimEnd('.', ',', '，', '。', ';');
                // A rejected candidate gets a null Url, so Append merges it into the surrounding
                // plain text.
                Append(runs, labeled ? match.Groups["label"].Value.TrimEnd() : candidate, style, LinkTarget(candidate));
                if (!labeled && candidate.Length < match.Length) Append(runs, match.Value.Substring(candidate.Length), style, null);
                cursor = match.Index + match.Length;
            }
            Append(runs, text.Substring(cursor), style, null);
        }
        private static void Append(List<NoticeRun> runs, string text, NoticeStyle style, string url) {
            // Empty pieces are skipped, and a piece with the same style and link as the previous
            // run is merged into it, keeping runs minimal.
            if (text == "") return;
            if (runs.Count > 0 && runs.Last().Style == style && runs.Last().Url == url) { runs.Last().Text += text; return; }
            runs.Add(new NoticeRun { Text = text, Style = style, Url = url });
        }
        // Preserves plain notes while exporting merged hyperlinks as readable text plus their target.
        public static string Export(IEnumerable<NoticeRun> runs) {
            var builder = new System.Text.StringBuilder();
            var items = runs.ToList();
            for (int i = 0; i < items.Count; i++) {
                var run = items[i];
                if (run.Url == null)
                    builder.Append(run.Text);
                else {
                    var label = new System.Text.StringBuilder(run.Text);
                    // Neighbouring runs with the same target but different styles are joined into
                    // one label, so a partly bold link is exported once.
                    while (i + 1 < items.Count && items[i + 1].Url == run.Url)
                        label.Append(items[++i].Text);
                    builder.Append(label);
                    // The target is shown in parentheses only when the label is not itself that
                    // address once normalised; for example, the label "Guide" maps to null and
                    // gets its target appended.
                    if (LinkTarget(label.ToString()) != run.Url)
                        builder.Append(" (").Append(run.Url).Append(")");
                }
            }
            return builder.ToString();
        }
    }
}
