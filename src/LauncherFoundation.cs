/*
 * Provides the launcher's shared services: UI text translation, client process start-up with
 * retries, launch command constants, XML settings storage, a Steam VDF parser and an installation
 * state holder. L loads an embedded JSON catalog once at type initialisation, and later calls to T
 * and F translate Chinese source text into the language chosen by Configure.
 * ProcessLaunchPolicy.Start runs a caller-supplied launch delegate and, only for an eligible
 * client executable, retries once through the shell and then optionally through an elevated
 * "runas" start. Preferences round-trips settings through an XML file that is written to a
 * temporary copy first, and KeyValues turns Steam configuration text into an ordered key tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Web.Script.Serialization;

namespace SelreRa {
    // Embedded language catalog. Source strings remain stable Simplified Chinese.
    public static class L {
        /// <summary>
        /// Maps each Simplified Chinese source string to two translations: index 0 is used for
        /// English and index 1 for Russian, as T selects. The static constructor rejects any entry
        /// that does not have exactly two non-blank values.
        /// </summary>
        private static readonly Dictionary<string, string[]> catalog;
        /// <summary>
        /// Holds patterns built from catalog keys that contain placeholders, in catalog enumeration
        /// order; T uses the first one that matches.
        /// </summary>
        private static readonly List<Template> templates = new List<Template>();
        private static readonly CultureInfo systemCulture = System.Globalization.CultureInfo.CurrentUICulture;
        /// <summary>
        /// current only ever holds "zh", "en" or "ru", because Configure assigns it from Resolve.
        /// </summary>
        private static string current = "zh"; private static EventHandler changedHandlers;
        public static event EventHandler Changed {
            // Adds and removes handlers with a compare-exchange loop, retrying until no other
            // thread replaced the list in between, so concurrent subscribers are not lost.
            add { EventHandler a=changedHandlers,b; do { b=a; EventHandler c=(EventHandler)Delegate.Combine(b,value); a=Interlocked.CompareExchange(ref changedHandlers,c,b);} while(!ReferenceEquals(a,b)); }
            remove { EventHandler a=changedHandlers,b; do { b=a; EventHandler c=(EventHandler)Delegate.Remove(b,value); a=Interlocked.CompareExchange(ref changedHandlers,c,b);} while(!ReferenceEquals(a,b)); }
        }
        public static string Current { get { return current; } }
        /// <summary>
        /// Any code other than "ru" or "en" maps to zh-CN.
        /// </summary>
        public static CultureInfo Culture { get { return CultureInfo.GetCultureInfo(current=="ru"?"ru-RU":current=="en"?"en-US":"zh-CN"); } }

        /// <summary>
        /// If the resource is missing or an entry is incomplete, this constructor throws, and every
        /// later use of L fails with a TypeInitializationException.
        /// </summary>
        static L() {
            using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("SelreRa.Translations.json")) {
                if(stream==null) throw new InvalidOperationException("Missing embedded translations.");
                using(StreamReader reader=new StreamReader(stream)) catalog=new JavaScriptSerializer().Deserialize<Dictionary<string,string[]>>(reader.ReadToEnd());
            }
            // Reject an incomplete catalog at startup rather than leaking source text at runtime.
            foreach(var e in catalog) {
                if(e.Value==null || e.Value.Length!=2 || string.IsNullOrWhiteSpace(e.Value[0]) || string.IsNullOrWhiteSpace(e.Value[1]))
                    throw new InvalidOperationException("Incomplete translation: "+e.Key);
                if(!e.Key.Contains("{0}")) continue;
                string rx=Regex.Escape(e.Key);
                // Only {0} to {3} become lazy named groups v0 to v3, and higher placeholders stay
                // literal. Example: key "A{0}B" escapes to "A\{0}B" and then becomes
                // "A(?<v0>.*?)B".
                for(int i=0;i<4;i++) rx=rx.Replace(Regex.Escape("{"+i+"}"),"(?<v"+i+">.*?)");
                // The anchors force the whole source to match, and Singleline lets a captured
                // value span line breaks.
                templates.Add(new Template{Pattern=new Regex("^"+rx+"$",RegexOptions.Singleline|RegexOptions.CultureInvariant),Values=e.Value});
            }
        }

        /// <summary>
        /// Anything other than the three codes, including null or different casing, becomes "auto".
        /// </summary>
        public static string Normalize(string selection) {
            return selection=="zh" || selection=="en" || selection=="ru" ? selection : "auto";
        }
        /// <summary>
        /// With "auto", the system culture's two-letter name is honoured only for en or ru. A null
        /// culture or any other language gives zh.
        /// </summary>
        public static string Resolve(string selection, CultureInfo system) {
            selection=Normalize(selection);
            if(selection!="auto") return selection;
            string name=system==null ? "" : system.TwoLetterISOLanguageName;
            return name=="en" || name=="ru" ? name : "zh";
        }
        public static void Configure(string selection) {
            // Uses the culture captured at type initialisation rather than the thread's current
            // one, so "auto" still resolves correctly after an earlier call has overwritten
            // CurrentUICulture.
            string resolved=Resolve(selection,systemCulture); bool changed=current!=resolved; current=resolved;
            // Changes only the calling thread's UI culture. Changed fires, with a null sender,
            // only when the resolved language actually differs.
            Thread.CurrentThread.CurrentUICulture=Culture; if(changed && changedHandlers!=null) changedHandlers(null,EventArgs.Empty);
        }
        public static string T(string source) {
            // Chinese is the source language, so text passes through unchanged; null and empty are
            // returned as given.
            if(string.IsNullOrEmpty(source) || current=="zh") return source;
            int index=current=="ru"?1:0; string[] exact;
            // An exact key match takes priority over any template.
            if(catalog.TryGetValue(source,out exact)) return exact[index];
            foreach(Template template in templates) {
                Match match=template.Pattern.Match(source);
                if(match.Success) {
                    object[] values=new object[4];
                    // Each captured piece is translated recursively, and groups that do not exist
                    // yield "", which T returns unchanged. Example: "A你好B" against "A{0}B" gives
                    // values[0]=T("你好"), and that value is formatted into the chosen translation.
                    for(int i=0;i<values.Length;i++) values[i]=T(match.Groups["v"+i].Value);
                    return string.Format(Culture,template.Values[index],values);
                }
            }
            // Text that matches no key or template is shown untranslated.
            return source;
        }
        /// <summary>
        /// The unformatted text with its placeholders is the catalog key, so translation happens
        /// before the values are inserted.
        /// </summary>
        public static string F(string source, params object[] values) { return string.Format(Culture,T(source),values); }
        public static int EntryCount { get { return catalog.Count; } }
        private sealed class Template { public Regex Pattern; public string[] Values; }
    }
    // Keeps normal launch direct. Elevation is attempted only after failures it explicitly identifies.
    public static class ProcessLaunchPolicy {
        /// <summary>
        /// Only native codes 5 and 740 count as a permission rejection that may earn a retry.
        /// </summary>
        internal static bool PermissionRejected(Win32Exception error) {
            // 740 is the corresponding ShellExecute code when Windows requires elevation.
            return error.NativeErrorCode==5 || error.NativeErrorCode==740;
        }
        /// <summary>
        /// A retry is allowed only when the original was a direct start of an absolute path
        /// recognised by Steam.IsClientExecutable, with no redirected streams. The shell start it
        /// becomes cannot redirect streams.
        /// </summary>
        private static bool CanUseClientShell(ProcessStartInfo start) {
            return !start.UseShellExecute && Path.IsPathRooted(start.FileName)
                && Steam.IsClientExecutable(start.FileName) && !start.RedirectStandardOutput
                && !start.RedirectStandardError && !start.RedirectStandardInput;
        }
        /// <summary>
        /// Copies only the file name, arguments and working directory; other settings on the
        /// original start info, such as environment variables, are not carried over.
        /// </summary>
        private static ProcessStartInfo ClientShell(ProcessStartInfo start,string verb) {
            return new ProcessStartInfo(start.FileName,start.Arguments){UseShellExecute=true,Verb=verb,
                WorkingDirectory=start.WorkingDirectory};
        }
        internal static bool TryElevateClient<T>(ProcessStartInfo start,Win32Exception rejection,
            Func<ProcessStartInfo,T> launch,Action check,out T process) {
            process=default(T);
            // Returns false without calling check or launch when the error is not a permission
            // rejection or the start is ineligible.
            if(!PermissionRejected(rejection) || !CanUseClientShell(start)) return false;
            // check runs before the consent prompt; if it throws, nothing is launched.
            check(); Log.Info("process","client_elevation_requested","Requesting Windows UAC consent for the selected client.");
            try { process=launch(ClientShell(start,"runas")); return true; }
            catch(Win32Exception e) {
                // Code 1223 becomes a cancellation without logging; any other failure is logged
                // here and rethrown to the caller.
                if(e.NativeErrorCode==1223) throw new OperationCanceledException();
                Log.Error("process","client_elevation_rejected","win32="+e.NativeErrorCode,e); throw;
            }
        }
        // Only the confirmed client may ever be elevated or sent through a second shell.
        public static T Start<T>(ProcessStartInfo start,bool client,Func<ProcessStartInfo,T> launch,
            Action beforeShellRetry=null,bool requestElevation=false) {
            // Tries the request as given first. Shell and elevated retries happen only for a
            // client whose direct start was rejected for permission.
            try { return launch(start); } catch(Win32Exception first) {
                // For the client, code 1223 is treated as cancellation and is not logged.
                if(client && first.NativeErrorCode==1223) throw new OperationCanceledException();
                Log.Error("process","start_failed","kind="+(client?"client":"workshop_worker")+
                    "; win32="+first.NativeErrorCode+"; executable="+start.FileName,first);
                // A workshop worker never gets a retry; its first failure goes straight to
                // Failure.
                if(client && PermissionRejected(first) && CanUseClientShell(start)) {
                    // CreateProcess has failed immediately; retry the same confirmed client once.
                    if(beforeShellRetry!=null) beforeShellRetry();
                    Log.Info("process","client_shell_retry",
                        "The failed direct request was not delivered; retrying the same client and arguments once.");
                    try { return launch(ClientShell(start,"open")); }
                    catch(Win32Exception second) {
                        T elevated;
                        // Elevation needs both the flag and beforeShellRetry, because that
                        // callback is reused as TryElevateClient's pre-prompt check. If
                        // TryElevateClient returns false, the second error is reported.
                        if(requestElevation && beforeShellRetry!=null) {
                            // A cancellation thrown inside TryElevateClient propagates unchanged;
                            // only a Win32 failure of the elevated start gets the elevation
                            // message.
                            try { if(TryElevateClient(start,second,launch,beforeShellRetry,out elevated))
                                return elevated; } catch(Win32Exception third) { throw Failure(third,true,true); }
                        }
                        throw Failure(second,true);
                    }
                }
                // Failure returns an exception rather than throwing, so each call site shows its
                // own throw.
                throw Failure(first,client);
            }
        }
        private static Exception Failure(Win32Exception error,bool client,bool attemptedElevation=false) {
            // Checks run in order: cancellation, then the elevation message, then the permission
            // message, then a generic message chosen by kind. The Win32 error is kept as
            // InnerException.
            if(client && error.NativeErrorCode==1223) return new OperationCanceledException();
            Log.Error("process","start_rejected","kind="+(client?"client":"workshop_worker")+
                "; win32="+error.NativeErrorCode,error);
            if(attemptedElevation) return new InvalidOperationException(
                "Windows 未能以管理员权限启动所选客户端。请检查客户端路径和系统安全提示。",error);
            if(client && PermissionRejected(error)) return new InvalidOperationException(
                "Windows 拒绝启动所选客户端。请从桌面手动打开同一个 Steam 或蒸汽平台，登录后重试。",error);
            return new InvalidOperationException(client
                ? "Windows 无法启动所选客户端，请检查客户端运行权限或系统安全提示后重试。"
                : "Windows 无法启动地图更新助手，请检查启动器文件权限或系统安全提示后重试。",error);
        }
    }
    public static class Game {
        public const string WorkshopId = "3013669896";
        /// <summary>
        /// The map command gets a leading '+' when appended in Arguments so it runs as a console
        /// command after the config is executed.
        /// </summary>
        public const string EngineArguments = "-applaunch 570 -con_logfile +exec selrera_control.cfg";
        public const string MapCommand = "dota_launch_custom_game 3013669896 dota";
        public const string WtfMapCommand = "dota_launch_custom_game 3013669896 wtf";
        public const string Arguments = EngineArguments + " +dota_launch_custom_game 3013669896 dota";
        /// <summary>
        /// Variant that omits the control config exec but still launches the same map.
        /// </summary>
        public const string ArgumentsWithoutControl = "-applaunch 570 -console -con_logfile " +
            "+con_enable 1 +hideconsole +dota_launch_custom_game 3013669896 dota";
        public const string WorkshopPage = "https://steamcommunity.com/sharedfiles/filedetails/?id=" + WorkshopId;
        /// <summary>
        /// Carries the same command as MapCommand, with the spaces percent-encoded as %20 for the
        /// URI.
        /// </summary>
        public const string LaunchUri =
            "steam://run/570//+dota_launch_custom_game%203013669896%20dota/";
        internal static bool IsLocalMapCommand(string command) {
            // An exact ordinal comparison; only these two commands are accepted.
            return command==MapCommand || command==WtfMapCommand;
        }
    }
    /// <summary>
    /// Field initialisers are the defaults, and Load starts from them for any missing element.
    /// </summary>
    public sealed class Preferences {
        public string SteamExe="";
        public string Language="auto";
        public bool UpdateBeforeLaunch=true;
        public bool AutoDiagnostics=true;
        public bool MinimizeAfterLaunch=false;
        public bool ReduceMotion=false;
        public bool AutoReconnect=false;
        public static string DataDirectory {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelreRaLauncher"); } }
        public static string FilePath { get { return Path.Combine(DataDirectory,"settings.xml"); } }
        public static Preferences Load(string path) {
            Preferences p=new Preferences();
            // A missing file gives the defaults, while malformed XML throws from d.Load to the
            // caller.
            if(!File.Exists(path)) return p;
            // DTD processing is prohibited and no resolver is set, so no external entity or DTD is
            // loaded.
            using(XmlReader r=XmlReader.Create(path,new XmlReaderSettings { DtdProcessing=DtdProcessing.Prohibit, XmlResolver=null })) {
                XmlDocument d=new XmlDocument(); d.XmlResolver=null; d.Load(r);
                XmlNode n=d.SelectSingleNode("/settings/steamExe"); if(n!=null) p.SteamExe=n.InnerText;
                var lang=d.SelectSingleNode("/settings/language"); p.Language=L.Normalize(lang==null?"auto":lang.InnerText);
                var upd=d.SelectSingleNode("/settings/updateBeforeLaunch"); var min=d.SelectSingleNode("/settings/minimizeAfterLaunch");
                // Default-true options stay true unless the text is exactly "false", and
                // default-false options become true only for exactly "true". Example: "False"
                // leaves UpdateBeforeLaunch true.
                p.UpdateBeforeLaunch=upd==null || upd.InnerText!="false"; p.MinimizeAfterLaunch=min!=null && min.InnerText=="true";
                var motion=d.SelectSingleNode("/settings/reduceMotion"); p.ReduceMotion=motion!=null && motion.InnerText=="true";
                var diag=d.SelectSingleNode("/settings/autoDiagnostics"); p.AutoDiagnostics=diag==null || diag.InnerText!="false";
                var reconnect=d.SelectSingleNode("/settings/autoReconnect"); p.AutoReconnect=reconnect!=null && reconnect.InnerText=="true";
            }
            return p;
        }
        public void Save(string path) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The existing file is swapped only after the temp file is fully written and closed. A
            // leftover temp file from an earlier attempt is overwritten.
            string temp=path+".tmp";
            using(XmlWriter w=XmlWriter.Create(temp,new XmlWriterSettings { Indent=true, Encoding=new UTF8Encoding(false) })) {
                w.WriteStartElement("settings"); w.WriteElementString("steamExe",SteamExe);
                w.WriteElementString("language",L.Normalize(Language));
                w.WriteElementString("updateBeforeLaunch",UpdateBeforeLaunch?"true":"false");
                w.WriteElementString("autoDiagnostics",AutoDiagnostics?"true":"false");
                w.WriteElementString("autoReconnect",AutoReconnect?"true":"false");
                w.WriteElementString("reduceMotion",ReduceMotion?"true":"false");
                w.WriteElementString("minimizeAfterLaunch",MinimizeAfterLaunch?"true":"false"); w.WriteEndElement();
            }
            // File.Replace needs an existing destination, so the first save moves the temp file
            // instead.
            if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path);
        }
    }
    // Parser for Steam's VDF; children preserves sibling order at every level.
    public sealed class KeyValues {
        /// <summary>
        /// Value stays null for a node whose value was a brace block; such a node holds its entries
        /// in Children.
        /// </summary>
        public string Key, Value;
        public List<KeyValues> Children = new List<KeyValues>();
        /// <summary>
        /// Comparison ignores case, and with duplicate keys the first sibling wins.
        /// </summary>
        public KeyValues Find(string key) { return Children.FirstOrDefault(n => string.Equals(n.Key,key,StringComparison.OrdinalIgnoreCase)); }
        public string Get(string key) { KeyValues n=Find(key); return n==null?null:n.Value; }
        /// <summary>
        /// The returned root has a null key, and the top-level pairs are its children.
        /// </summary>
        public static KeyValues Parse(string text) { int i=0; KeyValues r=new KeyValues(); ParseChildren(text,ref i,r,false,0); return r; }
        /// <summary>
        /// nested tells whether a closing brace is expected. Depth beyond 32 throws, which bounds
        /// recursion on hostile or broken files.
        /// </summary>
        private static void ParseChildren(string text, ref int offset, KeyValues parent, bool nested, int depth) {
            if(depth>32) throw new FormatException("Steam 配置文件嵌套过深。");
            string key;
            while((key=Token(text,ref offset))!=null) {
                // A nested call returns at its closing brace with offset already past it; at top
                // level that brace is an error.
                if(key=="}") { if(!nested) throw new FormatException("Steam 配置括号不匹配。"); return; }
                if(key=="{") throw new FormatException("Steam 配置缺少键名。");
                string value=Token(text,ref offset);
                // A key followed by end of text or '}' has no value.
                if(value==null || value=="}") throw new FormatException("Steam 配置缺少键值。");
                KeyValues child=new KeyValues { Key=key }; parent.Children.Add(child);
                if(value=="{") ParseChildren(text,ref offset,child,true,depth+1); else child.Value=value;
            }
            if(nested) throw new FormatException("Steam 配置缺少结束括号。");
        }
        private static string Token(string text, ref int offset) {
            while(offset<text.Length) { char c=text[offset];
                // Skips whitespace, byte-order-mark characters and // comments up to the end of
                // the line; null means the text is exhausted.
                if(char.IsWhiteSpace(c)||c=='\uFEFF') { offset++; continue; }
                if(c=='/' && offset+1<text.Length && text[offset+1]=='/') {
                    while(offset<text.Length && text[offset]!='\n') offset++;
                    continue;
                }
                break;
            }
            if(offset>=text.Length) return null;
            // Braces are always single-character tokens, even without surrounding whitespace.
            char start=text[offset++]; if(start=='{' || start=='}') return start.ToString();
            StringBuilder b=new StringBuilder();
            if(start=='"') {
                while(offset<text.Length) {
                    char c=text[offset++];
                    if(c=='"') return b.ToString();
                    // Only \\ and \" are unescaped, so other sequences keep their backslash.
                    // Example: "C:\\Steam\n" yields C:\Steam\n with the \n left as two characters.
                    if(c=='\\' && offset<text.Length && (text[offset]=='\\'||text[offset]=='"')) c=text[offset++];
                    b.Append(c);
                }
                // A quote that is never closed is an error, not a truncated token.
                throw new FormatException("Steam 配置引号不完整。");
            } else {
                b.Append(start);
            }
            while(offset<text.Length && !(char.IsWhiteSpace(text[offset])||text[offset]=='{'||text[offset]=='}')) b.Append(text[offset++]);
            return b.ToString();
        }
    }
    public sealed class Installation {
        /// <summary>
        /// String fields start empty rather than null, so consumers can read them without null
        /// checks.
        /// </summary>
        public string SteamExe="", DotaDirectory="", WorkshopDirectory="", Warning="", SelectionReason="";
        internal string WorkshopId=Game.WorkshopId; public string DotaBuildId="";
        public int DotaStateFlags; public bool DotaPresent, WorkshopPresent, DotaUpdatePending;
        /// <summary>
        /// The chosen client, or the one the registry names when none is chosen; a chosen path
        /// that is no longer a client gives an empty SteamExe.
        /// </summary>
        public static Installation Detect(string requested) {
            return Steam.Inspect(Steam.FindExe(requested));
        }
    }
}
