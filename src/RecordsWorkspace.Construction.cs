/*
 * Builds the records workspace as a Grid: it stores data-reader delegates in fields so the rest of
 * the class reads accounts, records, wallet, statistics and ladders through them, and merges a
 * parsed XAML dictionary that restyles every Button, ListBoxItem, CheckBox, ToolTip and ScrollBar
 * beneath this element. Layout is three columns (rail, body, party) by three rows (header, body,
 * footer), with a resume cover stacked over the body cell. The footer and the brand caption
 * tooltip are driven by bindings on the status and source TextBlocks, so code elsewhere only sets
 * their Text. Tunnelling input handlers bump ladderInputVersion on any press or wheel and turn
 * Alt+Up/Down into battle moves.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace SelreRa {
internal sealed partial class RecordsWorkspace : Grid {
    readonly Grid gamePageHost = new Grid { Visibility = Visibility.Collapsed, ClipToBounds = true };
    /// <summary>
    /// Two map keys; gameMap and posterMap below both start on the first of them.
    /// </summary>
    readonly string[] libraryMaps = { "dota", "wtf" };
    string gameMap = "dota", posterMap = "dota";
    readonly Grid body = new Grid();
    readonly ContentControl lobbyHeader = new ContentControl { Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
    readonly StackPanel content = new StackPanel(), profile = new StackPanel(), dataHeader = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
    RecyclingRowsList matches = new RecyclingRowsList();
    /// <summary>
    /// status.Text drives footer visibility through QueryNoticeVisibility, and it also feeds the
    /// "source · status" caption together with source.Text.
    /// </summary>
    readonly TextBlock account = T("—", 16, Ink, false), summary = T("—", 13, Muted, false), status = T("", 12, Muted, false), source = T("", 12, Gold, false);
    readonly Button[] navigation = new Button[3];
    readonly StackPanel recordActions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
    /// <summary>
    /// Starts as an already completed false task, so awaiting it before any summary read has been
    /// started returns at once.
    /// </summary>
    Task optionalSummary = Task.FromResult(false);
    /// <summary>
    /// Unlike lifetime, selection and reportRead, these two are not readonly and can be swapped for
    /// fresh sources, which matters because a cancelled CancellationTokenSource cannot be reset.
    /// </summary>
    CancellationTokenSource latestRead = new CancellationTokenSource(), summaryRead = new CancellationTokenSource();
    /// <summary>
    /// The catalog starts with no search text, the "全部游戏" filter and the "名称" sort.
    /// </summary>
    string catalogSearch = "", catalogFilter = "全部游戏", catalogSort = "名称";
    readonly List<string> pinnedGames = new List<string>(), recentGames = new List<string>();
    ComboBox catalogFilterPicker, catalogSortPicker;
    LauncherApplicationChoice[] applications;
    int selectedModeIndex, applicationTicket;
    readonly List<FrameworkElement> frozenCells = new List<FrameworkElement>();
    readonly List<KeyValuePair<Grid, FrameworkElement>> battleHeaders = new List<KeyValuePair<Grid, FrameworkElement>>();
    readonly HashSet<int> rechargeIds = new HashSet<int>();
    readonly List<IDictionary<string, object>> ladderData = new List<IDictionary<string, object>>();
    readonly Dictionary<int, StatisticsMemory> statisticsCache = new Dictionary<int, StatisticsMemory>();
    readonly List<Grid> statisticsGrids = new List<Grid>();
    readonly Dictionary<int, Grid> ladderViews = new Dictionary<int, Grid>();
    readonly HashSet<int> ladderPlayers = new HashSet<int>();
    /// <summary>
    /// Interval and Tick handler are set in the constructor, but the timer is not started there; a
    /// DispatcherTimer ticks on the UI thread.
    /// </summary>
    readonly DispatcherTimer accountWatch = new DispatcherTimer();
    /// <summary>
    /// lastStatisticsPage starts at 2; the other counters start at 0.
    /// </summary>
    int statisticsMode, lastStatisticsPage = 2, recharge, ladderRows, ladderIdentityReadyCount, ladderInputVersion;
    TextBox historyQuery, steamId, wtfSteamId, searchBox, usageHero, usageOpponent;
    ListView ladderList;
    CheckBox ladderAutoRefresh;
    DispatcherTimer ladderRefreshTimer;
    bool ladderListReady, ladderLoading, ladderPreserveRefresh;
    Border ladderLoadIndicator;
    TextBlock ladderProgress;
    Button ladderApply;
    readonly WorkspaceImages images = new WorkspaceImages();
    List<IDictionary<string, object>> history = new List<IDictionary<string, object>>();
    List<QueryPageMemory> queryMemory;
    Dictionary<string, Dictionary<int, PartyRoster>> partyMemory;
    Dictionary<string, DateTimeOffset> partyResultMemory;
    Dictionary<string, Dictionary<int, double>> partyLpLoss;
    /// <summary>
    /// Created incomplete; nothing in the constructor completes it.
    /// </summary>
    readonly TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
    /// <summary>
    /// Readonly, so each of these sources lasts for the whole life of the workspace and, once
    /// cancelled, stays cancelled.
    /// </summary>
    CancellationTokenSource lifetime = new CancellationTokenSource(), selection = new CancellationTokenSource(), reportRead = new CancellationTokenSource();
    readonly Border headerPartyReserve = new Border { IsHitTestVisible = false };
    Button refreshRecords;
    DispatcherTimer singlePressTimer;
    List<Action> singlePressActions;
    string historySearch = "", historyResult = "";
    Dictionary<int, Action<MouseButtonEventArgs>> singlePress;
    Dictionary<int, FrameworkElement> teamAnchors = new Dictionary<int, FrameworkElement>();
    IDictionary<string, object> battle;
    int battleId, usageOpponentId;
    /// <summary>
    /// Starts as an empty array rather than null, so enumerating it before any match is safe.
    /// </summary>
    IDictionary<string, object>[] usageMatched = new IDictionary<string, object>[0];
    readonly Dictionary<string, CheckBox> usageChecks = new Dictionary<string, CheckBox>();
    readonly Dictionary<int, Button> usagePresets = new Dictionary<int, Button>();
    string statisticsSecondSort;
    bool statisticsSecondAscending, statisticsConsumedPress;
    DotaReadiness dota;
    Button statisticsSettings, pollDota;
    QueryScheduler queries;
    string ladderSearchValue = "";
    TranslateTransform ladderSearchOffset;
    ScrollBar ladderScroll;
    List<IDictionary<string, object>> ladderVisible = new List<IDictionary<string, object>>();
    List<IDictionary<string, object>> shocks, health;
    /// <summary>
    /// Method-group delegates that are fixed at construction: copying puts text on the clipboard
    /// and opening goes through Steam.Open.
    /// </summary>
    readonly Action<string> copyLadderIdentity = Clipboard.SetText, openLadderProfile = Steam.Open;
    FrameworkElement launchForm;
    Border launchAccountArea;
    Button launchAction, launchPublicAccountAction;
    LauncherComboBox launchApplication, launchAccountMode, launchLanguage;
    List<PatchNote> patchNotes;
    List<IDictionary<string, object>> ladderSeasons = new List<IDictionary<string, object>>();
    int currentLadderSeason, ladderAppliedSeason, ladderSeasonTicket;
    /// <summary>
    /// The ladder starts by following the current season on the "score" board.
    /// </summary>
    bool ladderFollowCurrent = true;
    string ladderBoard = "score", ladderAppliedBoard;
    bool statisticsActivated;
    Grid ladderSetup;
    Border ladderTip;
    TextBlock ladderTipTitle, ladderTipValue;
    Dictionary<string, IDictionary<string, object>> shockBoards;
    Dictionary<string, IDictionary<string, object>> healthBoards;
    string reportLpMode;
    readonly PublicSteamAvatars publicAvatars = new PublicSteamAvatars();
    readonly Dictionary<Border, CancellationToken> pendingAvatars = new Dictionary<Border, CancellationToken>();
    CipherSteamAccessRequest steamRequest;
    string modeKey;
    int selectedMode;
    ApiKeyMemory imported;
    /// <summary>
    /// Field initializers cannot touch instance members, so rememberedWebSelection is read before
    /// the constructor body runs, through a static member.
    /// </summary>
    bool webQuerySelected = rememberedWebSelection(), importAttempted;
    /// <summary>
    /// Added as the third grid column with zero width, so the party area takes no room until
    /// something widens this column.
    /// </summary>
    readonly ColumnDefinition partyColumn = new ColumnDefinition { Width = new GridLength(0) };
    readonly ContentControl partyCommandHost = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Readonly, so it can only be set in the constructor, which binds it to OpenSelectedClient.
    /// </summary>
    readonly Action<string> launchSelectedClient;
    RecordPageMemory records;
    /// <summary>
    /// openingInboxGeneration starts at -1 rather than 0, unlike the other counters.
    /// </summary>
    int refreshTicket, openingInboxGeneration = -1, usageTicket;
    double statisticsPreciseOffset;
    Border resumeCover;
    PartyRoster inviteSource;
    bool settingsReturnToLauncher = true, polling;

    /// <summary>
    /// selected is a function rather than a value, so account reads ask for the current selection
    /// every time they run. returnToLauncher may be null.
    /// </summary>
    public RecordsWorkspace(RecordsWorkspaceForm owner, Func<string> selected, bool demo, bool documentedIntegration, Action configureClient, Action returnToLauncher = null) {
      launchSelectedClient = OpenSelectedClient;
      this.owner = owner;
      this.selected = selected;
      this.demo = demo;
      this.documentedIntegration = documentedIntegration;
      this.configureClient = configureClient;
      this.returnToLauncher = returnToLauncher;
      // The read runs on the thread pool, and selected() is called there at read time, so it sees
      // the selection of that moment, not the one at construction.
      accountRead = persist => Task.Run(() => new WindowsLauncherSteamAccounts().Read(selected(), persist));
      connectSession = ApplyAccountAsync;
      recordsRead = ReadRecordDataAsync;
      walletRead = ReadWalletDataAsync;
      // Statistics reads pass the caller's path straight to query.GetAsync, while the ladder
      // identity read below always asks for one fixed path.
      statisticsRead = (path, token) => query.GetAsync(path, token);
      ladderRead = ReadLadderDataAsync;
      ladderIdentityRead = token => query.GetAsync("/v1/player/balance", token);
      Background = Ground;
      ModernControls.ConfigureText(this);
      // Tabular numerals give every digit the same width, so numbers line up down list and table
      // columns.
      Typography.SetNumeralAlignment(this, FontNumeralAlignment.Tabular);
      // Implicit styles in this merged dictionary apply to all descendants that set no Style of
      // their own. In each template, a later trigger wins when several are true, so the
      // keyboard-focus border beats the hover border and a disabled control drops to 0.45 opacity.
      // The CheckBox is drawn as a switch whose knob moves right and shows a tick when checked.
      // The ScrollBar track is reversed for vertical bars, and the horizontal trigger swaps width
      // 12 for height 12. Malformed markup here would throw at construction.
      Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse("<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>\r\n              <SolidColorBrush x:Key='{x:Static SystemColors.ControlBrushKey}' Color='#0D141C'/>\r\n              <Style TargetType='Button'>\r\n                <Setter Property='Foreground' Value='#DDE5EB'/><Setter Property='Background'><Setter.Value><LinearGradientBrush StartPoint='0,0' EndPoint='0,1'><GradientStop Color='#1D303E' Offset='0'/><GradientStop Color='#14232E' Offset='1'/></LinearGradientBrush></Setter.Value></Setter>\r\n                <Setter Property='BorderBrush' Value='#3A505F'/><Setter Property='BorderThickness' Value='1'/><Setter Property='Padding' Value='14,9'/><Setter Property='Cursor' Value='Hand'/><Setter Property='FontSize' Value='14'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>\r\n                <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>\r\n                  <Border x:Name='b' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='8'>\r\n                    <Border x:Name='shine' BorderBrush='Transparent' BorderThickness='0' CornerRadius='4' Margin='1'><ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/></Border>\r\n                  </Border><ControlTemplate.Triggers>\r\n                    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#303943'/><Setter TargetName='b' Property='BorderBrush' Value='#657783'/></Trigger>\r\n                    <Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='Background' Value='#20262D'/><Setter TargetName='shine' Property='Opacity' Value='0.7'/></Trigger>\r\n                    <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#E5BC78'/></Trigger>\r\n                    <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger>\r\n                  </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>\r\n              </Style>\r\n              <Style TargetType='ListBoxItem'><Setter Property='HorizontalContentAlignment' Value='Stretch'/><Setter Property='Padding' Value='0'/><Setter Property='Margin' Value='0,0,0,5'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ListBoxItem'><Border x:Name='b' Background='#121D27' BorderBrush='Transparent' BorderThickness='1' Padding='10'><ContentPresenter/></Border><ControlTemplate.Triggers><Trigger Property='IsSelected' Value='True'><Setter TargetName='b' Property='Background' Value='#302E29'/><Setter TargetName='b' Property='BorderBrush' Value='#B28F55'/></Trigger><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#23313D'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#E5BC78'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>\r\n              <Style TargetType='CheckBox'><Setter Property='MinHeight' Value='40'/><Setter Property='Cursor' Value='Hand'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='CheckBox'>\r\n                <Border x:Name='focus' BorderBrush='Transparent' BorderThickness='1' Padding='4' CornerRadius='8'><Grid><Grid.ColumnDefinitions><ColumnDefinition Width='42'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>\r\n                  <Border x:Name='box' Width='40' Height='22' VerticalAlignment='Center' Background='#1D303E' BorderBrush='#607482' BorderThickness='1' CornerRadius='11'>\r\n                    <Grid><Ellipse x:Name='knob' Width='14' Height='14' Fill='#B5C3CD' HorizontalAlignment='Left' Margin='3,0'/><Path x:Name='check' Data='M0,3 L3,6 8,0' Stroke='#1B1A14' StrokeThickness='1.5' Width='8' Height='6' HorizontalAlignment='Left' Margin='7,0,0,0' Visibility='Collapsed'/></Grid>\r\n                  </Border><ContentPresenter Grid.Column='1' Margin='12,0,0,0' VerticalAlignment='Center'/></Grid></Border><ControlTemplate.Triggers>\r\n                  <Trigger Property='IsChecked' Value='True'><Setter TargetName='box' Property='Background' Value='#B3894C'/><Setter TargetName='box' Property='BorderBrush' Value='#E5BC78'/><Setter TargetName='knob' Property='HorizontalAlignment' Value='Right'/><Setter TargetName='knob' Property='Fill' Value='#FFF0D5'/><Setter TargetName='check' Property='Visibility' Value='Visible'/></Trigger>\r\n                  <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='box' Property='BorderBrush' Value='#E5BC78'/></Trigger>\r\n                  <Trigger Property='IsPressed' Value='True'><Setter TargetName='box' Property='Opacity' Value='0.75'/></Trigger>\r\n                  <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='focus' Property='BorderBrush' Value='#E5BC78'/></Trigger>\r\n                  <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger>\r\n                </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>\r\n              <Style TargetType='ToolTip'><Setter Property='Background' Value='#1D303D'/><Setter Property='Foreground' Value='#E5EAF0'/><Setter Property='BorderBrush' Value='#536C7B'/><Setter Property='Padding' Value='12,9'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ToolTip'><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='8' Padding='{TemplateBinding Padding}'><ContentPresenter/></Border></ControlTemplate></Setter.Value></Setter></Style>\r\n              <Style TargetType='ScrollBar'><Setter Property='Width' Value='12'/><Setter Property='Background' Value='#101317'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'><Grid Background='{TemplateBinding Background}'><Track x:Name='PART_Track' IsDirectionReversed='True'><Track.DecreaseRepeatButton><RepeatButton Command='ScrollBar.PageUpCommand' Opacity='0'/></Track.DecreaseRepeatButton><Track.IncreaseRepeatButton><RepeatButton Command='ScrollBar.PageDownCommand' Opacity='0'/></Track.IncreaseRepeatButton><Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='Thumb'><Border x:Name='thumb' Background='#46505B' CornerRadius='3' Margin='4,2'/><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='thumb' Property='Background' Value='#84919F'/></Trigger><Trigger Property='IsDragging' Value='True'><Setter TargetName='thumb' Property='Background' Value='#C6A36C'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Thumb.Template></Thumb></Track.Thumb></Track></Grid><ControlTemplate.Triggers><Trigger Property='Orientation' Value='Horizontal'><Setter Property='Height' Value='12'/><Setter Property='Width' Value='Auto'/><Setter TargetName='PART_Track' Property='IsDirectionReversed' Value='False'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>\r\n            </ResourceDictionary>"));
      // Resources placed straight into this dictionary are searched before merged dictionaries, so
      // any key that Install shares with the parsed dictionary takes Install's value.
      ModernControls.Install(Resources);
      TextElement.SetFontFamily(this, ModernControls.DesktopFont);
      profile.Children.Add(T(L.T("近期战绩"), 16, Ink, false));
      summary.Margin = new Thickness(0, 7, 0, 0);
      profile.Children.Add(summary);
      summary.TextWrapping = TextWrapping.Wrap;
      summary.LineHeight = 19;
      // Flips compactOpen and re-runs Adapt. When the list opens with a selection, it scrolls to
      // that row and then moves focus in a deferred Input-priority callback, because the row
      // container may not exist until layout has run. The callback checks again that the list is
      // still open and visible, since either could change before it runs. It returns a completed
      // task because no work is awaited.
      recentToggle = Action("最近对局", () => {
        compactOpen = !compactOpen;
        Adapt();
        if(compactOpen && matches.SelectedItem != null) {
          matches.ScrollIntoView(matches.SelectedItem);
          Dispatcher.BeginInvoke(new Action(() => {
            if(compactOpen && matches.IsVisible)
              Keyboard.Focus(matches.ItemContainerGenerator.ContainerFromItem(matches.SelectedItem) as IInputElement);
          }), DispatcherPriority.Input);
        }
        return Task.FromResult(false);
      });
      recentToggle.BorderBrush = Line;
      recentToggle.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
      recentToggle.Padding = new Thickness(10, 4, 10, 4);
      recentToggle.MinHeight = 32;
      recordActions.Children.Add(recentToggle);
      profile.Children.Add(recordActions);
      // This button is configured here but not added to recordActions in the constructor.
      latestMatches = Action("最新对局", LatestMatchesAsync);
      latestMatches.FontSize = 12;
      latestMatches.Padding = new Thickness(8, 5, 8, 5);
      latestMatches.MinHeight = 32;
      latestMatches.BorderBrush = Line;
      latestMatches.ToolTip = L.T("读取最新对局（F5）");
      // Preview events tunnel from the root, so the version counter rises on every press and wheel
      // even when a child handles the event.
      PreviewMouseDown += (sender, e) => ladderInputVersion++;
      PreviewMouseWheel += (sender, e) => ladderInputVersion++;
      // Acts only on page 0, with the body and battle heading visible and Alt as the only
      // modifier. While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
      // For example, Alt+Up gives Key.System with SystemKey Up, which leads to MoveBattle(-1).
      PreviewKeyDown += (sender, e) => {
        if(page != 0 || !body.IsVisible || desktopBattleHeading == null || !desktopBattleHeading.IsVisible || Keyboard.Modifiers != ModifierKeys.Alt) return;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if(key == Key.Up || key == Key.Down) {
          e.Handled = true;
          MoveBattle(key == Key.Up ? -1 : 1);
        }
      };
      // Handlers on the same element run in subscription order, and one added without
      // handledEventsToo is skipped once Handled is set. Alt+Up/Down handled above therefore never
      // reaches OnPreviewShortcut.
      PreviewKeyDown += OnPreviewShortcut;
      // The ladder tooltip is closed first, so it is not left placed against the old size while
      // the party area and layout are re-arranged.
      SizeChanged += (sender, e) => {
        CloseLadderTip();
        ArrangeShellParty();
        Adapt();
      };
      // Columns are a fixed rail, a star-sized body and the zero-width party column. Rows are a
      // 64-pixel header, a star-sized body and an auto-height footer.
      ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(DestinationRailWidth) });
      ColumnDefinitions.Add(new ColumnDefinition());
      ColumnDefinitions.Add(partyColumn);
      RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });
      RowDefinitions.Add(new RowDefinition());
      RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      BuildHeader();
      body.Margin = new Thickness(20, 18, 20, 0);
      SetRow(body, 1);
      SetColumn(body, 1);
      Children.Add(body);
      var footer = new DockPanel { MinHeight = 32, Margin = new Thickness(24, 0, 24, 0), LastChildFill = true };
      queryFooter = new Border { Child = footer };
      // Footer visibility follows status.Text through the converter, so nothing here shows or
      // hides the footer directly.
      footer.SetBinding(UIElement.VisibilityProperty, new Binding("Text") { Source = status, Converter = new QueryNoticeVisibility() });
      var caption = new TextBlock();
      // The caption joins the two texts with a middle dot. For example, source "服务数据" and status
      // "x" give "服务数据 · x". It is shown only as the brand caption tooltip, not in the footer.
      var captionText = new MultiBinding { StringFormat = "{0} · {1}" };
      captionText.Bindings.Add(new Binding("Text") { Source = source });
      captionText.Bindings.Add(new Binding("Text") { Source = status });
      caption.SetBinding(TextBlock.TextProperty, captionText);
      brandCaption.ToolTip = caption;
      // demo is checked first, so it wins even when documentedIntegration is also true.
      source.Text = L.T(demo ? "演示数据" : documentedIntegration ? "联调快照 · HTTP" : "服务数据");
      source.Margin = new Thickness(0, 0, 18, 0);
      source.VerticalAlignment = VerticalAlignment.Center;
      // Only demo mode shows the source label. In the other modes the text is still set, so the
      // tooltip caption includes it.
      source.Visibility = demo ? Visibility.Visible : Visibility.Collapsed;
      footer.Children.Add(source);
      status.VerticalAlignment = VerticalAlignment.Center;
      footer.Children.Add(status);
      SetRow(queryFooter, 2);
      SetColumn(queryFooter, 1);
      Children.Add(queryFooter);
      ModernControls.InstallScrollStyles(Resources);
      queryFooter.ClipToBounds = true;
      matches.Background = Brushes.Transparent;
      matches.BorderThickness = new Thickness(0);
      matches.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
      // Each row item is cast to a dictionary; an item of any other type would throw
      // InvalidCastException here.
      matches.PrepareRow = (container, item) => PrepareHistoryItem(container, (IDictionary<string, object>)item);
      matches.SelectionChanged += OnHistorySelectionChanged;
      accountWatch.Interval = TimeSpan.FromSeconds(2);
      accountWatch.Tick += OnAccountWatchTick;
      // The cover shares the body's cell and is added after it, so when visible it draws on top of
      // the body. It starts collapsed.
      resumeCover = new Border { Background = Ground, Child = ProgressPanel("正在确认当前账号…", "确认完成后恢复上次阅读位置。"), Visibility = Visibility.Collapsed };
      SetRow(resumeCover, 1);
      SetColumn(resumeCover, 1);
      Children.Add(resumeCover);
      // Called last, once the header, body, footer and cover all exist.
      UpdateAccountEntry();
      UpdateNavigationAvailability();
      // Only the non-demo workspace starts in the connecting state.
      if(!demo) ShowConnecting(false);
    }
  }
}
