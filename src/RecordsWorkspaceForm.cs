/*
 * The Windows Forms window that hosts the WPF records workspace through an ElementHost. Its
 * constructor builds the workspace with the same arguments after this window as owner; the shell
 * calls that MainForm makes on the window are passed on to the workspace, and the workspace's
 * header buttons and window menu drive the window through ToggleMaximized and
 * ExecuteWindowCommand.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace SelreRa
{
    public sealed class RecordsWorkspaceForm : Form
    {
        private readonly RecordsWorkspace workspace;

        internal RecordsWorkspaceForm(Func<string> selected, bool demo, bool? documentedIntegration, Action configureClient, Action returnToLauncher)
        {
            Text = "DOTA66";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(960, 640);
            Size = new Size(1280, 800);
            workspace = new RecordsWorkspace(this, selected, demo, documentedIntegration ?? WorkspaceQueryDeployment.IntegrationPreview, configureClient, returnToLauncher);
            Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = workspace });
        }

        internal System.Windows.Controls.Grid ContentRoot { get { return workspace; } }
        internal bool SupportVisible { get { return workspace.SupportVisible; } }
        internal LauncherSteamAccount DisplayedLaunchAccount { get { return workspace.DisplayedLaunchAccount; } }

        internal void AttachLauncher(MainForm controller) { workspace.AttachLauncher(controller); }
        internal void RelocalizeLauncher(MainForm controller) { workspace.RelocalizeLauncher(controller); }
        internal void ShowLauncher(bool settings) { workspace.ShowLauncher(settings); }
        internal void ShowLobby(FixedLobbySurface surface) { workspace.ShowLobby(surface); }
        internal void ShowPartySocial(FixedLobbySurface surface) { workspace.ShowPartySocial(surface); }
        internal Task ShowStoreAsync(FixedLobbySurface surface) { return workspace.ShowStoreAsync(surface); }
        internal void ShowNotes(NotesResult notes) { workspace.ShowNotes(notes); }
        internal void ShowSupport(MainForm controller, string failure) { workspace.ShowSupport(controller, failure); }
        internal Task SelectPageAsync(int page) { return workspace.SelectPageAsync(page); }
        internal Task RefreshLaunchAccountAsync(LauncherSteamAccount observed) { return workspace.RefreshLaunchAccountAsync(observed); }
        internal Task<string> PickFileAsync(string current, bool saving, string suggestedName) { return LauncherFilePicker.ShowAsync(workspace, current, saving, suggestedName); }

        /// <summary>
        /// Shows the window, or brings it back from the taskbar, and waits until the workspace has
        /// finished its first load.
        /// </summary>
        internal async Task ShowOrRestoreAsync(MainForm controller)
        {
            if (!Visible) Show(controller);
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            await workspace.Ready;
        }

        /// <summary>Brings the window forward once the browser sign-in has returned to the launcher.</summary>
        internal void ReturnFromBrowserLogin()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        internal void ToggleMaximized()
        {
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        /// <summary>Runs a system-menu command (restore, move, size, minimise, maximise) as WM_SYSCOMMAND.</summary>
        internal void ExecuteWindowCommand(int command)
        {
            Message message = Message.Create(Handle, 0x0112, new IntPtr(command), IntPtr.Zero);
            WndProc(ref message);
        }
    }
}
