/*
 * Runs the client's self-update lifecycle as a state machine over an UpdateChecker, an
 * UpdateDownloader and a SelfUpdateInstaller. Tick drives it: it starts background checks when
 * they are due and runs the auto-apply countdown. A check feeds each new manifest through Accept,
 * which may start DownloadAsync. A verified download reaches Ready, and ApplyAsync then confirms
 * the release online, prepares the install and raises ExitRequested. The generation counter,
 * bumped on every retarget, pause and download start, lets results from superseded downloads be
 * dropped.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
namespace SelreRa { public sealed class SelfUpdateController:IDisposable{
 readonly UpdateDeployment deployment; readonly UpdateChecker checker; readonly UpdateDownloader downloader; readonly SelfUpdateInstaller installer; readonly CancellationTokenSource lifetime=new CancellationTokenSource(); readonly Random random=new Random(); readonly Version current,windows; readonly int framework;
 CancellationTokenSource download; UpdateManifest manifest; string readyPath,error,checkError,skipIdentity,promptedVersion; SelfUpdateState state=SelfUpdateState.Idle; bool checking,paused,deferred,disposed;
 long received,total; int generation; DateTime nextCheck,lastManual,countdown,applyNotBefore,lastCheckedUtc;
 public event Action Changed,PromptRequested,ExitRequested;
 public Version CurrentVersion { get { return current; } }
 public Func<bool> CanApply=delegate { return true; }; public Func<DateTime> UtcNow=delegate { return DateTime.UtcNow; };
 /// <summary>
 /// The first check falls due two seconds after construction. A cached manifest is accepted with
 /// start=false, so no download begins before a check has run.
 /// </summary>
 public SelfUpdateController(UpdateDeployment config,IUpdateTransport transport,Version version,Version os,int runtime,string skip){ deployment=config; current=version; windows=os; framework=runtime; skipIdentity=skip; checker=new UpdateChecker(config,transport); downloader=new UpdateDownloader(config,transport); installer=new SelfUpdateInstaller(config); checker.UtcNow=delegate(){ return UtcNow(); }; nextCheck=DateTime.UtcNow.AddSeconds(2); UpdateManifest cached=checker.Cached(); if(cached!=null)Accept(cached,false); }
 /// <summary>
 /// Countdown is -1 when no countdown is armed, otherwise the remaining seconds rounded up and
 /// floored at 0; for example, 4.2 s left shows as 5.
 /// </summary>
 public SelfUpdateSnapshot Snapshot { get { return new SelfUpdateSnapshot{State=state,Release=manifest==null?null:manifest.Latest,Error=error,CheckError=checkError,Received=received,Total=total,ManifestSequence=manifest==null?0:manifest.Sequence,LastCheckedUtc=lastCheckedUtc,LastOnlineUtc=checker.Cache.LastOnlineUtc,Checking=checking,GameBusy=!CanApply(),Deferred=deferred,Countdown=countdown==DateTime.MinValue?-1:Math.Max(0,(int)Math.Ceiling((countdown-UtcNow()).TotalSeconds))};}}
 void Notify(){ if(!disposed&&Changed!=null)Changed(); }
 /// <summary>
 /// Bumping generation makes any running download's progress and completion handlers ignore their
 /// results, and the cancelled token ends the transfer.
 /// </summary>
 void CancelTarget(){ generation++; countdown=DateTime.MinValue; readyPath=null; received=total=0; if(download!=null){ download.Cancel(); download.Dispose(); download=null; } }
 /// <summary>
 /// The cases are checked in order: no newer release, incompatible, skipped identity, same identity
 /// already in progress, then Available or Paused. CancelTarget zeroes total, so the incompatible
 /// branch sets it again for display.
 /// </summary>
 void Accept(UpdateManifest next,bool start){ string oldIdentity=manifest==null||manifest.Latest==null?null:manifest.Latest.Identity, newIdentity=next.Latest==null?null:next.Latest.Identity; if(oldIdentity!=newIdentity)CancelTarget(); manifest=next; error=null; if(next.Latest==null||next.Latest.Version<=current){state=SelfUpdateState.UpToDate;return;} total=next.Latest.Size; if(!UpdateEnvironment.Compatible(next.Latest,windows,framework,1)){ CancelTarget(); total=next.Latest.Size; state=SelfUpdateState.Incompatible; error="INCOMPATIBLE"; return;} if(skipIdentity==newIdentity){state=SelfUpdateState.Deferred;error="HEALTH_TIMEOUT";return;} if(oldIdentity==newIdentity && (state==SelfUpdateState.Downloading||state==SelfUpdateState.Ready||state==SelfUpdateState.Deferred||state==SelfUpdateState.Paused))return; state=paused?SelfUpdateState.Paused:SelfUpdateState.Available; if(start&&!paused)Observe(DownloadAsync()); }
 /// <summary>
 /// Runs a task without awaiting it; cancellation is swallowed and any other exception is logged
 /// instead of escaping the async void method.
 /// </summary>
 static async void Observe(Task task){ try{await task;}catch(OperationCanceledException){}catch(Exception e){Log.Write("Self-update background task: "+e);} }
 /// <summary>
 /// Manual checks are throttled to one per 10 seconds. After an online result the next check lands
 /// 27–33 minutes out (NextDouble 0.5 gives 30); offline it lands 5 minutes out, and never before
 /// the cache's RetryNotBeforeUtc. An offline result keeps any manifest already held.
 /// </summary>
 public async Task CheckAsync(bool manual){ if(disposed||checking||state==SelfUpdateState.Applying||state==SelfUpdateState.Restarting)return; if(manual&&UtcNow()-lastManual<TimeSpan.FromSeconds(10))return; if(manual)lastManual=UtcNow(); checking=true;countdown=DateTime.MinValue;if(manifest==null)state=SelfUpdateState.Checking;Notify(); try{ ManifestCheck n=await Task.Run(delegate{return checker.Check(manual,lifetime.Token);}); if(disposed)return;lastCheckedUtc=UtcNow();checkError=n.Error;if(n.Online)Accept(n.Manifest,true);else if(manifest==null){state=SelfUpdateState.CheckFailed;error=n.Error;} nextCheck=UtcNow().AddMinutes(n.Online?27+random.NextDouble()*6:5); if(checker.Cache.RetryNotBeforeUtc>nextCheck)nextCheck=checker.Cache.RetryNotBeforeUtc;}catch(OperationCanceledException){}finally{checking=false;Notify();}}
 /// <summary>
 /// The envelope is verified again against the current time after the download, and the artifact is
 /// validated before readyPath is set. Network-type codes collapse to DOWNLOAD_NETWORK, and hash,
 /// size or file-version codes become VerificationFailed. MIRROR_MISSING also triggers a background
 /// recheck for fresh URLs, throttled as a manual check, so a mirror that stays missing cannot loop
 /// check and download.
 /// </summary>
 public async Task DownloadAsync(){ if(disposed||manifest==null||manifest.Latest==null||manifest.Latest.Version<=current||state==SelfUpdateState.Downloading||state==SelfUpdateState.Incompatible||state==SelfUpdateState.Applying||state==SelfUpdateState.Restarting)return; paused=false;int task=++generation;UpdateManifest target=manifest;if(download!=null){download.Cancel();download.Dispose();}download=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);CancellationToken token=download.Token;state=SelfUpdateState.Downloading;error=null;countdown=DateTime.MinValue;Notify();var progress=new Progress<UpdateDownloadProgress>(delegate(UpdateDownloadProgress value){if(!disposed&&task==generation&&state==SelfUpdateState.Downloading){received=value.Received;total=value.Total;Notify();}}); try{string path=await Task.Run(delegate{return downloader.Download(target,progress,token);});if(disposed||task!=generation)return;UpdateManifestVerifier.Verify(manifest.Envelope,deployment,UtcNow(),true);UpdateFiles.ValidateArtifact(path,manifest.Latest);readyPath=path;received=total;state=deferred?SelfUpdateState.Deferred:SelfUpdateState.Ready;Notify();}catch(OperationCanceledException){if(!disposed&&task==generation){state=SelfUpdateState.Paused;Notify();}}catch(Exception e){if(disposed||task!=generation)return;error=(e is SelfUpdateError)?((SelfUpdateError)e).Code:"DOWNLOAD_NETWORK";if(error=="CHECK_NETWORK"||error=="MIRROR_MISSING"||error=="RATE_LIMITED")error="DOWNLOAD_NETWORK";state=error=="HASH_MISMATCH"||error=="SIZE_MISMATCH"||error=="FILE_VERSION_MISMATCH"?SelfUpdateState.VerificationFailed:SelfUpdateState.DownloadFailed;Log.Write("Self-update download "+error+": "+e.Message);Notify();if(e is SelfUpdateError && ((SelfUpdateError)e).Code=="MIRROR_MISSING")Observe(CheckAsync(true));} }
 /// <summary>
 /// The generation bump makes the cancelled download's OperationCanceledException handler skip its
 /// own state change, leaving Paused set here. The paused flag makes a later Accept of the same or
 /// a new release stay Paused instead of auto-downloading.
 /// </summary>
 public void Pause(){ if(disposed||state!=SelfUpdateState.Downloading)return; paused=true;generation++;if(download!=null)download.Cancel();state=SelfUpdateState.Paused;countdown=DateTime.MinValue;Notify(); }
 /// <summary>
 /// deferred stays set for the controller's lifetime, so Tick never auto-applies again and a
 /// finished download lands in Deferred; only RetryAsync or an explicit ApplyAsync installs it.
 /// </summary>
 public void Later(){ deferred=true;countdown=DateTime.MinValue;if(state==SelfUpdateState.Ready)state=SelfUpdateState.Deferred;Notify(); }
 /// <summary>
 /// Returns the release's first URL only while the envelope still verifies; otherwise, or when no
 /// newer release exists, it returns the fixed manual page.
 /// </summary>
 public string ManualDownloadUrl{get{if(manifest==null||manifest.Latest==null||manifest.Latest.Version<=current)return deployment.ManualUrl;try{UpdateManifestVerifier.Verify(manifest.Envelope,deployment,UtcNow(),true);return deployment.DownloadUri(manifest.Latest.Urls[0]).AbsoluteUri;}catch(SelfUpdateError){return deployment.ManualUrl;}}}
 /// <summary>
 /// Picks the furthest step the current state allows: install a ready file, restart a download, or
 /// run a manual check.
 /// </summary>
 public async Task RetryAsync(){ if(readyPath!=null&&(state==SelfUpdateState.Ready||state==SelfUpdateState.Deferred))await ApplyAsync(); else if(state==SelfUpdateState.Paused||state==SelfUpdateState.DownloadFailed||state==SelfUpdateState.VerificationFailed||state==SelfUpdateState.Available)await DownloadAsync(); else await CheckAsync(true); }
 /// <summary>
 /// nextCheck is pushed 30 minutes ahead at once so later ticks don't start duplicate checks before
 /// CheckAsync sets the real schedule. Important releases prompt once per version, and only when
 /// CanApply allows. Auto-apply arms a 5-second countdown, which is cleared whenever a game is
 /// running.
 /// </summary>
 public void Tick(){ if(disposed)return;if(UtcNow()>=nextCheck&&!checking){nextCheck=UtcNow().AddMinutes(30);Observe(CheckAsync(false));} if(checking){countdown=DateTime.MinValue;return;} if(manifest!=null&&manifest.Latest!=null&&manifest.Latest.Priority=="important"&&manifest.Latest.Version>current&&promptedVersion!=manifest.Latest.Version.ToString()&&CanApply()){promptedVersion=manifest.Latest.Version.ToString();if(PromptRequested!=null)PromptRequested();} if(state!=SelfUpdateState.Ready||deferred||UtcNow()<applyNotBefore)return;if(!CanApply()){countdown=DateTime.MinValue;Notify();return;} if(countdown==DateTime.MinValue){countdown=UtcNow().AddSeconds(5);if(PromptRequested!=null)PromptRequested();Notify();return;} if(UtcNow()>=countdown){countdown=DateTime.MinValue;Observe(ApplyAsync());}else Notify(); }
 /// <summary>
 /// The release must have been confirmed online within the last 10 minutes, otherwise a manual
 /// check runs first. If that check fails, changes the identity or is throttled, applying backs off
 /// for 5 minutes. Conditions are checked again after the await, and the manifest and path are
 /// captured before the background Prepare. A failure sets deferred so the install is not retried
 /// automatically.
 /// </summary>
 public async Task ApplyAsync(){ if(disposed||checking||readyPath==null||!CanApply()||(state!=SelfUpdateState.Ready&&state!=SelfUpdateState.Deferred))return;string identity=manifest.Latest.Identity; if(UtcNow()-checker.Cache.LastOnlineUtc>TimeSpan.FromMinutes(10)){await CheckAsync(true);if(checkError!=null||manifest==null||manifest.Latest==null||manifest.Latest.Identity!=identity||UtcNow()-checker.Cache.LastOnlineUtc>TimeSpan.FromMinutes(10)){applyNotBefore=UtcNow().AddMinutes(5);countdown=DateTime.MinValue;Notify(); return;}}if(checking||!CanApply()||(state!=SelfUpdateState.Ready&&state!=SelfUpdateState.Deferred)||manifest.Latest.Identity!=identity)return;UpdateManifest installing=manifest;string installingPath=readyPath;DateTime confirmedUtc=checker.Cache.LastOnlineUtc;state=SelfUpdateState.Applying;countdown=DateTime.MinValue;Notify();try{PreparedUpdate result=await Task.Run(delegate{return installer.Prepare(installing,installingPath,Assembly.GetExecutingAssembly().Location,confirmedUtc);});using(result){if(disposed)return;state=SelfUpdateState.Restarting;Notify();if(ExitRequested!=null)ExitRequested();}}catch(Exception e){error=(e is SelfUpdateError)?((SelfUpdateError)e).Code:"TARGET_NOT_WRITABLE";state=SelfUpdateState.Deferred;deferred=true;Log.Write("Self-update apply failed: "+e);Notify();}}
 /// <summary>
 /// Cancelling lifetime also cancels every linked download token, and the disposed flag silences
 /// Notify and stale callbacks.
 /// </summary>
 public void Dispose(){ if(disposed)return;disposed=true;lifetime.Cancel();if(download!=null){download.Cancel();download.Dispose();}lifetime.Dispose(); }
}}
