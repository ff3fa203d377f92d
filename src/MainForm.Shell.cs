/*
 * Runs the launcher as a hidden controller behind a WPF-hosted shell window. Once the modern shell
 * is enabled, this form stays alive off-screen and a RecordsWorkspaceForm becomes the visible
 * window. The shell calls the internal Shell* members to read a LauncherSnapshot, run commands,
 * save preferences, drive self-updates and send support reports. Lobby, store, party and
 * map-folder requests all go through OpenLobbyOrMapFolderAsync with different arguments.
 * Preference writes share one pattern: change the value in memory, save unless in preview, and
 * restore the old value if saving throws. Most state changes end with RefreshPresentation so the
 * shell redraws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace SelreRa
{
public sealed partial class MainForm : ChromeForm
{
 /// <summary>
 /// Add and remove retry with CompareExchange until the field presentationChanged is unchanged between read and
 /// write, so concurrent subscribers are never lost.
 /// </summary>
 internal event Action ShellChanged
 {
  add
  {
   Action seen=presentationChanged,previous;
   do{previous=seen;seen=Interlocked.CompareExchange(ref presentationChanged,(Action)Delegate.Combine(previous,value),previous);}
   while(seen!=previous);
  }
  remove
  {
   Action seen=presentationChanged,previous;
   do{previous=seen;seen=Interlocked.CompareExchange(ref presentationChanged,(Action)Delegate.Remove(previous,value),previous);}
   while(seen!=previous);
  }
 }
 /// <summary>
 /// In shell mode, dialogs are parented to the visible shell window rather than to this hidden
 /// form.
 /// </summary>
 internal IWin32Window DialogOwner { get { return shellEnabled&&recordsWindow!=null ? (IWin32Window)recordsWindow : this; } }
 internal RecordsWorkspaceForm ModernWindow { get { return shellEnabled ? recordsWindow : null; } }
 /// <summary>
 /// Does nothing once the shell is enabled. The shell window is created in the Shown handler, so
 /// this must run before the form is first shown, or recordsWindow stays null.
 /// </summary>
 public void EnableModernShell(bool? queryIntegration=null)
 {
  if(shellEnabled) return;
  ColorEmoji.Preload();
  shellEnabled=true;Text="DOTA66 background controller";Opacity=0;ShowInTaskbar=false;
  Shown+=delegate{
   // Shrinks, moves off-screen and minimizes the controller so only the shell window is seen while
   // this form keeps running.
   Width=Height=1;Left=Top=-32000;WindowState=FormWindowState.Minimized;
   OpenRecordsWorkspace(queryIntegration);
  };
  // The flag is set before the shell window is closed, so it is already true while that window
  // closes.
  FormClosed+=delegate{shellControllerClosed=true;if(recordsWindow!=null)recordsWindow.Close();};
 }
 internal Task OpenFixedLobby(string map)
 {
  // Only the two known map keys are accepted; anything else throws before any work starts.
  if(map!="dota"&&map!="wtf")throw new ArgumentOutOfRangeException("map");
  // The positional arguments choose the target: the first opens the map folder, the second opens
  // party features, the third names a map and the fourth opens the store.
  return OpenLobbyOrMapFolderAsync(false,false,map,false);
 }
 internal Task OpenStoreAsync()
 {
  return OpenLobbyOrMapFolderAsync(false,false,null,true);
 }
 /// <summary>
 /// Because this is async void, failures are caught here and shown through SetError instead of
 /// escaping the caller.
 /// </summary>
 private async void OpenMapFolder()
 {
  try{await OpenLobbyOrMapFolderAsync(true);}
  catch(Exception x){SetError(x.Message,RecoveryAction.None);}
 }
 internal Task OpenPartySocialAsync(){return OpenLobbyOrMapFolderAsync(false,true);}
 internal void SetShellLobby(FixedLobbySurface surface){fixedLobby=surface;}
 internal void ShowShell(bool settingsView)
 {
  // Does nothing if the shell window was never created or is already disposed.
  if(recordsWindow!=null && !recordsWindow.IsDisposed){recordsWindow.ShowLauncher(settingsView);recordsWindow.Show();recordsWindow.Activate();}
 }
 private void MinimizeLauncher(){ if(shellEnabled && recordsWindow!=null) recordsWindow.WindowState=FormWindowState.Minimized; else WindowState=FormWindowState.Minimized; }
 /// <summary>
 /// Builds the session and its surface, and the wired callbacks capture this session, account and
 /// installation for the surface's whole lifetime.
 /// </summary>
 private FixedLobbySurface CreateLobbySurface(string selected,LauncherSteamAccount account,string map,Installation selectedInstallation)
 {
  FixedLobbySession session=new FixedLobbySession(selected,account,map);
  session.AutoReconnect=preferences.AutoReconnect;
  session.MapFreshnessProbe=token=>LobbyMapUpdateCheck.Check(selectedInstallation,DateTime.UtcNow,token);
  FixedLobbySurface created=new FixedLobbySurface(session,
   delegate(string match,bool automatic){return DeliverMatchConnectionAsync(session,match,automatic);},
   SaveLobbyAutoReconnect);
  // In preview, no ready-check sound loader is set.
  if(!preview) created.LoadReadyCheckSound=delegate{return ReadySoundResource.FixedReadyCheckSound();};
  // Dota presence is read once here, so the surface keeps this value even if the installation
  // changes later. Update-pending below works the same way.
  created.PartyDotaMissing=!selectedInstallation.DotaPresent;
  // Evaluated on each call: a map update is offered only for a lobby with a map, this is
  // not a preview, and the surface is an interactive lobby whose map is outdated.
  created.CanUpdateLobbyMap=()=>map!=null && !preview &&
   created.InteractiveLobby && created.LobbyMapOutdated;
  created.UpdateLobbyMapAsync=()=>RepairDismissedMap(session,map,account);
  bool cachedDotaUpdatePending=selectedInstallation.DotaUpdatePending;
  created.DotaUpdatePending=()=>cachedDotaUpdatePending;
  return created;
 }
 /// <summary>
 /// Returns false and restores the previous value if the save throws, so memory and file stay in
 /// agreement. In preview the value changes in memory only.
 /// </summary>
 private bool SaveLobbyAutoReconnect(bool enabled)
 {
  bool previous=preferences.AutoReconnect;
  preferences.AutoReconnect=enabled;
  try
  {
   if(!preview)preferences.Save(Preferences.FilePath);
   return true;
  }
  catch(Exception x)
  {
   preferences.AutoReconnect=previous;
   Log.Error("lobby","auto_reconnect_save_failed",
    "Could not save the auto-reconnect preference.",x);
   return false;
  }
 }
 internal bool LibraryMapInstalled{get{return installation!=null && installation.WorkshopPresent;}}
 internal bool LibraryPreview{get{return preview;}}
 internal NotesResult LibraryLodNews{get{return news;}}
 internal void OpenGameLink(bool community,bool wtfNews)
 {
  OpenExternal(community ? "https://group.example/q/community" : "https://steamcommunity.com/sharedfiles/filedetails/?id="+(wtfNews?"3836640244":Game.WorkshopId));
 }
 internal LauncherSteamAccount RepairAccount
 {
  get
  {
   // Returns null unless a real, non-preview install with Dota has a live shell showing an active
   // account.
   if(preview || installation==null || !installation.DotaPresent || recordsWindow==null || recordsWindow.IsDisposed)return null;
   LauncherSteamAccount account=recordsWindow.DisplayedLaunchAccount;
   // The account must belong to the same client executable, compared without regard to case.
   if(account==null || !account.Active || !String.Equals(account.ClientPath,installation.SteamExe,StringComparison.OrdinalIgnoreCase))return null;
   return account;
  }
 }
 /// <summary>
 /// False whenever either side is null or inactive. Otherwise every identity field and the client
 /// path must match.
 /// </summary>
 internal static bool SameRepairAccount(LauncherSteamAccount expected,LauncherSteamAccount actual)
 {
  return expected!=null && actual!=null && expected.Active && actual.Active &&
   expected.AccountId==actual.AccountId && expected.SteamId==actual.SteamId && expected.SessionKey==actual.SessionKey &&
   String.Equals(expected.ClientPath,actual.ClientPath,StringComparison.OrdinalIgnoreCase);
 }
 internal bool RepairingMap{get;private set;}
 internal string MapRepairResult{get;private set;}
 internal string LaunchResultGame{get;private set;}
 private void RecordLaunchResult(string title,string message,bool failure,string stoppedPhase=null)
 {
  // Records the result and redraws. ClearLaunchResult below does not redraw; DismissLaunchResult
  // does both.
  launchResultTitle=title;launchResultMessage=message;launchResultPhase=stoppedPhase;launchResultFailed=failure;
  RefreshPresentation();
 }
 private void ClearLaunchResult()
 {
  launchResultTitle=launchResultMessage=launchResultPhase=null;
  launchResultFailed=false;
 }
 internal void DismissLaunchResult(){ClearLaunchResult();RefreshPresentation();}
 internal LauncherSnapshot ShellSnapshot()
 {
  // Either news or its notes may be missing, and the summary then falls back to a syncing or
  // unavailable message.
  WorkshopNotes notes=news==null?null:news.Notes;
  string summary=notes==null
   ? L.T(refreshingNews?"正在同步最新说明…":"暂时无法读取，可前往工坊查看原文。")
   : NotesText.CardSummary(notes,notes.ChangesCurrent && !news.ChangesUnavailable);
  string important=notes==null?"":NotesText.Important(NotesText.FromBbCode(notes.Description));
  // The important section is added only if it isn't already in the summary. For example, summary
  // "A" with important "B" becomes "A", a blank line, then "B".
  if(important!="" && !summary.Contains(important))summary=summary+"\n\n"+important;
  // Assumes installation is not null. Launch is blocked only while a fixed lobby is opening and
  // busy at the same time. Recover requires a failure that has a recovery action, with nothing
  // busy or waiting.
  return new LauncherSnapshot{
   Status=L.T(status),Phase=L.T(phase),Launch=L.T("进入游戏大厅"),
   CanLaunch=!closing && !UpdaterApplying && !protocolPreparing && (!fixedLobbyOpening || !busy),
   CanConfigure=!busy && !inspecting && !waitingForGame && !UpdaterApplying && !closing,
   CanRefresh=refresh.Enabled,Active=busy || waitingForGame || closing,CanCancel=cancel.Enabled,Failed=failed,
   Recover=failed && recoveryAction!=RecoveryAction.None && !busy && !waitingForGame,
   Recovery=recover.Text,Percent=percent,Applying=UpdaterApplying,
   Client=L.T(Steam.ClientName(installation.SteamExe))+" · "+L.T(installation.SteamExe!=""?"已安装":"未找到"),
   Dota=L.T(running?"运行中":installation.DotaPresent?"已安装":"未安装"),
   Map=L.T(MapState()),
   Consequence=L.T(installation.DotaPresent && !installation.WorkshopPresent?"进入大厅前会自动下载地图。":"在大厅加入房间，比赛就绪后自动进入对局。"),
   News=summary,HasNews=notes!=null,
   NewsMeta=notes==null?"":WorkshopNotes.LocalDate(notes.UpdatedUnix).ToString("yyyy-MM-dd")+" · "+
    L.T(refreshingNews?"正在检查":news.Offline?"离线缓存":news.ChangesUnavailable?"说明已同步":"已同步"),
   Path=preferences.SteamExe,Minimize=preferences.MinimizeAfterLaunch,
   MissingClient=!inspecting && installation.SteamExe=="",
   DetectedClient=L.T(inspecting?"正在检测客户端…":String.IsNullOrEmpty(installation.SteamExe)?"未找到客户端":Steam.ClientName(installation.SteamExe)),
   DetectedPath=inspecting?"":installation.SteamExe,Inspecting=inspecting,
   HasResult=!String.IsNullOrEmpty(launchResultTitle),
   ResultTitle=L.T(launchResultTitle??""),ResultMessage=L.T(launchResultMessage??""),ResultPhase=L.T(launchResultPhase??""),
   ResultFailed=launchResultFailed
  };
 }
 internal void OpenShellSupport(System.Windows.FrameworkElement origin)
 {
  // Returns silently when support actions are blocked or the shell is gone.
  if(!SupportActionsAllowed || recordsWindow==null||recordsWindow.IsDisposed)return;
  RecordsWorkspace shell=(RecordsWorkspace)recordsWindow.ContentRoot;
  // Error text is passed only in the failed state. Without an origin, the keyboard-focused element
  // is used as the anchor.
  shell.ShowSupportFrom(this,failed?L.T(status):null,origin??(System.Windows.Input.Keyboard.FocusedElement as System.Windows.FrameworkElement));
 }
 internal void ShellCommand(string command)
 {
  // Unknown commands are ignored. Error and diagnostics both open the shell support view whenever
  // the shell exists.
  switch(command)
  {
   case "lobby": case "launch": FixedLobbyClickAsync();break;
   case "cancel": cancel.InvokeAction();break;
   case "refresh": refresh.InvokeAction();break;
   case "recover": recover.InvokeAction();break;
   case "error": if(shellEnabled && recordsWindow!=null)OpenShellSupport(null);else errorDetails.InvokeAction();break;
   case "notes": if(shellEnabled && recordsWindow!=null)recordsWindow.ShowNotes(news);else readNotes.InvokeAction();break;
   case "workshop": workshop.InvokeAction();break;
   case "downloads": downloads.InvokeAction();break;
   case "folder": folder.InvokeAction();break;
   case "invite": invite.InvokeAction();break;
   case "website": website.InvokeAction();break;
   case "logs": exportDiagnostics.InvokeAction();break;
   case "diagnostics": if(shellEnabled && recordsWindow!=null)OpenShellSupport(null);else diagnosticReports.InvokeAction();break;
   case "updates": checkUpdate.InvokeAction();break;
  }
 }
 internal async Task<string> ShellBrowse(string current)
 {
  // Cancelling the dialog returns the current path unchanged.
  using(var dialog=new OpenFileDialog{Filter=L.T("客户端程序 (steam.exe / steamchina.exe)")+"|steam.exe;steamchina.exe",CheckFileExists=true})
   return dialog.ShowDialog(DialogOwner)==DialogResult.OK ? dialog.FileName : current;
 }
 internal async Task<bool> ShellSave(string path,bool minimizeAfter)
 {
  // The new path is applied before inspection. If inspection throws, the old path is restored and
  // pathError is set, which ShellPathInvalid exposes.
  var previous=preferences.SteamExe;preferences.SteamExe=path;pathError=false;
  try{await InspectAsync(path,true,minimizeAfter);return true;}
  catch(Exception x){preferences.SteamExe=previous;pathError=true;SetError(x.Message,RecoveryAction.Retry);return false;}
 }
 internal bool ShellPathInvalid{get{return pathError;}}
 internal void ShellLanguage(string languageCode)
 {
  ChangeLanguage(languageCode);
  if(recordsWindow!=null)recordsWindow.RelocalizeLauncher(this);
 }
 internal string ShellPreferredLanguage{get{return preferences.Language;}}
 internal bool ShellReducedMotion{get{return preferences.ReduceMotion;}}
 internal bool ShellAutoDiagnostics{get{return preferences.AutoDiagnostics;}}
 /// <summary>
 /// Null when there is no updater and no recorded error; a failed check is reported as a
 /// synthesized CheckFailed snapshot.
 /// </summary>
 internal SelfUpdateSnapshot ShellUpdateState { get { return updater!=null?updater.Snapshot:(updaterError==null?null:new SelfUpdateSnapshot{State=SelfUpdateState.CheckFailed,Error=updaterError}); } }
 internal bool ShellHasUpdater { get { return updater!=null; } }
 internal async Task ShellUpdateAction()
 {
  // Without an updater, the check is retried only if the previous check failed; otherwise nothing
  // happens.
  if(updater==null)
  {
   if(updaterError!=null)
   {
    await CheckForApplicationUpdateAsync();
    RefreshPresentation();
   }
   return;
  }
  await PauseOrRetryUpdateAsync();
  RefreshPresentation();
 }
 internal void ShellUpdateLater(){if(updater!=null)updater.Later();}
 /// <summary>
 /// The URI is opened only when NotesMarkup.LinkTarget accepts it.
 /// </summary>
 internal void ShellUpdateLink(string uri){if(NotesMarkup.LinkTarget(uri)!=null)OpenExternal(uri);}
 internal void ShellUpdateDownload(){ShellUpdateLink(updater==null?UpdateDeployment.Current.ManualUrl:updater.ManualDownloadUrl);}
 internal bool ShellSetBehavior(bool minimizeAfter,bool reduceMotion,bool autoDiagnostics)
 {
  // Refuses while configuration is disabled. All three preferences are rolled back together on
  // failure, and the motion and checkbox changes are applied only after a successful save.
  if(!ShellSnapshot().CanConfigure)return false;
  bool oldMinimize=preferences.MinimizeAfterLaunch,oldMotion=preferences.ReduceMotion,oldDiagnostics=preferences.AutoDiagnostics;
  try{
   preferences.MinimizeAfterLaunch=minimizeAfter;preferences.ReduceMotion=reduceMotion;preferences.AutoDiagnostics=autoDiagnostics;
   if(!preview)preferences.Save(Preferences.FilePath);
   ModernControls.ReduceMotion=reduceMotion;autoMinimize.Checked=minimizeAfter;return true;
  }catch(Exception x){preferences.MinimizeAfterLaunch=oldMinimize;preferences.ReduceMotion=oldMotion;preferences.AutoDiagnostics=oldDiagnostics;SetError(x.Message,RecoveryAction.Retry);return false;}
 }
 /// <summary>
 /// Only runs while configuration is allowed; failure to show the client becomes a retryable error.
 /// </summary>
 internal void ShellOpenAppliedClient(){if(ShellSnapshot().CanConfigure)try{Steam.ShowClient(SelectedClientPath());}catch(Exception x){SetError(x.Message,RecoveryAction.Retry);}}
 internal DiagnosticUploadController SupportController { get { return diagnostics; } }
 internal bool SupportActionsAllowed { get { return !UpdaterApplying && !closing && !IsDisposed; } }
 internal bool SupportCanExport { get { return SupportActionsAllowed && !exportingLogs; } }
 internal async Task UploadSupportAsync(string description,string contact)
 {
  try{
   await diagnostics.UploadAsync("manual",description,contact).ConfigureAwait(true);
   // A success notice appears only when the upload ends in a successful result; a cancelled or
   // failed upload shows in the controller's result, and the view is redrawn in every case.
   if(diagnostics.Result!=null&&diagnostics.Result.Success)SupportNotice=L.T("问题报告已发送。");
  }catch(OperationCanceledException){SupportNotice="";}catch(Exception x){SupportNotice=x.Message;}
  RefreshPresentation();
 }
 internal Task ExportSupportAsync(){return ExportDiagnosticsAsync();}
 private bool CanApplyLauncherUpdate()
 {
  // An update may apply only when the launcher is completely idle: no operation, inspection, game
  // wait, log export, diagnostic upload, open diagnostic panel, visible support view, or lobby
  // that prevents it.
  return !busy && !inspecting && !waitingForGame && operation==null && !closing && !exportingLogs &&
   (fixedLobby==null || !fixedLobby.PreventsLauncherUpdate) &&
   (diagnostics==null || !diagnostics.Busy) &&
   (diagnosticPanel==null || diagnosticPanel.IsDisposed) &&
   (recordsWindow==null || !recordsWindow.SupportVisible);
 }
 private void ShowExportResult(string message)
 {
  // With a live shell the message becomes an inline notice; otherwise it is shown as a modal
  // alert.
  if(shellEnabled && recordsWindow!=null && !recordsWindow.IsDisposed){SupportNotice=message;RefreshPresentation();}
  else BorderlessAlert.ShowMessage(DialogOwner,L.T(message));
 }
 internal void DismissSupportNotice(){SupportNotice="";RefreshPresentation();}
}
}
