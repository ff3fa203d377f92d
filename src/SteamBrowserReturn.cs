/*
 * Carries a sign-in handoff between two launcher processes and looks up localized catalog text.
 * The waiting process builds a link holding its process id and a random token, and creates a named
 * event under the same pair that only the current user may open. A second process started from
 * that link calls Handle, which checks the link and sets the event. The waiting side runs its
 * callback only after both the event fires and EnableAfterVerification is called, in either order.
 * QueryGameCatalog reads embedded JSON once and picks entry slot 1 for "zh", 2 for "ru" and 0
 * otherwise.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace SelreRa {
    internal sealed class SteamBrowserReturn:IDisposable {
        private const string Owner="CYMETIX.Launcher";
        [DllImport("user32.dll")]private static extern bool AllowSetForegroundWindow(int processId);
        private readonly object gate=new object();
        private readonly EventWaitHandle signal;
        private readonly Action activate;
        private RegisteredWaitHandle wait;
        /// <summary>
        /// verified and received must both be true before activation; activated makes it happen at
        /// most once; all four are read and written only under gate.
        /// </summary>
        private bool verified,received,activated,disposed;
        internal readonly string Destination;
        internal SteamBrowserReturn(Action activate) {
            this.activate=activate;
            byte[] noise=new byte[32]; var random=RandomNumberGenerator.Create();
            try {random.GetBytes(noise);}finally{if(random!=null)random.Dispose();}
            // 32 random bytes encode to 44 Base64 characters ending in one '=', so trimming leaves
            // exactly 43 URL-safe characters, the length ValidDestination requires.
            string token=Convert.ToBase64String(noise).TrimEnd('=').Replace('+','-').Replace('/','_');
            int pid=Process.GetCurrentProcess().Id;
            Destination="cymetix://login/complete?pid="+pid.ToString(CultureInfo.InvariantCulture)+"&request="+token;

            var rights=new EventWaitHandleAccessRule(WindowsIdentity.GetCurrent().User,EventWaitHandleRights.FullControl,AccessControlType.Allow);
            var security=new EventWaitHandleSecurity(); security.AddAccessRule(rights);
            // The access rule grants rights only to the current user's SID; created is false when
            // an event with this name already exists, and construction then fails.
            signal=new EventWaitHandle(false,EventResetMode.AutoReset,EventName(pid,token),out bool created,security);
            if(!created){signal.Dispose();throw new InvalidOperationException("Duplicate browser return");}
            // The wait runs once, with a seven-minute timeout; a timeout disposes the object
            // without ever calling activate.
            wait=ThreadPool.RegisterWaitForSingleObject(signal,(state,timedOut)=>{
                if(timedOut){Dispose();return;}
                lock(gate){received=true;}TryActivate();
            },null,TimeSpan.FromMinutes(7),true);
        }
        private static string EventName(int pid,string token){
            return "Local\\CYMETIX-BrowserReturn-"+pid.ToString(CultureInfo.InvariantCulture)+"-"+token;
        }
        internal void EnableAfterVerification(){
            lock(gate){if(disposed)return;verified=true;}TryActivate();
        }
        private void TryActivate(){
            // The decision is taken and activated is set under the lock, so concurrent callers
            // from the wait thread and EnableAfterVerification cannot both run activate, while
            // activate itself runs outside the lock.
            lock(gate){if(disposed||activated||!verified||!received)return;activated=true;}
            // An InvalidOperationException from activate is swallowed, and the object is always
            // disposed afterwards, ending the wait.
            try{activate();}catch(InvalidOperationException){}finally{Dispose();}
        }
        internal static bool ValidDestination(string value,out int pid,out string token){
            pid=0;token=null;
            // Inputs over 160 characters are rejected before the regex runs.
            if(value==null||value.Length>160)return false;
            var m=Regex.Match(value,@"^cymetix://login/complete\?pid=([1-9][0-9]{0,9})&request=([A-Za-z0-9_-]{43})$",RegexOptions.CultureInvariant);
            // The pattern allows up to ten digits, so a value such as 9999999999 matches but fails
            // int.TryParse and is rejected.
            if(!m.Success||!int.TryParse(m.Groups[1].Value,NumberStyles.None,CultureInfo.InvariantCulture,out pid))return false;
            token=m.Groups[2].Value;return true;
        }
        internal static int Handle(string value){
            // Returns 3 for a malformed link or denied access and 0 otherwise.
            if(!ValidDestination(value,out int pid,out string token))return 3;
            try{using(var signal=EventWaitHandle.OpenExisting(EventName(pid,token),EventWaitHandleRights.Modify)){
                // Lets the waiting process bring its window to the front before it is woken; the
                // API's result is ignored.
                AllowSetForegroundWindow(pid);signal.Set();return 0;
            }}catch(WaitHandleCannotBeOpenedException){return 0;}
            catch(UnauthorizedAccessException){return 3;}
        }
        internal static void Register(string executable){
            using(var classes=Registry.CurrentUser.CreateSubKey(@"Software\Classes")){Register(executable,classes);}
        }
        internal static void Register(string executable,RegistryKey classes){
            string path=Path.GetFullPath(executable);
            // Only an existing .exe with no double quote in its full path is accepted, since the
            // path is later wrapped in quotes inside the command string.
            if(!File.Exists(path)||!string.Equals(Path.GetExtension(path),".exe",StringComparison.OrdinalIgnoreCase)||path.IndexOf('"')>=0)
                throw new ArgumentException("Invalid launcher executable");
            string command="\""+path+"\" \"%1\"";
            using(var existingCommand=classes.OpenSubKey(@"cymetix\shell\open\command"))
            using(var existing=classes.OpenSubKey(@"cymetix")){
                // An existing cymetix key is taken over only if it carries this launcher's owner
                // marker or already runs the identical command; otherwise registration stops
                // before anything is written.
                if(existing!=null && !string.Equals(existing.GetValue("DOTA66Owner") as string,Owner,StringComparison.Ordinal) &&
                   (existingCommand==null || !string.Equals(existingCommand.GetValue("") as string,command,StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("Browser protocol belongs to another application");
            }
            using(var key=classes.CreateSubKey("cymetix")) {
                key.SetValue("","URL:CYMETIX Launcher");
                // The empty "URL Protocol" value is what marks the class as a URL protocol to
                // Windows.
                key.SetValue("URL Protocol","");
                key.SetValue("DOTA66Owner",Owner);
                using(var icon=key.CreateSubKey("DefaultIcon"))icon.SetValue("","\""+path+"\",0");
                using(var open=key.CreateSubKey(@"shell\open\command"))open.SetValue("",command);
            }
        }
        public void Dispose(){
            lock(gate){if(disposed)return;disposed=true;}
            // Unregistering stops further wait callbacks before the event handle is closed.
            if(wait!=null)wait.Unregister(null);
            signal.Dispose();
        }
    }
    internal static class QueryGameCatalog{
        private static readonly System.Collections.Generic.IDictionary<string,object> names,icons,honors;
        static QueryGameCatalog(){
            // If a resource is absent, the matching dictionaries stay null and every lookup falls
            // back to text derived from the raw value.
            using(var stream=typeof(QueryGameCatalog).Assembly.GetManifestResourceStream("SelreRa.QueryGameCatalog.json")){
                if(stream==null)return;using(var reader=new System.IO.StreamReader(stream)){
                    var root=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=4194304}.DeserializeObject(reader.ReadToEnd()) as System.Collections.Generic.IDictionary<string,object>;
                    names=root["names"] as System.Collections.Generic.IDictionary<string,object>;icons=root["icons"] as System.Collections.Generic.IDictionary<string,object>;}}
            using(var stream=typeof(QueryGameCatalog).Assembly.GetManifestResourceStream("SelreRa.QueryHonors.json")){
                if(stream!=null)using(var reader=new System.IO.StreamReader(stream)){
                    honors=new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as System.Collections.Generic.IDictionary<string,object>;}}
        }
        internal static string HonorDescription(string value){
            object entry;
            if(honors!=null && value!=null && honors.TryGetValue(value,out entry)){
                // Uses the localized slot only when it is non-blank, and otherwise falls back to
                // Name.
                var raw=entry as object[];int idx=L.Current=="zh"?1:L.Current=="ru"?2:0;
                if(raw!=null && raw.Length>idx && !string.IsNullOrWhiteSpace(Convert.ToString(raw[idx])))return Convert.ToString(raw[idx]);
            }
            return Name("honors",value);
        }
        internal static string Clean(string kind,string value){
            if(string.IsNullOrEmpty(value))return "";
            // Strips internal prefixes, so "npc_dota_hero_axe" with kind "heroes" becomes "axe"
            // and "item_blink" with kind "items" becomes "blink"; other kinds pass through
            // unchanged.
            string internalPrefix=kind=="heroes"?"npc_dota_hero_":kind=="items"?"item_":"";
            return internalPrefix.Length>0 && value.StartsWith(internalPrefix,StringComparison.Ordinal)?value.Substring(internalPrefix.Length):value;
        }
        internal static string Name(string kind,string value){
            // An empty value and the dash placeholder both map to the dash.
            if(string.IsNullOrEmpty(value)||value=="—")return "—";
            object entry;
            if(kind=="honors" && honors!=null && honors.TryGetValue(value,out entry)){
                var raw=entry as object[];int idx=L.Current=="zh"?1:L.Current=="ru"?2:0;
                if(raw!=null && raw.Length>idx){string d=Convert.ToString(raw[idx]);if(string.IsNullOrWhiteSpace(d))d=Convert.ToString(raw[0]);
                    // The short honor name is the text before the first ASCII or full-width colon,
                    // with parenthesized parts removed, so "Slayer (5): win" becomes "Slayer".
                    if(!string.IsNullOrWhiteSpace(d))return System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Split(d,"[:：]")[0],@"[（(][^）)]*[）)]","").Trim();}}
            if(names!=null && names.TryGetValue(kind+"/"+Clean(kind,value),out entry)){
                object[] raw=entry as object[];int idx=L.Current=="zh"?1:L.Current=="ru"?2:0;
                if(raw!=null && raw.Length>idx){
                    string localized=Convert.ToString(raw[idx]);
                    // A blank localized slot falls back to slot 0 before giving up on the entry.
                    if(string.IsNullOrWhiteSpace(localized))localized=Convert.ToString(raw[0]);
                    if(!string.IsNullOrWhiteSpace(localized))return localized;
                }
            }
            // With no catalog entry, honors go through L.T and other kinds show the cleaned key
            // with spaces, such as "power treads" for "item_power_treads".
            return kind=="honors"?L.T(value):Clean(kind,value).Replace('_',' ');
        }
        internal static string Icon(string kind,string value){
            object icon;string key=kind+"/"+Clean(kind,value);
            // An unknown icon returns the lookup key itself, such as "heroes/axe".
            return icons!=null && icons.TryGetValue(key,out icon)?Convert.ToString(icon):key;
        }
    }
    /// <summary>
    /// Plain mutable fields with no logic, holding the launcher's status, progress percent and UI
    /// flags for display.
    /// </summary>
    internal sealed class LauncherSnapshot {
        internal string Status, Phase, Launch, Client, Dota, Map, Consequence, News, NewsMeta;
        internal string Recovery, Path, DetectedClient, DetectedPath, ResultTitle, ResultMessage, ResultPhase;
        internal int Percent;
        internal bool CanLaunch, CanConfigure, CanRefresh, Active, CanCancel, Failed, Recover, HasNews, Minimize;
        internal bool Applying, MissingClient, HasResult, ResultFailed, Inspecting;
    }
}
