/*
 * Holds the launcher's shared state enums and the service contracts its work runs through:
 * stopping, updating and launching the game, preparing the map, controlling processes, sending
 * console and key input, reading accounts, authorizing queries, and uploading logs and
 * diagnostics. Long-running contracts take a cancellation token, and most also take a progress
 * reporter, so callers supply both. The structs use sequential layout with 8-byte packing, which
 * fixes their field offsets for marshalling.
 */
using System;
using System.Web.Script.Serialization;

namespace SelreRa
{
	public enum LogLevel { Info, Warning, Error }
	/// <summary>
	/// Members take values from 0 in declaration order, Idle being 0 and Updated 10, so inserting a
	/// member shifts every later value.
	/// </summary>
	public enum LaunchState { Idle, Preparing, Stopping, Checking, Updating, Launching, WaitingForGame, Started, Cancelled, Failed, Updated }
	/// <summary>
	/// Idle is 0 and Incompatible is 13, and any numeric use depends on this order just as it does
	/// for LaunchState.
	/// </summary>
	public enum SelfUpdateState { Idle, Checking, UpToDate, Available, Downloading, Paused, DownloadFailed, VerificationFailed, Ready, Deferred, Applying, Restarting, CheckFailed, Incompatible }
	public enum GameStartOutcome { Waiting, Started, ClientExited, TimedOut }
	public enum LobbyMapFreshness { Unknown, Checking, Current, Outdated }
	public enum ZenriliaStatisticsKind { Heroes, Abilities }
	public enum PlayerQueryOutcome { Pending, Unknown, Loss, Win }
	public enum LauncherDemoScenario { Normal, Empty, Partial, Failure }

	public interface IWorkshopMapControl { void PrepareMapUpdate(System.Threading.CancellationToken token, IProgress<OperationProgress> progress); }
	public interface IGameProcessSource { int[] LiveIds(); void Kill(int id); void ElevatedStop(System.Threading.CancellationToken token, IProgress<OperationProgress> progress); }
	/// <summary>
	/// Only TryReuse returns a result, and none of the three takes a progress reporter, unlike the
	/// ILauncherOperations members.
	/// </summary>
	public interface IGameLaunchControl { bool TryReuse(System.Threading.CancellationToken token); void PrepareCold(System.Threading.CancellationToken token); void LaunchRunning(System.Threading.CancellationToken token); }
	public interface ILauncherOperations { void Stop(System.Threading.CancellationToken token, IProgress<OperationProgress> progress); void Update(System.Threading.CancellationToken token, IProgress<OperationProgress> progress); void Launch(System.Threading.CancellationToken token, IProgress<OperationProgress> progress); }
	public interface ILaunchPreparation { void Prepare(System.Threading.CancellationToken token, IProgress<OperationProgress> progress); }
	public interface ILauncherQueryIssuer { System.Threading.Tasks.Task<SelreRa.LauncherQueryAuthorization> AuthorizeAsync(SelreRa.LauncherSteamAccount account, System.Threading.CancellationToken cancellation); }
	/// <summary>
	/// Progress here is a plain int rather than OperationProgress, and the reply comes back as the
	/// task's result.
	/// </summary>
	public interface IDiagnosticTransport { System.Threading.Tasks.Task<SelreRa.DiagnosticReply> SendAsync(SelreRa.DiagnosticBundle bundle, System.IProgress<int> progress, System.Threading.CancellationToken token); }
	public interface ILogUploadTransport { System.Threading.Tasks.Task SendAsync(SelreRa.LogSnapshot snapshot, System.Threading.CancellationToken cancellationToken); }
	public interface IGameConsoleInput { void ExecuteRequest(int consoleKey, string command, string receipt, System.Threading.CancellationToken token); }
	public interface IGameControlInput { bool IsAlive { get; } void SendKey(int virtualKey, System.Threading.CancellationToken token); }
	public interface ILauncherSteamAccounts { SelreRa.LauncherSteamAccount Read(string selectedClient, bool includePersona); }
	public interface INotesSource { SelreRa.WorkshopNotes Metadata(System.Threading.CancellationToken token); SelreRa.ChangeNote LatestChange(System.Threading.CancellationToken token); }
	public interface IUpdateTransport { SelreRa.UpdateResponse Send(SelreRa.UpdateRequest request, System.Threading.CancellationToken token); }
	/// <summary>
	/// Check takes neither a token nor a progress reporter and returns nothing, while Ready takes
	/// both and returns a bool.
	/// </summary>
	public interface IWorkshopGameSession { void Prepare(System.Threading.CancellationToken token, System.IProgress<SelreRa.OperationProgress> progress); void Check(); bool Ready(System.Threading.CancellationToken token, System.IProgress<SelreRa.OperationProgress> progress); }
	/// <summary>
	/// With Pack = 8, Call is at offset 0, Callback at 8 and Size at 12, for 16 bytes in all.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)] public struct SteamCallCompleted { public ulong Call; public int Callback; public uint Size; }
	/// <summary>
	/// Data is pointer-sized: on 64-bit it sits at 8 and Size at 16, for 24 bytes; on 32-bit they
	/// sit at 8 and 12, for 16 bytes.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)] public struct SteamCallbackMessage { public int User; public int Callback; public IntPtr Data; public int Size; }
	/// <summary>
	/// Item aligns to 8, so 4 padding bytes follow Result and the struct is 16 bytes.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)] public struct SteamSubscribeResult { public int Result; public ulong Item; }
	/// <summary>
	/// App is at 0, Item is padded to 8, Result is at 16, and trailing padding gives 24 bytes.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)] public struct SteamDownloadResult { public uint App; public ulong Item; public int Result; }
	internal enum MatcherPlayerConnectionState { None, Starting, NotJoined, Loading, Connected, Disconnected, Abandoned, Ended, Unknown }
	internal interface IGameControlLogState { bool MissingReceiptLog(string path); }
}
