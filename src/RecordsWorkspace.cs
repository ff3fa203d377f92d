/*
 * Builds the side-rail game shortcuts for a partial workspace grid and keeps the user's pinned and
 * recently used games in a small text file. BuildGameNavigation runs once with the controller. It
 * loads the shelf, mounts the game page host, creates the WTF and library buttons, moves the
 * existing home button into a shortcut panel and subscribes to shell changes. RefreshGameShortcuts
 * rebuilds that panel from the pinned, recent and known map lists, so it must run again after
 * those lists change. ReadShelf and SaveShelf share libraryShelfError, and neither touches the
 * file while the controller is in library preview mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace SelreRa {
    internal sealed partial class RecordsWorkspace : Grid {
        const int BattleWidth = 1210;
        const int RailWidth = 224, RailGap = 16, BodyInset = 20;
        const double DestinationRailWidth = 68d;
        GamePage gamePage;
        GamePage gameReturnPage;
        GamePage newsReturnPage;
        MainForm libraryController;
        Button wtfNavigation, libraryNavigation;
        TextBlock gameNewsPreview, gameLocalState;
        Action updateCatalog;
        Button newsRefresh, newsOrigin;
        Border newsLayer;
        NotesResult wtfNews;
        Task<NotesResult> wtfNewsRead;
        StackPanel gameShortcuts;
        /// <summary>
        /// Holds the localized message from the last failed shelf read or save. A successful save
        /// sets it to "".
        /// </summary>
        string libraryShelfError;
        Button gameLobbyEntry, gameRecoveryEntry, gameLocalEntry;
        NativeCommerceSurface storePage;
        TextBox walletSearch;
        ComboBox walletSort;
        TextBlock walletFilterResult;
        Button walletStore;
        int storeRequest;
        Button languageEntry;
        ContextMenu languageMenu;
        TextBlock languageLabel;
        FrameworkElement languageGlobe, languageArrow;
        MainForm languageController;
        readonly RecordsWorkspaceForm owner;
        readonly Func<string> selected;
        readonly Action configureClient;
        readonly Action returnToLauncher;
        Func<bool, Task<LauncherSteamAccount>> accountRead;
        Func<Task> connectSession;
        Task connectionTask;
        Task accountCheckTask;
        ConnectionStage connectionStage;
        bool resuming;
        Button accountEntry;
        Border accountMenu;
        Grid accountMenuHost;
        StackPanel accountMenuActions;
        Window accountMenuWindow;
        TextBlock accountName;
        TextBlock clientName;
        TextBlock brandCaption;
        readonly bool demo;
        readonly bool documentedIntegration;
        DockPanel header;
        FrameworkElement headerBrand;
        DockPanel destinationRail;
        StackPanel destinationList;
        StackPanel workspaceHeading;
        StackPanel gameContext;
        FrameworkElement accountChevron;
        Button playerNavigation;
        readonly Button recentToggle;
        readonly Button latestMatches;
        Button historyMore;
        TextBlock historyError;
        Func<string, CancellationToken, Task<IDictionary<string, object>>> recordsRead;
        IDictionary<string, object> cachedReport;
        bool recordsLoaded;
        bool latestBusy;
        bool historyBusy;
        double savedRecentOffset;
        double savedReportX;
        double savedReportY;
        ScrollViewer restoringRecordHost;
        string savedRecordStatus;
        string savedRecordSource;
        string committedRecordStatus;
        int summaryEpoch;
        FrameworkElement matchRail;
        ScrollViewer reportScroll;
        DockPanel reportHost;
        Border reportNotice;
        TextBlock reportNoticeText;
        TextBlock reportNoticeTarget;
        Button reportRetry;
        int pendingReportId;
        bool compactOpen;
        FrameworkElement reportContext;
        int displayedReportId;
        int? ownPlayerId;
        string nextRecharges;
        int rechargeRows;
        int statisticsRows;
        Func<string, CancellationToken, Task<IDictionary<string, object>>> walletRead;
        Func<string, CancellationToken, Task<IDictionary<string, object>>> statisticsRead;
        TextBlock walletBalance;
        TextBlock walletBalanceStatus;
        TextBlock rechargeStatus;
        Button walletBalanceRetry;
        Button rechargeMore;
        StackPanel rechargeList;
        bool walletBalanceBusy;
        bool rechargeBusy;
        int? walletBalanceFailure;
        int? rechargeFailure;
        Button ladderMore;
        Button ladderRefresh;
        Button ladderLocate;
        ToolTip ladderOpenTip;
        TextBlock ladderError;
        TextBlock ladderAppendError;
        TextBlock ladderCount;
        TextBlock ladderIdentityNote;
        TextBlock ladderEmpty;
        bool ladderIdentityPending;
        Task ladderIdentityTask;
        Func<string, CancellationToken, Task<IDictionary<string, object>>> ladderRead;
        Func<CancellationToken, Task<IDictionary<string, object>>> ladderIdentityRead;
        IDictionary<string, object> ladderFreshness;
        bool ladderLoaded;
        bool ladderBusy;
        bool ladderFailedAppend;
        Exception ladderFailure;
        double ladderOffset;
        Button heroStatistics;
        Button abilityStatistics;
        bool headerMaterialHooked;
        TextBox statisticsSearch;
        bool connecting;
        WorkspaceDeviceQuery query;
        LauncherSteamAccount identity;
        int page;
        int requestedPage;
        int epoch;
        int reportEpoch;
        bool stopped;
        bool choosing;
        string nextHistory;
        IDictionary<string, object> ladderCursor;
        StackPanel headerWindowActions;
        ContextMenu windowMenu;
        ControlTemplate recentRowTemplate;
        ViewportRows ladderEntries;
        Grid statisticsColumnHeader;
        TextBlock historyFilterState;
        TextBlock historySearchHint;
        TextBlock historyEmptyText;
        StackPanel historyEmpty;
        Button historyClearEmpty;
        Button clearHistoryFilter;
        Button previousBattle;
        Button nextBattle;
        Button loadoutTab;
        Button combatTab;
        StackPanel desktopBattleHeading;
        FrameworkElement selfBattleRow;
        bool battleCombat;
        bool desktopBattleCompact;
        Popup battlePlayerDetails;
        TextBlock matchPosition;
        Popup battleAssetPopup;
        bool statisticsPersonal;
        bool usageBusy;
        int usageRevision;
        int personalRevision;
        Popup usagePopup;
        Popup usageCalendar;
        ViewportRows usageRows;
        Border usageFooter;
        Border usageChart;
        Button usageCompare;
        Button usageRefresh;
        Button usageChartToggle;
        TextBlock usageCount;
        TextBlock usageSource;
        TextBlock usageError;
        TextBlock usageEmpty;
        Grid ladderPodium;
        Grid ladderColumnHeader;
        Border ladderPodiumScene;
        TextBox ladderSearch;
        bool ladderFiltering;
        Popup ladderIdentityPopup;
        Popup ladderCopyPopup;
        Action refreshLadderView;
        string ladderSeasonCode;
        string ladderCurrentSeason;
        bool ladderSeasonsLoaded;
        IDictionary<string, object> ladderSeason;
        WrapPanel ladderSeasonChoices;
        WrapPanel ladderBoardChoices;
        TextBlock ladderSeasonCaption;
        TextBlock ladderDescription;
        FrameworkElement ladderTableFrame;
        FrameworkElement ladderFooter;
        Border accountPortrait;
        string accountPortraitKey;
        LauncherSteamAccount localLaunchIdentity;
        CancellationTokenSource browserLogin;
        bool localAccountReadBusy;
        SteamBrowserReturn browserReturn;
        LauncherSurface launcherSurface;
        FixedLobbySurface lobbySurface;
        FrameworkElement lobbyCriticalLayer;
        Button lobbyNavigation;
        Button openPartySession;
        internal Func<LauncherSteamAccount, string, Task<FixedLobbySurface>> CreatePartyInbox;
        LauncherSteamAccount inboxIdentity;
        LauncherSteamAccount disconnectedIdentity;
        string inboxMap;
        int inboxGeneration;
        DateTime retryPartyInboxUtc;
        FrameworkElement queryFooter;
        Exception connectionError;
        int shellNavigation;
        Button homeNavigation;
        Button settingsNavigation;
        Button queryLobbyEntry;
        bool settingsFromLobby;
        bool settingsFromGame;
        LauncherSupportPanel supportPanel;
        FrameworkElement supportReturnFocus;
        ScrollViewer supportReturnScroll;
        double supportReturnOffset;
        Visibility supportFooter;
        bool supportBodyEnabled;
        bool supportLauncherEnabled;
        bool supportGameEnabled;

        /// <summary>
        /// True only when a game page has been chosen (not the enum default) and its host is
        /// currently visible. A stored page behind a hidden host counts as not visible.
        /// </summary>
        bool GamePageVisible {
            get { return gamePage != default(GamePage) && gamePageHost.Visibility == Visibility.Visible; }
        }
        /// <summary>
        /// Every key except "wtf" is treated as the default game, so an unknown map still gets a
        /// name.
        /// </summary>
        static string GameName(string map) { return map == "wtf" ? "WTF" : "SelreRa"; }
        /// <summary>
        /// Prefixes the purpose with the game's asset stem. For example, ("wtf", "Icon") gives
        /// "WtfIcon" and ("dota", "Icon") gives "LodIcon".
        /// </summary>
        static string GameAsset(string map, string purpose) { return (map == "wtf" ? "Wtf" : "Lod") + purpose; }
        static string GameDescription(string map) {
            return L.T(map == "wtf"
                ? "六技能自由组合，极短冷却，无限火力。"
                : "自选六个技能，组合你的战斗方式。");
        }
        /// <summary>
        /// Fills the target with the desktop asset at the requested pixel size, cropping rather
        /// than letterboxing to keep the aspect ratio.
        /// </summary>
        static ImageBrush GameImage(string map, string kind, int pixels) {
            return new ImageBrush(FixedLobbySurface.DesktopAsset(GameAsset(map, kind), pixels)) {
                Stretch = Stretch.UniformToFill
            };
        }
        /// <summary>
        /// Recomputed from the data directory on every access, and shared by ReadShelf and
        /// SaveShelf.
        /// </summary>
        static string ShelfFile {
            get { return Path.Combine(Preferences.DataDirectory, "library-games.txt"); }
        }
        /// <summary>
        /// A missing file is not an error and leaves both lists and the error message as they are.
        /// </summary>
        void ReadShelf() {
            try {
                if (!File.Exists(ShelfFile)) return;
                // Files over 2048 bytes are rejected before reading. The InvalidDataException is
                // caught below and becomes the read-error message.
                if (new FileInfo(ShelfFile).Length > 2048) throw new InvalidDataException();
                foreach (string row in File.ReadAllLines(ShelfFile)) {
                    // A row must be exactly a keyword and a known map separated by one space. "pin
                    // wtf" pins WTF, but "pin  wtf" splits into three parts and "pin lod" names an
                    // unknown map, so both are skipped.
                    string[] part = row.Split(' ');
                    if (part.Length != 2 || !libraryMaps.Contains(part[1])) continue;
                    // Rows with any other keyword are ignored, and the same map may be both pinned
                    // and recent.
                    if (part[0] == "pin" && !pinnedGames.Contains(part[1])) pinnedGames.Add(part[1]);
                    if (part[0] == "recent" && !recentGames.Contains(part[1])) recentGames.Add(part[1]);
                }
            } catch (IOException) { libraryShelfError = L.T("无法读取游戏库偏好。");
            } catch (InvalidDataException) { libraryShelfError = L.T("无法读取游戏库偏好。");
            } catch (UnauthorizedAccessException) { libraryShelfError = L.T("无法读取游戏库偏好。"); }
        }
        /// <summary>
        /// Returns at once in library preview mode, so previewing never overwrites the saved file.
        /// </summary>
        void SaveShelf() {
            if (libraryController.LibraryPreview) return;
            // Uses a unique temporary name beside the target. The real file is only ever swapped
            // in whole, so a failed write never leaves it half written.
            string temporary = ShelfFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                try {
                    Directory.CreateDirectory(Preferences.DataDirectory);
                    // Writes all pins first, then all recents, each in list order, in the same
                    // two-word row format ReadShelf accepts.
                    File.WriteAllLines(temporary, pinnedGames.Select(m => "pin " + m).Concat(recentGames.Select(m => "recent " + m)));
                    // File.Replace needs an existing destination, so a first save moves the
                    // temporary file into place instead. The null argument means no backup copy is
                    // kept.
                    if (File.Exists(ShelfFile)) File.Replace(temporary, ShelfFile, null);
                    else File.Move(temporary, ShelfFile);
                    // Clears an earlier read or save error only once the new file is in place.
                    libraryShelfError = "";
                } catch (IOException) { libraryShelfError = L.T("无法保存游戏库偏好。");
                } catch (UnauthorizedAccessException) { libraryShelfError = L.T("无法保存游戏库偏好。"); }
            } finally { try { if (File.Exists(temporary)) File.Delete(temporary);
                } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
        /// <summary>
        /// The controller is stored because SaveShelf later checks its preview flag, and the shelf
        /// is only read when not previewing.
        /// </summary>
        void BuildGameNavigation(MainForm controller) {
            libraryController = controller;
            if (!controller.LibraryPreview) ReadShelf();
            Grid.SetColumn(gamePageHost, 1);
            Grid.SetRowSpan(gamePageHost, 2);
            System.Windows.Controls.Panel.SetZIndex(gamePageHost, 6);
            Children.Add(gamePageHost);
            // The delegate opens the WTF home page and returns an already completed task, so the
            // rail action finishes immediately.
            wtfNavigation = RailAction("WTF", "gamepad", () => {
                OpenGamePage(GamePage.Home, "wtf"); return Task.FromResult(false); });
            wtfNavigation.Template = LauncherGlyphs.QuietTemplate();
            // A 36-pixel rounded icon drawn from a 72-pixel asset, twice its display size.
            wtfNavigation.Content = new Border {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(9),
                Background = GameImage("wtf", "Icon", 72)
            };
            wtfNavigation.Height = 48;
            // The lambda reads gameMap when clicked, so the library opens for whichever map is
            // current at that moment, not at build time.
            libraryNavigation = RailAction("游戏库", "library", () => {
                OpenGamePage(GamePage.Library, gameMap);
                return Task.FromResult(false);
            });
            gameShortcuts = new StackPanel { Margin = new Thickness(10, 0, 10, 20) };
            // The home button must leave the rail because RefreshGameShortcuts adds it to
            // gameShortcuts. A WPF element can have only one parent, so adding it while still in
            // the rail would throw.
            destinationRail.Children.Remove(homeNavigation);
            homeNavigation.Margin = wtfNavigation.Margin = new Thickness(0, 0, 0, 6);
            // Must come after the removal above and after both game buttons exist, since it places
            // them in the panel.
            RefreshGameShortcuts();
            DockPanel.SetDock(gameShortcuts, Dock.Bottom);
            // Inserted at index 0 so the DockPanel docks the shortcuts to the bottom before laying
            // out the other rail children.
            destinationRail.Children.Insert(0, gameShortcuts);
            // Only a clickable brand gets the library tooltip and accessible name.
            if (headerBrand is Button) {
                headerBrand.ToolTip = L.T("游戏库");
                AutomationProperties.SetName(headerBrand, L.T("游戏库"));
            }
            // Keeps the game state in step with later shell changes.
            controller.ShellChanged += UpdateGameState;
        }
        /// <summary>
        /// Clearing first detaches the reused buttons so they can be added again in the new order.
        /// </summary>
        void RefreshGameShortcuts() {
            gameShortcuts.Children.Clear();
            // Order is pinned, then recent, then the known maps, with each map kept at its first
            // position. With pins [wtf] and recents [dota, wtf], the order is wtf, dota. Distinct
            // is required because each map has a single button, and adding it twice would throw.
            foreach (string map in pinnedGames.Concat(recentGames).Concat(libraryMaps).Distinct())
                gameShortcuts.Children.Add(map == "dota" ? homeNavigation : wtfNavigation);
            // A 36 by 1 line separates the game shortcuts from the library entry.
            gameShortcuts.Children.Add(new Border {
                Background = ElectronDesktopTheme.Line, Width = 36, Height = 1,
                Margin = new Thickness(0, 3, 0, 7)
            });
            // The library button's margin is reset to zero on every rebuild, so it sits flush
            // under the separator.
            libraryNavigation.Margin = new Thickness();
            gameShortcuts.Children.Add(libraryNavigation);
        }
    }
}
