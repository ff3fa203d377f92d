/*
 * Binds a launch to one Steam account and session, then throws if either changes. The guard binds
 * the displayed account if it is active; otherwise Prepare waits for the selected client to report
 * a valid signed-in account. Check re-reads through ILauncherSteamAccounts and requires the same
 * client path, account id, Steam ID and session key. Any failure sets a sticky flag, so every
 * later Check throws the changed message.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace SelreRa
{
public sealed class LauncherSteamAccount
{
 public string State="unavailable";
 public uint AccountId;
 public string SteamId="";
 public string PersonaName="";
 public string ClientPath="";
 public string SessionKey="";
 /// <summary>
 /// Ready state with a nonzero id and non-empty Steam ID and session key.
 /// </summary>
 public bool Active{get{return State=="ready"&&AccountId!=0&&SteamId.Length>0&&SessionKey.Length>0;}}
 /// <summary>
 /// Also requires a 17-character Steam ID.
 /// </summary>
 internal bool WebAuthenticated{get{return State=="web_authenticated"&&AccountId!=0&&SteamId.Length==17&&SessionKey.Length>0;}}
 internal bool QueryReady{get{return Active||WebAuthenticated;}}
 public static string SteamIdFromAccount(uint account)
 {
  // The 64-bit ID is the base plus the account id. Account 1 gives 76561197960265729; account 0
  // gives an empty string.
  return account==0?"":(76561197960265728UL+account).ToString(CultureInfo.InvariantCulture);
 }
 public static string PersonaFromVdf(string text,string steamId)
 {
  // A leading BOM is stripped. The entry is found under users by Steam ID, and a missing entry
  // yields an empty name.
  var loginUsers=KeyValues.Parse(text.TrimStart('\uFEFF')).Find("users"); var user=loginUsers==null?null:loginUsers.Find(steamId);
  var persona=user==null?null:user.Get("PersonaName")??"";
  // Keeps at most 64 non-control characters, trimmed.
  return new string((persona??"").Where(c=>!char.IsControl(c)).Take(64).ToArray()).Trim();
 }
 internal static uint RegistryNumber(object value)
 {
  // Registry DWORDs arrive as int. The cast keeps the bits, so a negative value becomes a large
  // uint. Other values must be plain digits or yield 0.
  if(value is int)return (uint)(int)value;
  uint result;return uint.TryParse(Convert.ToString(value,CultureInfo.InvariantCulture),NumberStyles.None,CultureInfo.InvariantCulture,out result)?result:0;
 }
}

public sealed class LaunchAccountGuard
{
 public const string ChangedMessage="当前 Steam 账号或登录会话已变化，已停止本次启动。请确认主页账号后重新启动。";
 public const string UnavailableMessage="暂时无法确认所选客户端的当前账号，已停止启动。请确认 Steam 已登录后重试。";
 readonly string client;readonly ILauncherSteamAccounts accounts;readonly Action requestLogin;
 LauncherSteamAccount bound;bool failed;bool prepared;
 public LaunchAccountGuard(string selectedClient,ILauncherSteamAccounts accounts,LauncherSteamAccount displayedAccount,Action requestLogin)
 {
  // Only an active displayed account is bound, and as a copy, so later edits to the caller's
  // object cannot change the comparison.
  client=selectedClient;this.accounts=accounts;this.requestLogin=requestLogin;bound=displayedAccount!=null&&displayedAccount.Active?Copy(displayedAccount):null;
 }
 /// <summary>
 /// Returns a fresh copy for the same reason.
 /// </summary>
 public LauncherSteamAccount Snapshot{get{return bound==null?null:Copy(bound);}}
 public static LauncherSteamAccount Copy(LauncherSteamAccount value)
 {
  return value==null?null:new LauncherSteamAccount{State=value.State,AccountId=value.AccountId,SteamId=value.SteamId,ClientPath=value.ClientPath,SessionKey=value.SessionKey,PersonaName=value.PersonaName};
 }
 public void Prepare(CancellationToken token,IProgress<OperationProgress> progress)
 {
  token.ThrowIfCancellationRequested();
  // Already bound or prepared: just re-verify.
  if(prepared||bound!=null)
  {
   Check();
   prepared=true;
   return;
  }
  // Any exception, including cancellation, marks the guard failed before rethrowing.
  try
  {
   Stopwatch clock=Stopwatch.StartNew(); bool reported=false;
   SteamConnectionWait.Run(delegate
   {
    // A valid account is bound and ends the wait. A stopped client or signed-out state keeps
    // waiting; any other state throws the unavailable message.
    var current=Read();
    if(Valid(current))
    {
     bound=Copy(current);
     return true;
    }
    if(current==null||(current.State!="client_not_running"&&current.State!="signed_out"))
     throw new InvalidOperationException(UnavailableMessage);
    // The login prompt is reported only once, with progress -1.
    if(!reported)
    {
     progress.Report(new OperationProgress("login",-1,"请在所选客户端完成登录，确认当前账号后将继续启动。"));
     reported=true;
    }
    return false;
   },requestLogin,delegate
   {
    // Aborts the wait once the guard has been marked failed.
    if(failed)throw new InvalidOperationException(ChangedMessage);
   },()=>clock.Elapsed.TotalSeconds,()=>token.WaitHandle.WaitOne(100),token);
   // Confirms the just-bound session against a fresh read.
   Check();
   prepared=true;
  }
  catch{failed=true;throw;}
 }
 public void Check()
 {
  if(failed)throw new InvalidOperationException(ChangedMessage);
  try
  {
   var current=Read();
   // The bound account's path must also match the selected client.
   if(bound==null||!Valid(current)||!InstallationPath.Same(bound.ClientPath,client)||current.AccountId!=bound.AccountId||current.SteamId!=bound.SteamId||current.SessionKey!=bound.SessionKey)
    throw new InvalidOperationException(ChangedMessage);
  }
  catch{failed=true;throw;}
 }
 LauncherSteamAccount Read()
 {
  return accounts.Read(client,false);
 }
 bool Valid(LauncherSteamAccount account)
 {
  // The Steam ID must equal the one derived from the account id.
  return account!=null&&account.Active&&account.SteamId==LauncherSteamAccount.SteamIdFromAccount(account.AccountId)&&InstallationPath.Same(account.ClientPath,client);
 }
}
}
