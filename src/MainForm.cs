/*
 * Holds the main launcher window's state: the buttons, text fields, timers, cancellation sources
 * and flags for settings, news, updates, diagnostics and launch progress. Its public constructor
 * only forwards to a fuller overload, passing null for the last two arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Interop;

namespace SelreRa
{
    public sealed partial class MainForm : ChromeForm
    {
        readonly Preferences preferences;
        readonly bool preview;
        Installation installation;
        readonly ArtButton launch;
        readonly ArtButton cancel;
        readonly ArtButton recover;
        readonly ArtButton errorDetails;
        /// <summary>
        /// Starts at RecoveryAction.None, so no recovery step is selected until code assigns
        /// another value.
        /// </summary>
        RecoveryAction recoveryAction = RecoveryAction.None;
        bool pathError;
        string pathErrorMessage;
        public event Action<string> ClientRequested;
        public event Action<string> ExternalLinkRequested;
        readonly ArtButton home;
        readonly ArtButton settings;
        readonly ArtButton workshop;
        readonly ArtButton refresh;
        readonly ArtButton website;
        readonly ArtButton minimize;
        readonly ArtButton close;
        readonly ArtButton logs;
        readonly ArtButton downloads;
        readonly ArtButton folder;
        readonly ArtButton invite;
        readonly ArtButton browse;
        readonly ArtButton save;
        readonly ArtButton back;
        readonly ArtButton readNotes;
        readonly ArtButton playerRecords;
        RecordsWorkspaceForm recordsWindow;
        bool recordsReturnFocusPending;
        readonly ArtButton language;
        readonly ArtButton updateIcon;
        readonly ArtButton checkUpdate;
        readonly ArtButton uploadDiagnostics;
        readonly ArtButton exportDiagnostics;
        readonly ArtButton diagnosticReports;
        readonly ArtButton diagnosticBadge;
        DiagnosticUploadController diagnostics;
        DiagnosticPanel diagnosticPanel;
        string launchAttemptId;
        string launchFailurePhase;
        DiagnosticContext diagnosticContext;
        SelfUpdateController updater;
        SelfUpdatePanel updatePanel;
        string updaterError;
        readonly Panel languageMenu;
        readonly ArtButton[] languageChoices;
        readonly string[] languageCodes;
        readonly Dictionary<Control, string> labels;
        readonly Toggle autoMinimize;
        readonly TextBox steamPath;
        readonly Label pathPlaceholder;
        readonly CanvasText statusSemantic;
        readonly CanvasText progressSemantic;
        readonly CanvasText clientSemantic;
        readonly CanvasText dotaSemantic;
        readonly CanvasText mapSemantic;
        readonly CanvasText notesSemantic;
        readonly CanvasText consequenceSemantic;
        CanvasText[] semanticTexts;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so its handlers can update the
        /// form's controls without marshalling.
        /// </summary>
        readonly System.Windows.Forms.Timer timer;
        readonly System.Windows.Forms.Timer newsTimer;
        /// <summary>
        /// Readonly, so one source serves the form's whole lifetime. The operation source further
        /// down is not readonly and can be replaced for each operation.
        /// </summary>
        readonly CancellationTokenSource newsLifetime;
        NotesResult news;
        LocalWorkshopVersion localVersion;
        bool refreshingNews;
        bool queuedNewsRefresh;
        DateTime nextNewsCheck;
        CancellationTokenSource operation;
        LaunchSession launchSession;
        bool busy;
        bool inspecting;
        bool settingsPage;
        bool closing;
        bool waitingForGame;
        bool running;
        bool failed;
        bool exportingLogs;
        Stopwatch launchWaitClock;
        bool launchWaitNotice;
        /// <summary>
        /// Both status and phase begin with the same localized text for the key Status.Idle. It is
        /// looked up once, when the form is constructed.
        /// </summary>
        string status = Texts.t("Status.Idle");
        string phase = Texts.t("Status.Idle");
        int percent;
        float unit;
        bool compact;
        /// <summary>
        /// Keyed by the control instance, so each control holds at most one font entry and a second
        /// Add for the same control throws.
        /// </summary>
        readonly Dictionary<Control, Font> controlFonts = new Dictionary<Control, Font>();
        Task activeNewsRead;
        bool pollingGame;
        /// <summary>
        /// Uses OrdinalIgnoreCase, so strings that differ only in letter case, such as "Foo" and
        /// "FOO", count as one entry and a second Add returns false.
        /// </summary>
        readonly HashSet<string> protocolPrompted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool protocolPreparing;
        readonly ILauncherSteamAccounts lobbyAccounts;
        FixedLobbySurface fixedLobby;
        bool fixedLobbyOpening;
        bool shellEnabled;
        bool shellControllerClosed;
        int settingsRevision;
        string launchResultTitle;
        string launchResultMessage;
        string launchResultPhase;
        bool launchResultFailed;
        readonly Action deferredAction;
        internal readonly SupportDraft SupportDraft;
        internal string SupportNotice;

        /// <summary>
        /// Static, so a single value is shared by every MainForm instance and outlives any one
        /// form.
        /// </summary>
        static Func<bool> deferredCheck;
        /// <summary>
        /// Chains to the four-argument overload with the last two arguments null. The body is
        /// empty, so all setup happens in that overload.
        /// </summary>
        public MainForm(Preferences prefs, bool renderPreview)
            : this(prefs, renderPreview, null, null)
        {
        }
    }
}
