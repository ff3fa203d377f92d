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
        /// <summary>
        /// Starts at RecoveryAction.None, so no recovery step is selected until code assigns
        /// another value.
        /// </summary>
        RecoveryAction recoveryAction = RecoveryAction.None;
        bool pathError;
        public event Action<string> ClientRequested;
        public event Action<string> ExternalLinkRequested;
        RecordsWorkspaceForm recordsWindow;
        bool recordsReturnFocusPending;
        DiagnosticUploadController diagnostics;
        DiagnosticPanel diagnosticPanel;
        string launchAttemptId;
        string launchFailurePhase;
        SelfUpdateController updater;
        SelfUpdatePanel updatePanel;
        string updaterError;
        CanvasText[] semanticTexts;
        NotesResult news;
        bool refreshingNews;
        bool queuedNewsRefresh;
        CancellationTokenSource operation;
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
        bool compact;
        bool pollingGame;
        bool protocolPreparing;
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
