/*
 * Drives one launch attempt through a guarded state machine. LaunchWorkflow moves a LaunchSession
 * through stop or prepare, map check or update, and launch. Each step calls into
 * ILauncherOperations and reports OperationProgress, which can be encoded as one text line for
 * another process. The wait helpers poll until the client logs in or the game starts.
 * WorkshopCheckPolicy decides when a silent update check has run too long and whether a usable map
 * is already on disk.
 */
using System;

namespace SelreRa {
public sealed class LaunchSession {
  readonly object sync = new object();
  LaunchState state = LaunchState.Idle;
  public LaunchState State { get { lock (sync) return state; } }

  /// <summary>
  /// Moving to the current state does nothing. Any other step not listed throws and leaves the
  /// state unchanged. Preparing may only begin from a state outside the in-progress range, and only
  /// in-progress states can end in Failed or Cancelled. That range relies on the enum order placing
  /// Preparing through WaitingForGame together.
  /// </summary>
  public void Move(LaunchState next) {
    lock (sync) {
      if (next == state) return;
      bool failable = state >= LaunchState.Preparing && state <= LaunchState.WaitingForGame;
      bool valid = (next == LaunchState.Preparing && !failable)
        || ((next == LaunchState.Failed || next == LaunchState.Cancelled) && failable)
        || (state == LaunchState.Preparing && next == LaunchState.Stopping)
        || (state == LaunchState.Stopping && next == LaunchState.Checking)
        || (state == LaunchState.Checking && next == LaunchState.Updating)
        || ((state == LaunchState.Checking || state == LaunchState.Updating) && next == LaunchState.Launching)
        || ((state == LaunchState.Checking || state == LaunchState.Updating) && next == LaunchState.Updated)
        || (state == LaunchState.Updating && next == LaunchState.Launching)
        || (state == LaunchState.Launching && next == LaunchState.WaitingForGame)
        || (state == LaunchState.WaitingForGame && next == LaunchState.Started)
        || (state == LaunchState.Started && next == LaunchState.Idle);
      if (!valid) throw new InvalidOperationException("Invalid launch transition: " + state + " -> " + next);
      Log.Info("launch", "state_changed", state + " -> " + next);
      state = next;
    }
  }
}

public sealed class OperationProgress {
  public string Phase;
  public string Message;
  public int Percent;
  /// <summary>
  /// A percentage is shown only for download reports with Percent of 0 or more, so ("download", 42)
  /// gets " · 42%" appended, while -1 or any other phase shows the message alone.
  /// </summary>
  public string DisplayMessage { get { return L.T(Message) + (Phase == "download" && Percent >= 0 ? " · " + Percent + "%" : ""); } }
  public OperationProgress(string phase, int percent, string message) { Phase = phase; Percent = percent; Message = message; }
  /// <summary>
  /// The message is Base64-encoded, so a '|' inside it cannot break the four-field split in Decode.
  /// </summary>
  public string Encode() { return "LOD|" + Phase + "|" + Percent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Message)); }
  /// <summary>
  /// Returns null instead of throwing for anything malformed: the wrong prefix, a field count other
  /// than four, a percent outside -1..100, or bad Base64.
  /// </summary>
  public static OperationProgress Decode(string line) {
    if (line == null || !line.StartsWith("LOD|", StringComparison.Ordinal)) return null;
    string[] parts = line.Split('|');
    int percent;
    if (parts.Length != 4 || !int.TryParse(parts[2], out percent) || percent < -1 || percent > 100) return null;
    try { return new OperationProgress(parts[1], percent, System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[3]))); }
    catch (FormatException) { return null; }
  }
}

public static class GameStartObservation {
  public const int MaximumSeconds = 300;
  /// <summary>
  /// The checks run in a fixed order. Cancellation comes first, then a detected game wins even past
  /// the limit. A missing client counts only after a 30-second grace, so elapsed 45 with no client
  /// gives ClientExited, but elapsed 10 keeps Waiting.
  /// </summary>
  public static GameStartOutcome Poll(double elapsedSeconds, bool expectedGame, bool clientRunning, System.Threading.CancellationToken token) {
    token.ThrowIfCancellationRequested();
    if (expectedGame) return GameStartOutcome.Started;
    if (elapsedSeconds >= 30 && !clientRunning) return GameStartOutcome.ClientExited;
    return elapsedSeconds >= MaximumSeconds ? GameStartOutcome.TimedOut : GameStartOutcome.Waiting;
  }
}

public static class SteamConnectionWait {
  /// <summary>
  /// Polls until ready returns true or 300 seconds pass. The token is checked again after ready, so
  /// a cancellation during that call wins over success.
  /// </summary>
  public static void Run(Func<bool> ready, Action requestLogin, Action checkParent, Func<double> seconds, Action pause, System.Threading.CancellationToken token) {
    bool requested = false;
    while (seconds() < GameStartObservation.MaximumSeconds) {
      token.ThrowIfCancellationRequested();
      checkParent();
      bool done = ready(); token.ThrowIfCancellationRequested(); if (done) return;
      // Login is requested once, only after 3 seconds without readiness.
      if (!requested && seconds() >= 3) { requestLogin(); requested = true; }
      pause();
    }
    // A cancellation at the deadline is reported as cancellation rather than timeout.
    token.ThrowIfCancellationRequested();
    throw new TimeoutException("等待客户端登录超时。请完成 Steam 或蒸汽平台登录并确认网络连接后重试。");
  }
}

