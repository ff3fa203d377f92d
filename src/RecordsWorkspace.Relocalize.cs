/*
 * Rebuilds the launcher surface when the interface language changes. It carries the surface's
 * draft, settings category and visibility flags across the rebuild, relabels the navigation,
 * account tools and record headings, and then reloads the current records page unless the
 * connection is still pending or has failed. ConfirmAccountAsync reruns the account check and
 * posts the confirmed account name to the status line and the launcher. Two small scope classes
 * hold what account-entry buttons and the lobby disconnect action capture: the local Steam
 * account, the client path and the owning workspace, through which every notice and navigation
 * goes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using QRCoder;
namespace SelreRa{internal sealed partial class RecordsWorkspace:Grid{private enum ConnectionStage{Detecting,Authorizing,Ready,Failed}
private enum GamePage{None,Library,Catalog,Home,Details,News,Messages}
internal async void RelocalizeLauncher(MainForm controller)
{
	// Nothing happens once stopped or before a surface exists, because every later step reads from
	// the current surface.
	if (launcherSurface == null || stopped) return;
	RememberQueryReadingPosition();
	// Every visibility flag, the support failure text and the settings draft must be read before
	// the old surface is disposed, because the new surface starts blank and these values are
	// replayed onto it afterwards.
	bool gamePageVisible = GamePageVisible;
	bool lobbyVisible = LobbyVisible;
	bool supportVisible = SupportVisible;
	bool launcherVisible = LauncherVisible;
	bool settingsVisible = launcherSurface.SettingsVisible;
	string supportFailure = supportVisible ? supportPanel.Failure : null;
	// Support is closed before the rebuild and reopened at the end with the saved failure text.
	CloseSupport(false);
	bool settingsFromLobby = this.settingsFromLobby;
	bool settingsFromGame = this.settingsFromGame;
	string settingsCategory = launcherSurface.SettingsCategory;
	string draftPath = launcherSurface.DraftPath;
	bool draftMinimize = launcherSurface.DraftMinimize;
	bool settingsReturnToLauncher = this.settingsReturnToLauncher;
	// The task bar belongs to the surface but is a separate child of this grid, so both are
	// removed, and the new task bar goes in row 2 beneath the surface in row 1.
	launcherSurface.Dispose();
	Children.Remove(launcherSurface);
	Children.Remove(launcherSurface.TaskBar);
	launcherSurface = new LauncherSurface(controller);
	// The handler has to be attached to each new surface.
	launcherSurface.CloseSettingsRequested += CloseLauncherSettings;
	SetRow(launcherSurface, 1);
	SetColumn(launcherSurface, 1);
	SetZIndex(launcherSurface, 5);
	Children.Add(launcherSurface);
	SetRow(launcherSurface.TaskBar, 2);
	SetColumn(launcherSurface.TaskBar, 1);
	Children.Add(launcherSurface.TaskBar);
	ShowLauncherFrame(settingsVisible);
	launcherSurface.RestoreDraft(draftPath, draftMinimize);
	launcherSurface.SelectSettingsCategory(settingsCategory);
	// The three settings-origin flags are written back only after the frame, draft and category
	// are restored, so their pre-rebuild values are the ones left in place.
	this.settingsReturnToLauncher = settingsReturnToLauncher;
	this.settingsFromGame = settingsFromGame;
	this.settingsFromLobby = settingsFromLobby;
	if (settingsVisible && settingsFromGame) DrawGamePage();
	// Only one underlying view is reopened, checked in the order game page, lobby, then hidden
	// launcher.
	if (gamePageVisible) OpenGamePage(gamePage, gameMap);
	else if (lobbyVisible) ShowLobby(lobbySurface);
	else if (!launcherVisible) HideLauncher();
	AttachLanguage(controller);
	// Support is shown last so it sits over whichever view was just restored.
	if (supportVisible)
	{
		if (launcherVisible) ShowLauncher(settingsVisible);
		else HideLauncher();
		ShowSupport(controller, supportFailure);
	}
	// The names and buttons arrays are parallel: the L.T text for index i becomes button i's
	// tooltip, content and automation name.
	string[] names = {"战绩","天梯","统计","玩家中心","设置","游戏大厅"};
	Button[] buttons = {navigation[0],navigation[1],navigation[2],playerNavigation,settingsNavigation,lobbyNavigation};
	for (int i=0;i<buttons.Length;i++) {string text=L.T(names[i]);buttons[i].ToolTip=text;buttons[i].Content=text;AutomationProperties.SetName(buttons[i],text);}
	if(openPartySession!=null){openPartySession.ToolTip=L.T("好友与组队");AutomationProperties.SetName(openPartySession,(string)openPartySession.ToolTip);}
	AutomationProperties.SetName(homeNavigation,L.T("主页"));
	if(headerBrand is Button)
	{
		AutomationProperties.SetName(headerBrand,L.T("游戏主页"));
		headerBrand.ToolTip=L.T("游戏库");
		AutomationProperties.SetName(headerBrand,L.T("游戏库"));
		if(libraryNavigation!=null){libraryNavigation.ToolTip=L.T("游戏库");AutomationProperties.SetName(libraryNavigation,L.T("游戏库"));}
	}
	SyncNavigationStyle();
	// Each account tool button carries its label key in Tag, and siblings without a string Tag are
	// skipped.
	foreach(object child in ((StackPanel)accountEntry.Parent).Children)
	{
		Button button=child as Button;
		if(button!=null && button.Tag is string)
		{
			button.ToolTip=L.T((string)button.Tag);
			AutomationProperties.SetName(button,L.T((string)button.Tag));
		}
	}
	// The source label checks demo first, then documentedIntegration, and otherwise shows service
	// data.
	source.Text=L.T(demo?"演示数据":documentedIntegration?"联调快照 · HTTP":"服务数据");
	((TextBlock)profile.Children[0]).Text=L.T("近期战绩");
	recentToggle.Content=L.T("最近对局");
	latestMatches.Content=L.T("最新对局");
	UpdateAccountEntry();
	// Outside demo mode, a pending detection or authorization shows the connecting view instead of
	// loading records. A missing query or any stage other than Ready shows the stored connection
	// error, or a login-required error when none is stored.
	if(!demo && (connecting || connectionStage==ConnectionStage.Detecting || connectionStage==ConnectionStage.Authorizing)){ShowConnecting(connectionStage==ConnectionStage.Authorizing);return;}
	if(!demo && (query==null || connectionStage!=ConnectionStage.Ready)){ShowConnection(connectionError??new InvalidOperationException("STEAM_LOGIN_REQUIRED"));return;}
	// The current page is captured and page is set to -1 before that same page is reloaded. On
	// page 0 with records already loaded, the reading position is saved first.
	int refreshPage=page;
	if(page==0 && recordsLoaded)SaveRecordPosition();
	page=-1;
	await LoadPageAsync(refreshPage);
}
async Task ConfirmAccountAsync()
{
	// The status is updated only if the workspace is not stopped and the identity is active. It
	// shows PersonaName, falling back to SteamId when the name is empty.
	if(webQuerySelected)await RetryAccountAsync();
	else await CheckAccountAsync(true);
	if(!stopped&&identity!=null&&identity.Active){status.Text=L.F("已确认当前账号：{0}",string.IsNullOrEmpty(identity.PersonaName)?identity.SteamId:identity.PersonaName);if(launcherSurface!=null)launcherSurface.SetAccountNotice(status.Text);}
}
/// <summary>
/// Holds the values captured for one account entry, so its handlers can reach the workspace and the
/// local account.
/// </summary>
private sealed class AccountEntryScope
{
	public LauncherSteamAccount local;
	public TextBlock arrow;
	public StackPanel tools;
	public Action<bool> expand;
	public RecordsWorkspace workspace;
	public string clientPath;
	public string client;
	public Task OpenClientAsync()
	{
		return workspace.OpenAccountClientAsync(clientPath, ShowNotice);
	}
	public async Task ReturnToLobbyAsync()
	{
		// The lobby is reshown only if settings may be left and the existing lobby surface matches
		// this entry's account.
		if (await workspace.CanLeaveSettingsAsync(false) && workspace.lobbySurface != null && workspace.lobbySurface.MatchesAccount(local))
		{
			workspace.ShowLobby(workspace.lobbySurface);
		}
	}
	public async Task ChangeClientAccountAsync()
	{
		await workspace.OpenAccountClientAsync(clientPath, ShowClientNotice);
	}
	public Task OpenProfile()
	{
		Steam.Open("https://steamcommunity.com/profiles/" + this.local.SteamId);
		return Task.FromResult<bool>(false);
	}
	public void SetExpanded(bool value)
	{
		// Collapsed hides the tools without keeping their space, and the arrow glyph follows the
		// same state.
		this.tools.Visibility = ((!value) ? Visibility.Collapsed : Visibility.Visible);
		this.arrow.Text = ((!value) ? "⌄" : "⌃");
	}
	public void ToggleTools(object sender, RoutedEventArgs e)
	{
		// Toggling goes through the expand delegate with the opposite of the current visibility.
		this.expand(this.tools.Visibility != Visibility.Visible);
	}
	private void ShowNotice(string message)
	{
		this.workspace.status.Text = message;
		if (this.workspace.launcherSurface != null)
		{
			this.workspace.launcherSurface.SetAccountNotice(message);
		}
	}
	/// <summary>
	/// Only the generic client-opened message, matched in its L.T form, is replaced with a hint
	/// naming the client. Any other message passes through unchanged to the status line and, when
	/// present, the launcher notice.
	/// </summary>
	public void ShowClientNotice(string message)
	{
		if (message == L.T("已请求打开客户端，登录后将继续查询。"))
		{
			message = L.F("请在 {0} 菜单中选择“更改账户”。登录后这里会自动更新。", new object[]
			{
				L.T(this.client)
			});
		}
		this.workspace.status.Text = message;
		if (this.workspace.launcherSurface != null)
		{
			this.workspace.launcherSurface.SetAccountNotice(message);
		}
	}
}
private sealed class LobbyDisconnectScope
{
	public AccountEntryScope scope;
	public FixedLobbySurface connected;
	public Task DisconnectAsync()
	{
		// Acts only while the workspace's lobby is still the surface captured here and it allows
		// disconnecting, so a stale action does nothing. A copy of the account is kept as
		// disconnectedIdentity, the launcher is shown first if the lobby is on screen, and then
		// the surface is detached.
		if (scope.workspace.lobbySurface == connected && connected.CanDisconnectFromAccount)
		{
			scope.workspace.disconnectedIdentity = LaunchAccountGuard.Copy(scope.local);
			if (scope.workspace.LobbyVisible)
			{
				scope.workspace.ShowLauncher(false);
			}
			scope.workspace.DetachLobbySurface(true);
		}
		return Task.FromResult<bool>(false);
	}
}
}}
