/*
 * Keeps at most one native network measurement session alive per lobby and decides on each tick
 * whether to start a new one. TickAsync checks whether the lobby can measure, notices
 * target-server and ready-check changes, and watches the current lease until it ends, times out or
 * its page goes away. It then applies the backoff and rate limits, picks a priority server or a
 * full sweep, and requests a validated lease. Finally it opens the page under the lock-guarded
 * page and lease fields. StopAsync bumps the generation counter so that requests still in flight
 * cancel their own lease instead of installing it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
namespace SelreRa
{
sealed class NativeNetworkProbe
{
 /// <summary>
 /// The cancellation token is also passed to every request, so cancelling it both aborts in-flight
 /// work and triggers Stop.
 /// </summary>
 readonly MatcherClient client;readonly CancellationToken cancellation;readonly CancellationTokenRegistration cancellationRegistration;
 readonly Stopwatch clock=Stopwatch.StartNew();readonly string session=Guid.NewGuid().ToString("N");
 /// <summary>
 /// rounds holds start times for the rolling rate limit, attempted maps server id to its last
 /// priority-request time, and seen holds recent lease ids so a repeated one is refused.
 /// </summary>
 readonly Queue<double> rounds=new Queue<double>();readonly Dictionary<string,double> attempted=new Dictionary<string,double>();readonly Queue<string> seen=new Queue<string>();
 /// <summary>
 /// page, current, pendingId and pendingZone are shared with StopAsync and are read or written only
 /// under gate; next is the earliest clock second at which a new request may start.
 /// </summary>
 NativeProbePage page;Lease current;string pendingId,pendingZone;int generation,serial,failures;double next,refreshAt;DateTime coverage;string zone,observedTarget,observedReady,runtime;bool started,prioritized,disposed,runtimeChecked;
 readonly object gate=new object();string urgent="";
 public string Status{get;private set;}
 public NativeNetworkProbe(MatcherClient client,CancellationToken cancellation){this.client=client;this.cancellation=cancellation;Status="UNKNOWN";cancellationRegistration=cancellation.Register(()=>Stop("LOBBY_EXIT"));}
 DateTime Now(FixedLobbySnapshot value){return value.Remote.ServerTimeUtc??DateTime.UtcNow;}
 /// <summary>
 /// Backoff grows with consecutive failures: the first waits 30 s, the second 60 s and any later
 /// one 300 s. Math.Max never shortens a longer wait already set, such as a Retry-After delay.
 /// </summary>
 void Failed(string status){failures++;next=Math.Max(next,clock.Elapsed.TotalSeconds+(failures==1?30:failures==2?60:300));Status=status;}
 /// <summary>
 /// At is stopwatch seconds and Wall is snapshot wall time when the lease was installed; Full marks
 /// a sweep with no priority server.
 /// </summary>
 sealed class Lease{public string Id,Zone;public DateTime Expires,Wall;public double At;public bool Full;public double? FinishedAt;}
 bool IsUrgentNode(FixedNetworkNode n){return n.ServerId==urgent;}
 double AttemptedAt(MatcherServer s){return attempted.ContainsKey(s.Id)?attempted[s.Id]:-1;}
 bool IsUrgent(MatcherServer s){return s.Id==urgent;}
 /// <summary>
 /// A server counts as stale when it has no measurement, its route changed, it never completed, its
 /// result is 30 s or older, or it has expired.
 /// </summary>
 bool Stale(FixedLobbySnapshot value,MatcherServer server,DateTime wall)
 {var measurement=value.Network.FirstOrDefault(x=>x.ServerId==server.Id);return measurement==null||measurement.Route!=server.Route||measurement.Completed==default(DateTime)||(wall-measurement.Completed).TotalSeconds>=30||measurement.Expires<=wall;}
 public async Task TickAsync(FixedLobbySnapshot value,MatcherServer[] servers,FixedLobbyRoom room,bool enabled,bool connecting)
 {
  Exception error=null;
  try{await TickCoreAsync(value,servers,room,enabled,connecting);}catch(OperationCanceledException){}catch(Exception e){error=e;}
  // Any failure other than cancellation tears down the session before the failure is counted, so a
  // half-open page never outlives the error.
  if(error!=null){await StopAsync("SESSION_REPLACED");Failed("PROBE_START_FAILED");Log.Info("lobby","native_probe_failed",error.GetType().Name);}
 }
 async Task TickCoreAsync(FixedLobbySnapshot value,MatcherServer[] servers,FixedLobbyRoom room,bool enabled,bool connecting)
 {
  if(disposed||value==null)return;
  if(!enabled||connecting||value.Remote.Maintenance||value.Remote.OtherLobby||value.Remote.VersionStatus=="OUTDATED"||value.Remote.VersionStatus=="SERVER_UPDATING"){await StopAsync(connecting?"MATCH_CONNECTING":"LOBBY_EXIT");Status="UNSUPPORTED";return;}
  // A zone change drops the lease and all per-zone memory, so the next run is a fresh LOBBY_ENTER.
  if(zone!=value.Remote.Zone){await StopAsync("SESSION_REPLACED");zone=value.Remote.Zone;attempted.Clear();started=false;observedTarget=null;observedReady="";urgent="";coverage=default(DateTime);}
  if(!runtimeChecked){runtime=await Task.Run(NativeProbePage.FindRuntime,cancellation);runtimeChecked=true;}
  if(runtime==null){Status="UNSUPPORTED";return;}
  var elapsedPoll=clock.Elapsed.TotalSeconds;DateTime wall=Now(value);
  var target=room==null?null:servers.FirstOrDefault(s=>s.Id==room.TargetServerId&&!string.IsNullOrEmpty(s.Route));
  string targetState=(room==null?"":room.Summary.Id)+"/"+(target==null?"":target.Id+"/"+target.Route);
  string ready=room!=null&&room.State=="READY_CHECK"?room.Summary.Id+"/"+room.ReadyDeadlineUtc:"";
  // On the first tick observedTarget is null, so an existing target is not urgent; a new
  // ready-check deadline marks the target urgent even if the target did not change.
  if((observedTarget!=null&&targetState!=observedTarget)||(ready.Length>0&&ready!=observedReady))urgent=target==null?"":target.Id;
  observedTarget=targetState;observedReady=ready;
  var urgentNode=value.Network.FirstOrDefault(IsUrgentNode);
  // Urgency ends once the target's current route has an OK result completed less than 10 s ago.
  if(urgentNode!=null&&target!=null&&urgentNode.Route==target.Route&&urgentNode.Checked&&urgentNode.Status=="OK"&&urgentNode.Expires>wall&&(wall-urgentNode.Completed).TotalSeconds<10)urgent="";
  Lease lease;NativeProbePage currentPage;
  lock(gate){lease=current;currentPage=page;}
  if(lease!=null)
  {
   bool matches=value.ProbeSessionId==lease.Id;
   if(matches&&(new[]{"FINISHED","FAILED","CANCELLED"}).Contains(value.ProbeSessionState))
   {
    bool finished=value.ProbeSessionState=="FINISHED";
    // A finished full sweep may report before every routed server has a result newer than
    // lease.Wall. The code waits up to 10 s, or until the lease expires, before closing it.
    if(finished&&lease.Full&&servers.Any(x=>!string.IsNullOrEmpty(x.Route)&&!value.Network.Any(n=>n.ServerId==x.Id&&n.Route==x.Route&&n.Completed>=lease.Wall)))
    {
     if(!lease.FinishedAt.HasValue)lease.FinishedAt=elapsedPoll;
     if(elapsedPoll-lease.FinishedAt.Value<10&&wall<lease.Expires)return;
    }
    await ClosePageAsync();
    if(finished){failures=0;Status="FINISHED";}else Failed("PROBE_START_FAILED");
   }
   else if(wall>=lease.Expires||(elapsedPoll-lease.At>=20&&(!matches||value.ProbeSessionState=="CREATED"))||currentPage==null||currentPage.Finished)
   {await StopAsync("SESSION_REPLACED");Failed("PROBE_START_FAILED");}
   else return;
  }
  if(clock.Elapsed.TotalSeconds<next)return;
  bool periodic=elapsedPoll>=refreshAt;
  foreach(string id in attempted.Keys.Where(id=>servers.All(s=>s.Id!=id)).ToArray())attempted.Remove(id);
  // Without a periodic refresh, only stale or urgent servers qualify. Stale ones come first, then
  // the least recently attempted (never tried sorts as -1), then the room's target.
  var ordered=servers.Where(s=>!string.IsNullOrEmpty(s.Route)&&(periodic||s.Id==urgent||Stale(value,s,wall))).OrderByDescending(s=>Stale(value,s,wall)).ThenBy(AttemptedAt).ThenByDescending(s=>room!=null&&s.Id==room.TargetServerId).ToArray();
  if(ordered.Length==0)return;
  MatcherServer urgentServer=ordered.FirstOrDefault(IsUrgent);
  // After a prioritized run, the urgent server goes first again only if no other server is stale,
  // so stale servers are not starved.
  bool prioritize=urgentServer!=null&&(!prioritized||!ordered.Any(x=>x.Id!=urgentServer.Id&&Stale(value,x,wall)));
  var fullServer=ordered.FirstOrDefault(s=>!value.Network.Any(n=>n.ServerId==s.Id&&n.Route==s.Route&&n.Completed>=coverage));
  // An empty target means a full sweep. Example: started, nothing urgent, coverage set and server
  // B lacking a result since coverage, so B is requested; with every server covered on a periodic
  // tick, the target is empty.
  string priorityServerId=!started?"":prioritize?urgentServer.Id:(coverage!=default(DateTime)&&fullServer!=null?fullServer.Id:(periodic?"":ordered[0].Id));
  string reason=!started?"LOBBY_ENTER":prioritize&&ready.Length>0?"PRE_MATCH":"TARGET_STALE";
  while(rounds.Count>0&&elapsedPoll-rounds.Peek()>=600)rounds.Dequeue();
  // At most 20 requests start in any 600 s; when full, the next start waits until the oldest one
  // leaves the window.
  if(rounds.Count>=20){next=rounds.Peek()+600;return;}
  rounds.Enqueue(elapsedPoll);next=elapsedPoll+30;refreshAt=elapsedPoll+30;started=true;prioritized=prioritize;
  // A full sweep records coverage time so later sweeps can find servers it missed.
  if(priorityServerId.Length>0)attempted[priorityServerId]=elapsedPoll;else coverage=wall;
  if(urgent==priorityServerId)urgent="";
  // The generation is captured now; if StopAsync runs during the awaits, the mismatch makes this
  // run cancel its own lease.
  int observedGeneration=generation;var requestId=session+"-probe-"+(++serial);
  var data=new Dictionary<string,object>{{"requestId",requestId},{"lobbySession",session},{"reason",reason}};
  if(priorityServerId.Length>0)data["priorityServerId"]=priorityServerId;
  try
  {
   MatcherReply reply;
   try{reply=await client.CreateNetworkProbeAsync(data,zone,cancellation);}
   catch(MatcherRequestException e)
   {
    // One retry is made for network errors (status 0) and 5xx other than 503, and only if no stop
    // happened in between.
    if((e.Status==0||e.Status>=500)&&e.Status!=503&&observedGeneration==generation)
    {
     reply=await client.CreateNetworkProbeAsync(data,zone,cancellation);
    }
    else throw;
   }
   // Wall time is moved forward by the request's duration so lease expiry checks use the time of
   // the reply.
   wall=wall.AddSeconds(clock.Elapsed.TotalSeconds-elapsedPoll);
   string probeId;string url;DateTime expires;
   Validate(reply.Data,session,wall,out probeId,out url,out expires);
   if(seen.Contains(probeId))throw new InvalidDataException("Repeated network probe lease");
   if(disposed||observedGeneration!=generation){await CancelAsync(probeId,zone,"SESSION_REPLACED");return;}
   // The pending id lets a StopAsync that arrives while the page opens still cancel the lease.
   lock(gate){pendingId=probeId;pendingZone=zone;}
   var opened=await Task.Run(()=>new NativeProbePage(runtime,url),cancellation);
   bool stale;
   lock(gate)
   {
    stale=disposed||observedGeneration!=generation;
    // Generation is checked again under the lock because opening the page may take a while.
    if(!stale){pendingId=pendingZone=null;page=opened;current=new Lease{Id=probeId,Zone=zone,At=clock.Elapsed.TotalSeconds,Wall=wall,Expires=expires,Full=priorityServerId.Length==0};}
   }
   if(stale)
   {
    await Task.Run(opened.Dispose);
    await CancelAsync(probeId,zone,"SESSION_REPLACED");
    return;
   }
   seen.Enqueue(probeId);while(seen.Count>40)seen.Dequeue();
   Status="MEASURING";
  }
  catch(OperationCanceledException){}
  catch(MatcherRequestException e)
  {if(e.Status==429)next=Math.Max(next,clock.Elapsed.TotalSeconds+(e.RetryAfterSeconds>3600?30:Math.Max(30,e.RetryAfterSeconds)));if(e.Status==404||e.Status==405)next=Math.Max(next,clock.Elapsed.TotalSeconds+300);Failed(e.Code);}
  catch(Exception e){Failed("PROBE_START_FAILED");Log.Info("lobby","probe_start_failed",e.GetType().Name);}
 }
 /// <summary>
 /// Accepts only a lease bound to this lobby session with a bounded id and an https launch URL
 /// matching the fixed prefix and path, no query, and a non-empty fragment. Both expiry times must
 /// lie in the future, with the bootstrap time no later than the lease, within 90 s and 360 s.
 /// </summary>
 internal static void Validate(IDictionary<string,object> data,string session,DateTime now,out string id,out string url,out DateTime expires)
 {
  const string prefix="https://net.cymetix.cn/probe/v1/#";
  id=CommerceData.Text(data,"probeSessionId");url=CommerceData.Text(data,"launchUrl");
  DateTime bootstrap,lease;Uri parsedUrl;
  if(!(id.Length>0&&id.Length<=160&&!id.Any(char.IsWhiteSpace)&&!id.Any(char.IsControl)&&CommerceData.Text(data,"lobbySession")==session&&url.StartsWith(prefix,StringComparison.Ordinal)&&url.Length<=2048&&!url.Any(char.IsWhiteSpace)&&!url.Any(char.IsControl)&&Uri.TryCreate(url,UriKind.Absolute,out parsedUrl)&&parsedUrl.Scheme=="https"&&parsedUrl.Host=="net.cymetix.cn"&&parsedUrl.Port==443&&parsedUrl.UserInfo.Length==0&&parsedUrl.AbsolutePath=="/probe/v1/"&&parsedUrl.Query.Length==0&&parsedUrl.Fragment.Length>=2&&
      DateTime.TryParse(CommerceData.Text(data,"bootstrapExpiresAt"),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out bootstrap)&&DateTime.TryParse(CommerceData.Text(data,"expiresAt"),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out lease)&&bootstrap.ToUniversalTime()>now&&lease.ToUniversalTime()>now&&bootstrap.ToUniversalTime()<=lease.ToUniversalTime()&&(bootstrap.ToUniversalTime()-now).TotalSeconds<=90&&(lease.ToUniversalTime()-now).TotalSeconds<=360))throw new InvalidDataException("Invalid network probe lease");
  expires=lease.ToUniversalTime();url=parsedUrl.AbsoluteUri;
 }
 async Task CancelAsync(string id,string zone,string reason)
 {
  // A cancel gets at most 2 s, and errors are swallowed so teardown never fails on it.
  using(var attempt=new CancellationTokenSource(2000))try{await client.CancelNetworkProbeAsync(id,zone,reason,attempt.Token);}catch(Exception){}
 }
 async Task ClosePageAsync()
 {
  NativeProbePage host;
  // Page and lease are detached under the lock so that only one caller disposes a given page.
  lock(gate){host=page;page=null;current=null;}
  if(host!=null)await Task.Run(host.Dispose);
 }
 public async Task StopAsync(string reason)
 {
  Interlocked.Increment(ref generation);string id;string zone;
  // If no lease is installed yet, the pending id from a request still opening its page is
  // cancelled instead.
  lock(gate){id=current==null?pendingId:current.Id;zone=current==null?pendingZone:current.Zone;pendingId=pendingZone=null;}
  try{await ClosePageAsync();}catch(Exception e){Log.Info("lobby","native_probe_cleanup",e.GetType().Name);}
  if(id!=null)await CancelAsync(id,zone,reason);
 }
 /// <summary>
 /// Fire-and-forget: reading t.Exception marks a fault as observed so it does not surface as an
 /// unobserved task exception.
 /// </summary>
 public void Stop(string reason){var task=StopAsync(reason);task.ContinueWith(t=>{var ignored=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);}
 /// <summary>
 /// disposed is set before stopping so that any tick still running discards its result.
 /// </summary>
 public void Dispose(){disposed=true;cancellationRegistration.Dispose();Stop("LOBBY_EXIT");}
}
}