public sealed class WorkshopCheckPolicy {
  public const int CheckSeconds = 75;
  public const int DownloadSeconds = 30 * 60;
  readonly double checkSeconds;
  readonly double downloadSeconds;
  readonly double connectionSeconds;
  public volatile bool DownloadStarted;
  public volatile bool WorkerNotReleased;
  public volatile bool Connecting;
  public WorkshopCheckPolicy() : this(CheckSeconds, DownloadSeconds, GameStartObservation.MaximumSeconds) { }
  /// <summary>
  /// The connection limit defaults to the check limit here, while the parameterless form uses 300
  /// seconds.
  /// </summary>
  public WorkshopCheckPolicy(double check, double download) : this(check, download, check) { }
  public WorkshopCheckPolicy(double check, double download, double connection) {
    checkSeconds = check; downloadSeconds = download; connectionSeconds = connection;
  }
  /// <summary>
  /// Clamped to int.MaxValue, so the default 1800 seconds gives 1,800,000.
  /// </summary>
  public int TotalMilliseconds { get { return (int)Math.Min(int.MaxValue, downloadSeconds * 1000); } }
  public void Observe(OperationProgress report) {
    // Each report overwrites both flags, so a later non-download report clears DownloadStarted.
    DownloadStarted = report.Phase == "download";
    Connecting = report.Phase == "connect" || report.Phase == "login";
  }
  public bool CheckExpired(double seconds, double sinceProgress) {
    // There is an overall cap, plus an idle limit chosen by phase. With defaults, 100 seconds
    // without progress expires while checking (75) but not while connecting (300).
    return seconds >= downloadSeconds || sinceProgress >= (DownloadStarted ? downloadSeconds : Connecting ? connectionSeconds : checkSeconds);
  }
  public static bool HasLocalMap(string steamExe) {
    return HasLocalMap(Steam.Inspect(steamExe));
  }

  internal static bool HasLocalMap(Installation installation) {
    if (!installation.DotaPresent || !installation.WorkshopPresent) return false;
    try {
      // Any non-empty top-level .vpk counts. The file is opened with shared write and delete, so a
      // file held by another process can still be inspected.
      foreach (var vpk in System.IO.Directory.EnumerateFiles(installation.WorkshopDirectory, "*.vpk", System.IO.SearchOption.TopDirectoryOnly))
        using (var file = new System.IO.FileStream(vpk, System.IO.FileMode.Open, System.IO.FileAccess.Read,
            System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
          if (file.Length > 0) return true;
    } catch (System.IO.IOException e) { Log.Write("读取本地地图: " + e.Message); } catch (UnauthorizedAccessException e) { Log.Write("读取本地地图: " + e.Message); }
    return false;
  }
}

public static class LaunchWorkflow {
  sealed class UpdateProgress : IProgress<OperationProgress> {
    readonly LaunchSession session; readonly IProgress<OperationProgress> progress;
    public UpdateProgress(LaunchSession state, IProgress<OperationProgress> target) {
      session = state; progress = target;
    }
    public void Report(OperationProgress value) {
      // The first download report switches Checking to Updating. Reports outside those two states
      // are dropped, so late ones after launch never reach the target.
      if (value.Phase == "download" && session.State == LaunchState.Checking) session.Move(LaunchState.Updating);
      if (session.State == LaunchState.Checking || session.State == LaunchState.Updating) progress.Report(value);
    }
  }
  public static void Run(ILauncherOperations operations, LaunchSession session,
      System.Threading.CancellationToken token, IProgress<OperationProgress> progress) {
    Run(operations, session, token, progress, false);
  }
  /// <summary>
  /// The session must already be Preparing, since Stopping is only reachable from there. With
  /// updateOnly, stopping is skipped and the run ends in Updated without launching.
  /// </summary>
  public static void Run(ILauncherOperations operations, LaunchSession session,
      System.Threading.CancellationToken token, IProgress<OperationProgress> progress, bool updateOnly) {
    try {
      token.ThrowIfCancellationRequested();
      session.Move(LaunchState.Stopping);
      var preparing = operations as ILaunchPreparation;
      // Prepare is used instead of Stop when the operations support it.
      if (!updateOnly) { if (preparing != null) preparing.Prepare(token, progress); else operations.Stop(token, progress); }
      token.ThrowIfCancellationRequested();
      session.Move(LaunchState.Checking);
      progress.Report(new OperationProgress("check", -1, "正在检查地图更新…"));
      operations.Update(token, new UpdateProgress(session, progress));
      if (updateOnly) { token.ThrowIfCancellationRequested(); session.Move(LaunchState.Updated); return; }
      token.ThrowIfCancellationRequested();
      session.Move(LaunchState.Launching);
      progress.Report(new OperationProgress("launch", -1, "正在进入游戏 · 启动 SelreRa…"));
      token.ThrowIfCancellationRequested();
      operations.Launch(token, progress);
      // Each state is set before its operation runs, so a failure is recorded from the step that
      // failed. The exception is always rethrown after marking Cancelled or Failed.
      session.Move(LaunchState.WaitingForGame);
    } catch (OperationCanceledException) { session.Move(LaunchState.Cancelled); throw; }
    catch { session.Move(LaunchState.Failed); throw; }
  }
}
}
