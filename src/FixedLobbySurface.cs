/*
 * Declares the state of a WPF lobby control and a group of helpers for its party panel. The fields
 * hold the built elements, lookup tables keyed by string ids, drafts, timers and flags that the
 * rest of the partial class reads and updates. The helpers derive a party scope key from the
 * account id, the snapshot zone and whether a party exists. They also gate party writes, detect
 * unexpired invitations or applications, and build themed text, titles, buttons, focus frames,
 * dividers and avatars. SetPartyFeedback records the current feedback text, whether it is an
 * error, and how long it stays shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Drawing = System.Drawing;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
namespace SelreRa
{
    public sealed partial class FixedLobbySurface : UserControl, IDisposable
    {
        private const string PartyMatchingHint = "匹配进行中，结束匹配后可修改队伍。";
        internal const double PartyDockBreakpoint = 1440;
        private readonly Border partyPanel = new Border { Background = ElectronDesktopTheme.Surface, BorderBrush = ElectronDesktopTheme.Line, BorderThickness = new Thickness(1), Padding = new Thickness(0) };
        /// <summary>
        /// Starts collapsed but focusable, so keyboard focus can be moved onto the overlay once it
        /// is shown.
        /// </summary>
        private readonly Border partyModal = new Border { Background = ElectronDesktopTheme.Overlay, Visibility = Visibility.Collapsed, Focusable = true };
        private readonly List<Action> partyUpdates = new List<Action>();
        /// <summary>
        /// Filled by RememberPartyControl, which also sets the automation id; keys compare
        /// ordinally, and a repeated key replaces the earlier element.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> partyControls = new Dictionary<string, FrameworkElement>(StringComparer.Ordinal);
        private string partyScope;
        /// <summary>
        /// Starts empty rather than null, so comparing it with a freshly built signature needs no
        /// null check.
        /// </summary>
        private string partySignature = "";
        private string partySelection;
        private string partyDraft = "";
        private string partyFeedbackKey;
        /// <summary>
        /// Marked volatile, so a write from any thread is seen by later reads on other threads and
        /// is not cached in a register.
        /// </summary>
        internal volatile bool PartyDotaMissing;
        private bool partyToolsOpen;
        private bool partyError;
        private bool partySending;
        private bool partyAwaitingRead;
        private string previousPartyId;
        /// <summary>
        /// MinValue means any feedback counts as expired until SetPartyFeedback sets a real
        /// deadline.
        /// </summary>
        private DateTime partyFeedbackUntil = DateTime.MinValue;
        private TextBlock partyHeading;
        private TextBlock partyInboxHeading;
        private TextBlock partyMessage;
        private TextBlock partyFeedbackText;
        private TextBlock partyDialogMessage;
        private FrameworkElement partyOpener;
        private string partyOpenerKey;
        private int partyTargetGeneration;
        private Action partyDialogUpdate;
        private Func<bool> partyDialogValid;
        private bool partyDialogAllowsVerification;
        internal Button socialToggle;
        /// <summary>
        /// Collapsed at first and pinned to the right edge at the party dock width, with a
        /// left-only border so it reads as a drawer edge.
        /// </summary>
        internal readonly Border socialDrawer = new Border { Background = ElectronDesktopTheme.Surface, BorderBrush = ElectronDesktopTheme.Line, BorderThickness = new Thickness(1, 0, 0, 0), Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Right, Width = PartyDockWidth, Padding = new Thickness(14), Effect = new DropShadowEffect { Color = Color.FromRgb(37, 30, 18), Direction = 180, ShadowDepth = 0, BlurRadius = 30, Opacity = 0.16 } };
        /// <summary>
        /// Fixed 344-pixel-wide card that starts collapsed; its content fields follow below.
        /// </summary>
        internal readonly Border PartyInviteNotice = new Border { Visibility = Visibility.Collapsed, Width = 344, CornerRadius = new CornerRadius(8), Background = ElectronDesktopTheme.Surface, BorderBrush = ElectronDesktopTheme.Line, BorderThickness = new Thickness(1), Padding = new Thickness(14, 12, 14, 12), Effect = new DropShadowEffect { Color = Color.FromRgb(37, 30, 18), Direction = 250, ShadowDepth = 3, BlurRadius = 18, Opacity = 0.08 } };
        internal Func<bool> SuppressPartyInviteNotice;
        private TextBlock inviteNoticeSender;
        private TextBlock inviteNoticeClock;
        private Button inviteNoticeView;
        private Button inviteNoticeClose;
        private string displayedInviteId;
        private string hiddenInviteId;
        private string lastObservedInviteId;
        private Button socialPartyTab;
        private Button socialFriendsTab;
        private Button friendRefresh;
        private Button socialClose;
        private TextBlock socialTitle, friendStatus, friendPartyFeedback, partyTabCaption;
        private FrameworkElement socialUnread, tabUnread;
        private TextBlock friendSearchHint, friendCount;
        private Button clearFriendSearch, clearEmptyFriendSearch;
        private readonly StackPanel friendEmpty = new StackPanel();
        private TextBlock friendEmptyCaption;
        private readonly ScrollViewer partyScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 4, 0) };
        private readonly DockPanel friendsBody = new DockPanel();
        private readonly TextBox friendSearch = new TextBox();
        private readonly CheckBox friendInviteOnly = new CheckBox();
        /// <summary>
        /// Built by an immediately invoked delegate because a field initializer cannot run
        /// statements. The static SetHorizontalScrollBarVisibility call must run after the list
        /// exists, and disabling horizontal scrolling makes rows take the list's width, so
        /// stretched content wraps instead of widening.
        /// </summary>
        private readonly ListBox friendList = new Func<ListBox>(delegate { ListBox list = new ListBox { Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch, SelectionMode = SelectionMode.Single }; ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled); return list; })();
        private readonly ObservableCollection<FriendEntry> friendEntries = new ObservableCollection<FriendEntry>();
        internal Func<LauncherSteamAccount, Task<PartyFriend[]>> ReadPartyFriends;
        /// <summary>
        /// An empty array rather than null, so code that enumerates the friends works before the
        /// first read completes.
        /// </summary>
        private PartyFriend[] partyFriends = new PartyFriend[0];
        private readonly Dictionary<string, PartyFriend> friendsById = new Dictionary<string, PartyFriend>();
        private bool showingFriends;
        private bool readingFriends, friendReadFailed;
        private string friendRowsKey;
        private string socialLanguage;
        private FixedActivePlayer[] lastFriendActivity = new FixedActivePlayer[0];
        private FixedParty lastFriendParty;
        /// <summary>
        /// StaysOpen false closes the popup when the user clicks outside it, and Mouse placement
        /// opens it at the pointer.
        /// </summary>
        private readonly Popup friendProfile = new Popup { AllowsTransparency = true, Placement = PlacementMode.Mouse, StaysOpen = false, Focusable = false };
        private ContextMenu openFriendMenu;
        internal Action<string> CopyToClipboard;
        internal Action<string> OpenPartyFriendProfile;
        private readonly FixedLobbySession session;
        private readonly PublicSteamAvatars avatars;
        private readonly Func<string, bool, Task<bool>> connect;
        private readonly Func<bool, bool> saveAutoReconnect;
        private readonly StackPanel rooms = new StackPanel { Margin = new Thickness(0, 0, 0, 0) };
        private readonly ScrollViewer board = new ScrollViewer();
        private readonly Grid layers = new Grid();
        /// <summary>
        /// Star width with a 540-pixel floor: the column shares spare width proportionally but
        /// never shrinks below 540.
        /// </summary>
        private readonly ColumnDefinition standalonePartyColumn = new ColumnDefinition { Width = new GridLength(12, GridUnitType.Star), MinWidth = 540 };
        private readonly TextBlock connectionState = new TextBlock();
        private NativeCommerceSurface commerce;
        private readonly Border modal = new Border();
        private readonly Dictionary<string, Border> roomCards = new Dictionary<string, Border>();
        private readonly Dictionary<string, TextBlock> pingLabels = new Dictionary<string, TextBlock>();
        private readonly Dictionary<string, TextBlock> joinHints = new Dictionary<string, TextBlock>();
        private ListBox activeList;
        /// <summary>
        /// Same construction pattern as friendList, for the same reason: a static scroll setting is
        /// applied in an initializer that cannot hold statements.
        /// </summary>
        private readonly ListBox inlineActiveList = new Func<ListBox>(delegate { ListBox list = new ListBox {SelectionMode=SelectionMode.Single, Background=System.Windows.Media.Brushes.Transparent, BorderThickness=new Thickness(0), Padding=new Thickness(0), HorizontalContentAlignment=HorizontalAlignment.Stretch}; ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled); return list; })();
        private readonly TextBlock inlineAnnouncement = new TextBlock {TextWrapping=TextWrapping.Wrap};
        private Border roomBrowser;
        private Border mapVersionBar;
        private TextBlock mapVersionStatus;
        private DockPanel lobbyRoot;
        private DockPanel lobbyHeading;
        private string activeSignature = "";
        private readonly Dictionary<string, Button> zoneButtons = new Dictionary<string, Button>();
        private readonly Dictionary<string, DraftState> drafts = new Dictionary<string, DraftState>();
        private string modalContext;
        private Func<bool> modalValid;
        private readonly StackPanel zones = new StackPanel();
        private readonly TextBlock notice = new TextBlock();
        private readonly TextBlock match = new TextBlock();
        private readonly TextBlock leaveCooldown = new TextBlock();
        private readonly StackPanel transcript = new StackPanel();
        private readonly ScrollViewer chatScroll = new ScrollViewer();
        private readonly Dictionary<string, FrameworkElement> chatRows = new Dictionary<string, FrameworkElement>();
        private readonly LobbyMembershipStore chatMembership;
        private Button chatJump;
        private Button chatSend;
        private string pendingChatDraft, passwordDraftContext, ratingDraftContext;
        private long pendingChatSent;
        private readonly Ellipse announcementDot = new Ellipse();
        private string chatZone;
        private string chatLast = "";
        private readonly TextBox compose = new TextBox();
        private Button refresh, reconnect, quick, abandon, activePlayers;
        private readonly StackPanel recovery = new StackPanel();
        private readonly TextBlock recoveryTitle = new TextBlock();
        private readonly TextBlock recoveryHint = new TextBlock();
        private readonly StackPanel recoveryCopy = new StackPanel();
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so its handlers may touch elements
        /// directly.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer();
        private bool syncStarted;
        private readonly List<Button> readyButtons = new List<Button>();
        private TextBlock readyClock;
        private string chatSignature = "";
        private string readySignature = "";
        private bool connecting;
        private bool stopped;
        private bool renderingRooms;
        private string nonBlockingMatch;
        internal Func<bool> DotaUpdatePending;
        private bool minimizedForCurrentMatch;
        private bool readingEntry;
        private long? submittedAt;
        private long nextEntryPoll;
        private string entryMatch;
        private MatcherPlayerConnectionState entryState;
        internal Func<bool> CanUpdateLobbyMap;
        internal Func<Task<bool>> UpdateLobbyMapAsync;
        private bool lobbyMapUpdating;
        private bool lobbyMapOutdated;
        private DateTime nextLobbyMapAttempt;
        private TaskCompletionSource<bool> passiveRetryWait;
        /// <summary>
        /// Unlike the DispatcherTimer, a System.Threading.Timer calls back on a thread-pool thread,
        /// so its callback cannot touch WPF elements without going through the dispatcher.
        /// </summary>
        private System.Threading.Timer responseProbe;
        private int probePending;
        private int responseSamples;
        private int responseSlow;
        private long responseMaximum;
        private string overlayKind;
        private Stopwatch connectionWait;
        private TextBlock overlayTitle;
        private TextBlock overlayDetail;
        private Button waitRestart;
        private TextBlock waitHint;
        private bool chatFollowWhenVisible;
        private string renderedRoomId;
        private readonly Dictionary<string, Button> desktopModeButtons = new Dictionary<string, Button>();
        private readonly TextBox desktopSearch = new TextBox();
        private readonly TextBlock desktopRoomCount = new TextBlock();
        private readonly TextBlock desktopPageTitle = new TextBlock();
        internal readonly Border socialBackdrop = new Border {Background=System.Windows.Media.Brushes.Transparent, Visibility=Visibility.Collapsed};
        private readonly Border desktopCommunity = new Border();
        private Button desktopConnectionTest, desktopReturnRoom;
        /// <summary>
        /// These session bar parts come from static factory methods because field initializers
        /// cannot call instance members.
        /// </summary>
        private readonly Border desktopSessionBar = DesktopSessionBarFrame();
        private readonly TextBlock desktopSessionTitle = DesktopSessionBarTitle();
        private readonly TextBlock desktopSessionHint = DesktopSessionBarHint();
        private readonly List<TranslateTransform> desktopSessionWaves = DesktopSessionBarWaves();
        private readonly TranslateTransform desktopSessionFlow = new TranslateTransform();
        private FrameworkElement desktopSessionBackdrop;
        private Window desktopSessionWindow;
        private bool desktopSessionPending, desktopSessionAnimating, desktopSessionAwaitingEntry;
        private readonly StackPanel desktopRoomTools = new StackPanel {Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right, VerticalAlignment=VerticalAlignment.Center};
        private readonly Border desktopPlayersPage = new Border {Visibility=Visibility.Collapsed};
        private Grid desktopMain, desktopCommands, desktopFilterTools;
        private ComboBox desktopZone;
        private Button desktopRoomsTab, desktopPlayersTab, desktopFilters, desktopReset;
        private CheckBox desktopAutoReconnect;
        /// <summary>
        /// Filter defaults: ranked mode, automatic region, participant ordering, and empty language
        /// and catalog strings.
        /// </summary>
        private string desktopMode = MatcherMatchmakingModes.Ranked;
        private string desktopRegion = MatcherRegions.Automatic;
        private string desktopOrder = DesktopRoomOrder.Participants;
        private string desktopLanguage = "";
        private string desktopCatalog = "";
        private bool desktopOnlyOpen;
        private bool desktopShowingPlayers;
        private bool updatingDesktopZone;
        /// <summary>
        /// MinValue means no manual scroll has been recorded yet.
        /// </summary>
        private DateTime desktopLastManualScroll = DateTime.MinValue;
        private string desktopKeyboardRoomId;
        private bool? desktopCompactCommands;
        private string desktopCommandsLanguage;
        private TextBlock desktopSearchHint;
        private Grid desktopSearchField;
        private Popup desktopRoomSettingsPopup, desktopRoomPasswordPopup, desktopMemberPopup;
        private ContextMenu desktopCardMenu;
        private Grid desktopLower;
        private readonly Border desktopPartyDock = new Border();
        private readonly Border desktopBulletinDock = new Border();
        private readonly List<Action> desktopDockUpdates = new List<Action>();
        private readonly List<DesktopDockSeat> desktopDockSeats = new List<DesktopDockSeat>();
        private TextBlock desktopDockTitle, desktopDockStatus, desktopBulletinTitle, desktopBulletinPreview;
        private TextBlock desktopChatTitle, desktopChatZone;
        private TextBlock desktopChatEmptyText;
        private TextBlock desktopBulletinPlayersLabel;
        private FrameworkElement desktopChatEmpty;
        private Button desktopDockInvite, desktopDockTools, desktopBulletinRead;
        private Button desktopBulletinPlayers;
        private FrameworkElement desktopDockFooter;
        private Panel desktopDockCommands;
        private Popup desktopBulletinPopup;
        private string desktopDockSignature = "";
        private double desktopRoomWidth;
        private double desktopSeatHeight;
        private double desktopColumnHeight;
        private bool desktopCompactCards;
        private readonly Dictionary<string, Action> upstreamMetrics = new Dictionary<string, Action>();
        /// <summary>
        /// Transparent, not hit-testable and unclipped, so a popover drawn here may extend past the
        /// canvas bounds without stealing clicks from the elements beneath.
        /// </summary>
        private readonly Canvas upstreamPopoverLayer = new Canvas {Background=System.Windows.Media.Brushes.Transparent, IsHitTestVisible=false, ClipToBounds=false};
        private Border upstreamPopover;
        private FrameworkElement upstreamPopoverAnchor;
        private Func<bool> upstreamPopoverValid;
        private Action upstreamPopoverRefresh;
        /// <summary>
        /// Scale factor for the upstream popover, starting at 1, meaning no scaling.
        /// </summary>
        private double upstreamScale = 1;
        private string confirmedRoomPassword;
        private Button upstreamPrevious, upstreamNext;
        private readonly List<Border> sourceLowerPanels = new List<Border>();
        private readonly Border kickedLayer = new Border {Visibility=Visibility.Collapsed};
        private readonly Border matchLayer = new Border {Visibility=Visibility.Collapsed};
        /// <summary>
        /// The critical layer and the two toast layers below are not hit-testable, so while shown
        /// they never intercept mouse input meant for the lobby.
        /// </summary>
        private readonly Grid criticalLayer = new Grid {IsHitTestVisible=false};
        private readonly Border penaltyToastLayer = new Border {Visibility=Visibility.Collapsed, IsHitTestVisible=false};
        private readonly Border serverToastLayer = new Border {Visibility=Visibility.Collapsed, IsHitTestVisible=false};
        /// <summary>
        /// Paired with the set below: the set answers "seen already?" in constant time, while the
        /// queue keeps the ids in arrival order. The kicked pair follows the same pattern.
        /// </summary>
        private readonly Queue<string> noticeOrder = new Queue<string>();
        private readonly HashSet<string> noticeIds = new HashSet<string>();
        private readonly Queue<string> kickedOrder = new Queue<string>();
        private readonly HashSet<string> kickedIds = new HashSet<string>();
        /// <summary>
        /// Started when the control is constructed; a Stopwatch is monotonic, so elapsed readings
        /// are not disturbed by changes to the system clock.
        /// </summary>
        private readonly Stopwatch notificationClock = Stopwatch.StartNew();
        private DispatcherTimer notificationTimer;
        private bool pendingKicked;
        private bool toastReading, toastLeaving;
        private string serverErrorText;
        private string pendingToastText;
        private bool pendingToastError;
        private double toastUntil;
        private Button kickedConfirm;
        private FrameworkElement desktopModalFocus;
        private string replicaReadyKey;
        private TextBlock replicaReadyCount;
        private Border replicaReadyAccepted;
        private Grid replicaReadyActions;
        private Action replicaDialogRefresh;
        private TextBlock overlayError;
        private Border overlayErrorFrame;
        private bool connectionFailed;
        private readonly Dictionary<string, ReadyPortrait> replicaReadyPortraits = new Dictionary<string, ReadyPortrait>();
        private Panel replicaReadyPlayers;
        internal Func<byte[]> LoadReadyCheckSound;
        private string lastReadySoundRound;
        private Action commerceReturn;
        /// <summary>
        /// Read mailbox ids compare ordinally; the queue beside the set keeps the order in which
        /// ids were added.
        /// </summary>
        private readonly HashSet<string> mailboxRead = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<string> mailboxReadOrder = new Queue<string>();
        private DesktopMailboxView mailboxWorkspace;
        /// <summary>
        /// Formats with the invariant culture, so the id string is the same on every system locale
        /// and can safely be used inside keys.
        /// </summary>
        private string PartySelf
        {
            get { return session.Account.AccountId.ToString(CultureInfo.InvariantCulture); }
        }
        /// <summary>
        /// Joins the account id, the snapshot zone and the flag with "|". For id 42, zone "eu" and
        /// verified true the result is "42|eu|True". With no snapshot it becomes "42||True", and
        /// string concatenation of a bool yields "True" or "False".
        /// </summary>
        private string PartyScope(bool verified)
        {
            return PartySelf + "|" + (session.Snapshot == null ? "" : session.Snapshot.Remote.Zone) + "|" + verified;
        }
        /// <summary>
        /// Treats the scope as verified exactly when the session currently has a party object.
        /// </summary>
        private string CurrentPartyScope { get { return PartyScope(session.Party != null); } }
        /// <summary>
        /// All four conditions must hold: not connecting, no party send in flight, party matching
        /// not busy, and the session reports it can write. Any one of them failing blocks party
        /// writes.
        /// </summary>
        private bool CanWriteParty { get { return !connecting && !partySending && !session.PartyMatchingBusy && session.CanWrite; } }
        private bool HasPartyIncoming
        {
            get
            {
                FixedParty party = session.Party;
                if (party == null) { return false; }
                DateTime now = session.PartyNowUtc;
                // && binds tighter than ||, so this is true either for an invitation that has not
                // expired, or for a leader with at least one unexpired application. Expiry uses
                // the session's PartyNowUtc clock, and the strict > means an offer expiring
                // exactly now counts as expired.
                return party.Invitation != null && party.Invitation.ExpiresUtc > now || session.PartyLeader && party.Applications.Any(delegate(FixedPartyOffer item) { return item.ExpiresUtc > now; });
            }
        }
        private void FocusPartyInbox()
        {
            // Prefers the inbox heading and falls back to the party heading. It stops when neither
            // exists or the chosen one is hidden, because an invisible element cannot take focus.
            TextBlock heading = partyInboxHeading ?? partyHeading;
            if (heading == null || !heading.IsVisible) { return; }
            heading.Focus();
            heading.BringIntoView();
        }
        /// <summary>
        /// Wraps instead of trimming, so long party text is shown in full rather than cut with an
        /// ellipsis.
        /// </summary>
        private static TextBlock PartyText(string value, double size, Brush brush)
        {
            TextBlock text = DesktopText(value, size, brush, false);
            text.VerticalAlignment = VerticalAlignment.Center;
            text.TextWrapping = TextWrapping.Wrap;
            text.TextTrimming = TextTrimming.None;
            return text;
        }
        /// <summary>
        /// Focusable but not a tab stop: code such as FocusPartyInbox can move focus here for
        /// screen readers and scrolling, while Tab navigation skips it.
        /// </summary>
        private static TextBlock PartyTitle(string text)
        {
            TextBlock title = PartyText(text, 13, ElectronDesktopTheme.Ink);
            title.FontWeight = FontWeights.SemiBold;
            title.Focusable = true;
            KeyboardNavigation.SetIsTabStop(title, false);
            return title;
        }
        /// <summary>
        /// Returns the same element, so it can wrap a constructor inline while building the panel;
        /// the automation id equals the lookup key.
        /// </summary>
        private T RememberPartyControl<T>(string key, T item) where T : FrameworkElement
        {
            AutomationProperties.SetAutomationId(item, key);
            partyControls[key] = item;
            return item;
        }
        /// <summary>
        /// Translates the label through L.T before building the button, then gives it a 32-pixel
        /// minimum height and a 4-pixel gap on the right for row layouts.
        /// </summary>
        private Button PartyButton(string label, Func<Task> action, bool primary = false)
        {
            Button button = DesktopButton(L.T(label), action, primary);
            button.MinHeight = 32;
            button.Padding = new Thickness(10, 5, 10, 5);
            button.Margin = new Thickness(0, 0, 4, 0);
            return button;
        }
        private static Border PartyHeadingFocusFrame(TextBlock heading)
        {
            // The -4 horizontal margin cancels the 2-pixel border plus 2-pixel padding, so the
            // heading text lines up with its siblings. The border is always reserved and only its
            // colour changes, so gaining focus never shifts the layout.
            Border frame = new Border { Child = heading, BorderThickness = new Thickness(2), Padding = new Thickness(2, 3, 2, 3), Margin = new Thickness(-4, 0, -4, 0), BorderBrush = Brushes.Transparent };
            // The border turns gold on keyboard focus and back to transparent when focus leaves.
            heading.GotKeyboardFocus += delegate { frame.BorderBrush = ElectronDesktopTheme.Gold; };
            heading.LostKeyboardFocus += delegate { frame.BorderBrush = Brushes.Transparent; };
            return frame;
        }
        private static void PartyRule(Panel panel)
        {
            // A 1-pixel divider using the theme line colour, with 9 pixels above and 6 below.
            panel.Children.Add(new Border { Height = 1, Background = ElectronDesktopTheme.Line, Margin = new Thickness(0, 9, 0, 6) });
        }
        private static FrameworkElement PartyAvatarText(string name, Image image)
        {
            // Size comes from the image's Width, so the image must have an explicit Width;
            // PartyAvatar always sets one.
            double size = image.Width;
            // Uses the first text element of the trimmed name, so a surrogate pair or a base
            // letter with combining marks is kept whole; a null or blank name shows "?". The font
            // is 48% of the size, so 40 gives Math.Round(19.2) = 19.
            TextBlock fallback = PartyText(string.IsNullOrWhiteSpace(name) ? "?" : StringInfo.GetNextTextElement(name.Trim()), Math.Round(size * 0.48), ElectronDesktopTheme.Muted);
            fallback.HorizontalAlignment = HorizontalAlignment.Center;
            fallback.FontWeight = FontWeights.SemiBold;
            // Clipped to a rounded square: the corner radius is 5 at 32 pixels or less and 7
            // above, for example 7 at size 40.
            Grid host = new Grid { Width = size, Height = size, Background = ElectronDesktopTheme.Raised, Clip = new RectangleGeometry(new Rect(0, 0, size, size), size <= 32 ? 5 : 7, size <= 32 ? 5 : 7) };
            host.Children.Add(fallback);
            // Added after the fallback letter, so the image draws on top and covers the letter
            // once a picture loads; the letter stays visible while there is none.
            host.Children.Add(image);
            return host;
        }
        private FrameworkElement PartyAvatar(string id, string name, double size)
        {
            Image image = new Image { Width = size, Height = size, Stretch = Stretch.UniformToFill };
            // Builds the letter fallback first, then asks BindAvatar to fill the image for this
            // id.
            FrameworkElement host = PartyAvatarText(name, image);
            BindAvatar(image, id, null);
            return host;
        }
        /// <summary>
        /// Maps a request failure to a copy key through FixedLobbyCopy.PartyFailureKey rather than
        /// showing the exception message.
        /// </summary>
        private static string PartyError(MatcherRequestException error) { return FixedLobbyCopy.PartyFailureKey(error); }
        private void SetPartyFeedback(string text, bool error)
        {
            // Stores the text as a key, and resets the awaiting-read flag so new feedback starts
            // unacknowledged.
            partyFeedbackKey = text;
            partyError = error;
            partyAwaitingRead = false;
            // Errors never expire on their own (MaxValue) and stay until replaced. Other feedback
            // lasts five seconds from now in UTC: set at 12:00:00, it expires at 12:00:05.
            partyFeedbackUntil = error ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(5);
        }
    }
}
