/*
 * The records workspace's connection state and shell plumbing that its other parts call: the page
 * failure and ready signal, resetting and showing the connection, re-checking the account, the
 * account menu with its actions, and the store page placed over the body.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelreRa
{
    internal sealed partial class RecordsWorkspace : Grid
    {
        /// <summary>
        /// The status of the last failed read on the current page (-1 for a failure without one),
        /// or null while the page is healthy.
        /// </summary>
        int? PageFailure;
        /// <summary>Number of player rows in the battle report on screen.</summary>
        int ReportPlayers;
        /// <summary>Like Int, but a value that is not a whole number gives fallback.</summary>
        static int Int(object value, int fallback) { int number; return value != null && int.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out number) ? number : fallback; }
        static string Text(object value) { return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""; }

        static void RecordLog(Exception error)
        {
            Log.Error("query", "workspace_action_failed", "A records workspace action failed.", error);
        }

        /// <summary>The width the records layouts adapt to: the workspace's own width.</summary>
        double ViewportWidth { get { return ActualWidth; } }
        /// <summary>Runs before an account entry or a ladder entry is restyled, when set; nothing sets it.</summary>
        Action beforeEntryRestyle;

        /// <summary>Completes once the first connection and page load have finished, whether or not they succeeded.</summary>
        internal Task Ready { get { return ready.Task; } }

        /// <summary>The local account the launcher starts the game with: the selected client's account, also in web-query mode.</summary>
        internal LauncherSteamAccount DisplayedLaunchAccount { get { return webQuerySelected ? localLaunchIdentity : identity; } }

        /// <summary>
        /// Drops the query and every loaded page, so the next connection starts clean and reloads the
        /// requested page. Raising epoch makes every read still in flight stale.
        /// </summary>
        void ResetConnection()
        {
            epoch++;
            selection.Cancel();
            selection.Dispose();
            selection = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            if (query != null) query.Dispose();
            query = null;
            identity = null;
            connectionError = null;
            connectionStage = ConnectionStage.Detecting;
            account.Text = "";
            summary.Text = "—";
            page = -1;
            recordsLoaded = ladderLoaded = false;
            history.Clear();
            nextHistory = null;
            cachedReport = null;
            displayedReportId = 0;
            ladderData.Clear();
            ownPlayerId = null;
            statisticsCache.Clear();
            PageFailure = null;
        }

        /// <summary>
        /// Shows why no records can be read, with a reconnect action; a browser sign-in gets its own
        /// view with the sign-in choices.
        /// </summary>
        void ShowConnection(Exception error)
        {
            connectionError = error;
            if (connectionStage != ConnectionStage.Ready) connectionStage = ConnectionStage.Failed;
            if (webQuerySelected) { ShowWebConnectionFailure(error); return; }
            ResetBody(false);
            StackPanel panel = new StackPanel { Margin = new Thickness(20, 64, 20, 32) };
            TextBlock heading = T(ErrorText(error), 26, Ink, true);
            heading.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(heading);
            panel.Children.Add(Action("重新连接", RetryAccountAsync));
            content.Children.Add(panel);
            status.Text = ErrorText(error);
            UpdateAccountEntry();
            UpdateNavigationAvailability();
        }

        /// <summary>
        /// With force the account is detected and connected again from scratch; otherwise the
        /// connection is renewed only when the selected client's account has changed.
        /// </summary>
        Task CheckAccountAsync(bool force)
        {
            return force ? RetryAccountAsync() : WatchAccountAsync();
        }

        async void OnAccountWatchTick(object sender, EventArgs e)
        {
            if (stopped || resuming || connecting) return;
            await WatchAccountAsync();
        }

        /// <summary>
        /// Statistics are kept for the business day (UTC+8) on which they were read.
        /// </summary>
        static bool StatisticsFresh(StatisticsMemory memory)
        {
            return memory.Rows != null && memory.BusinessDate == DateTime.UtcNow.AddHours(8d).Date;
        }

        internal async Task ShowStoreAsync(FixedLobbySurface surface)
        {
            if (page != 4) await SelectPageAsync(4);
            await OpenCommercePageAsync(surface, "shop");
        }

        /// <summary>Hides the store page and shows the body and footer again.</summary>
        void CloseStorePage()
        {
            if (storePage == null || storePage.Visibility != Visibility.Visible) return;
            storePage.Visibility = Visibility.Collapsed;
            body.Visibility = queryFooter.Visibility = Visibility.Visible;
            SyncNavigationStyle();
        }

        /// <summary>Takes the store page out of the workspace, for example when its lobby surface goes away.</summary>
        void RemoveStoreFromShell()
        {
            if (storePage == null) return;
            CloseStorePage();
            Children.Remove(storePage);
            storePage = null;
        }

        /// <summary>
        /// Opens the account menu under the header: the query account, the local game account and
        /// the client tools. A click outside the menu or Escape closes it.
        /// </summary>
        Task OpenAccountPanelAsync(bool keyboard)
        {
            if (stopped) return Task.FromResult(false);
            CloseAccountMenu(false);
            accountMenuHost = new Grid { Background = System.Windows.Media.Brushes.Transparent };
            Grid.SetRowSpan(accountMenuHost, Math.Max(1, RowDefinitions.Count));
            Grid.SetColumnSpan(accountMenuHost, Math.Max(1, ColumnDefinitions.Count));
            System.Windows.Controls.Panel.SetZIndex(accountMenuHost, 150);
            accountMenuActions = new StackPanel();
            accountMenu = new Border
            {
                Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14), Width = 380, Margin = new Thickness(0, 48, 12, 0),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = accountMenuActions },
            };
            accountMenuHost.Children.Add(accountMenu);
            accountMenuHost.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) { if (e.OriginalSource == accountMenuHost) CloseAccountMenu(); };
            accountMenuHost.PreviewKeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { e.Handled = true; CloseAccountMenu(); } };
            string clientPath = selected();
            BuildAccountManagement(clientPath, Steam.ClientName(clientPath), identity != null && identity.QueryReady && connectionStage == ConnectionStage.Ready);
            Children.Add(accountMenuHost);
            if (keyboard) accountMenu.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            return Task.FromResult(true);
        }

        void CloseAccountMenu(bool restoreFocus = true)
        {
            if (accountMenuHost == null) return;
            Children.Remove(accountMenuHost);
            accountMenuHost = null;
            accountMenu = null;
            if (restoreFocus && accountEntry != null) accountEntry.Focus();
        }

        /// <summary>A thin rule between the account menu's sections.</summary>
        void AccountMenuRule()
        {
            accountMenuActions.Children.Add(new Border { Height = 1, Background = Line, Margin = new Thickness(0, 12, 0, 12) });
        }

        /// <summary>
        /// Adds one account-menu button. The action closes the menu first and runs in a
        /// ButtonActionScope, so the button is disabled while it runs and failures go to the status
        /// line.
        /// </summary>
        Button AddAccountMenuAction(string icon, string text, Func<Task> action, bool enabled, System.Windows.Controls.Panel target, bool primary)
        {
            StackPanel label = new StackPanel { Orientation = Orientation.Horizontal };
            FrameworkElement glyph = LauncherGlyphs.Create(icon, 15, primary ? Ink : Muted);
            glyph.Margin = new Thickness(0, 0, 6, 0);
            label.Children.Add(glyph);
            label.Children.Add(T(text, 13, Ink, false));
            Button button = new Button { Style = ElectronDesktopTheme.Style(primary ? "PrimaryButton" : "Button"), Content = label, IsEnabled = enabled,
                Margin = new Thickness(0, 8, 8, 0), Padding = new Thickness(10, 6, 10, 6) };
            AutomationProperties.SetName(button, text);
            AccountMenuAction menuAction = new AccountMenuAction { owner = this, action = action };
            ButtonActionScope scope = new ButtonActionScope { owner = this, button = button, run = menuAction.RunAsync };
            button.Click += delegate { scope.Run(); };
            target.Children.Add(button);
            return button;
        }

        private sealed partial class ButtonActionScope
        {
            public RecordsWorkspace owner;
            public Button button;
            public Func<Task> run;
        }
    }
}
