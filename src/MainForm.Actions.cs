/*
 * Wires the main launcher window's events and buttons to its operations. These include opening
 * update notes, polling the game and the self-updater on a timer, inspecting the client and news
 * together, opening the player-records window, and exporting logs. The records window hands
 * control back to this form through the OpenOld and OpenEnhanced callbacks, and the
 * recordsReturnFocusPending flag carries a focus request across the await in OpenPlayerRecordsAsync.
 * Closing is refused while an update is applying or an operation is busy. A nested accessibility
 * object exposes real controls and semantic text items to assistive tools.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelreRa {
  public sealed partial class MainForm : ChromeForm {

    #region Actions

    void OpenNotes(object sender, EventArgs e) {
      if (news != null && news.Notes != null) {
        using (var reader = new NotesReader(news)) reader.ShowDialog(DialogOwner);
      }
    }

    void FocusSteamPath(object sender, EventArgs e) { steamPath.Focus(); }
    void HidePathPlaceholder(object sender, EventArgs e) { pathPlaceholder.Visible = false; }
    void RefreshOnChange(object sender, EventArgs e) { RefreshPresentation(); }
    void ClearPathError(object sender, EventArgs e) { pathError = false; RefreshPresentation(); }
    void PollTimerTick(object sender, EventArgs e) { PollGameAsync(); if (updater != null) updater.Tick(); }
    async void CheckNewsShown(object sender, EventArgs e) { await RefreshNews(false); }
    /// <summary>
    /// Client inspection and the news refresh run concurrently, and the handler resumes only when
    /// both finish.
    /// </summary>
    async void InspectOnLoad(object sender, EventArgs e) { await Task.WhenAll(InspectClientAsync(true), RefreshNews(false)); }

    async void LaunchClicked() { await LaunchAsync(); }
    async void RefreshAllClicked() { await Task.WhenAll(InspectClientAsync(true), RefreshNews(true)); }
    async Task CheckLauncherUpdateAsync() {
      ShowUpdatePanel();
      if (updater != null) await updater.CheckAsync(true);
    }
    /// <summary>
    /// The update action's retry after a failed updater start: builds the controller again as the
    /// constructor does and, once built, checks.
    /// </summary>
    async Task CheckForApplicationUpdateAsync() { StartUpdater(Program.UpdateStart.SkipIdentity); UpdateUpdaterUi(); if (updater != null) await updater.CheckAsync(true); }
    async void SaveClicked() { await SaveSettingsAsync(true); }

    /// <summary>
    /// Disabling the button while opening makes a second click return early. When the shell is
    /// enabled and a records window exists, the window is switched to page 0 and activated instead.
    /// </summary>
    async Task OpenPlayerRecordsAsync() {
      if (!playerRecords.Enabled) return;
      if (shellEnabled && recordsWindow != null) {
        await recordsWindow.SelectPageAsync(0);
        recordsWindow.Activate();
        return;
      }
      // Cleared here so that only a focus request made by OpenEnhanced during this open moves
      // focus afterwards.
      recordsReturnFocusPending = false;
      playerRecords.Enabled = false;
      try {
        // A new window is built when none exists or the previous one was disposed, for example
        // after OpenOld closed it.
        if (recordsWindow == null || recordsWindow.IsDisposed)
          recordsWindow = new RecordsWorkspaceForm(SelectedClientPath, false, null, OpenOld, OpenEnhanced);
        await recordsWindow.ShowOrRestoreAsync(this);
      } catch (OperationCanceledException) {
      } catch (Exception ex) {
        Log.Error("query", "workspace_open_failed", "Unable to open the records workspace.", ex);
        if (!IsDisposed) BorderlessAlert.ShowMessage(DialogOwner, L.T("无法打开战绩窗口，请重试。"));
      } finally {
        // The form may have been disposed during the await, so the button and its focus are
        // touched only while it is alive.
        if (!IsDisposed) {
          playerRecords.Enabled = true;
          if (recordsReturnFocusPending) {
            playerRecords.Focus();
            recordsReturnFocusPending = false;
          }
        }
      }
    }

    LocalWorkshopVersion ReadLocalWorkshopVersion() { return LocalWorkshopVersion.Read(installation.SteamExe); }
    LocalWorkshopVersion ReadLocalWorkshopVersionForRequestPolicy() { return LocalWorkshopVersion.Read(installation.SteamExe); }
    Installation ValidateLaunch() { return LauncherOperations.ValidateLaunch(installation.SteamExe); }
    Installation InspectInstallation() { return Steam.Inspect(installation.SteamExe); }
    static bool DotaRunning() { return Steam.DotaRunning(); }

    #endregion

    #region Accessibility

    sealed class MainAccessibility : Control.ControlAccessibleObject {
      readonly MainForm form;
      public MainAccessibility(MainForm owner) : base(owner) { form = owner; }
      public override int GetChildCount() { return form.Controls.Count + (form.semanticTexts == null ? 0 : form.semanticTexts.Length); }
      /// <summary>
      /// Controls come first, then semantic texts. With 5 controls and 3 texts, the count is 8, and
      /// index 6 maps to semanticTexts[1].
      /// </summary>
      public override AccessibleObject GetChild(int index) { if (index < 0 || index >= GetChildCount()) return null; if (index >= form.Controls.Count) return form.semanticTexts[index - form.Controls.Count]; return form.Controls[index].AccessibilityObject; }
      public override AccessibleObject HitTest(int x, int y) {
        var point = form.PointToClient(new Point(x, y));
        // Visible controls are tested in collection order, then semantic texts. A point elsewhere
        // inside the client area resolves to the form itself, and a point outside it returns null.
        foreach (Control child in form.Controls) if (child.Visible && child.Bounds.Contains(point)) return child.AccessibilityObject.HitTest(x, y) ?? child.AccessibilityObject;
        if (form.semanticTexts != null) foreach (var text in form.semanticTexts) if (text.Visible && text.Bounds.Contains(x, y)) return text;
        return form.RectangleToScreen(form.ClientRectangle).Contains(x, y) ? this : null;
      }
    }

    #endregion

    void Exit() { Close(); }
    /// <summary>
    /// Closing rather than hiding the records window means the next OpenPlayerRecordsAsync builds a
    /// fresh one.
    /// </summary>
    void OpenOld() { recordsWindow.Close(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Show(); Activate(); ShowSettings(true); steamPath.Focus(); }
    /// <summary>
    /// The records window is only hidden so it can be restored. If the button is still disabled
    /// because an open is in progress, focus is deferred through the flag.
    /// </summary>
    void OpenEnhanced() { recordsWindow.Hide(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Show(); ShowSettings(false); Activate(); recordsReturnFocusPending = true; if (playerRecords.Enabled) { playerRecords.Focus(); recordsReturnFocusPending = false; } }
    async void UploadLogs() { await ExportDiagnosticsAsync(); }
    async void OpenDiagnostics() { await ExportDiagnosticsAsync(); }
    async void ExportDiagnostics() { await ExportDiagnosticsAsync(); }

    void OnClosing(object sender, FormClosingEventArgs e) {
      // Closing is blocked while an update applies, except once the updater has reached its
      // restarting state.
      if (UpdaterApplying && updater.Snapshot.State != SelfUpdateState.Restarting) { e.Cancel = true; return; }
      if (busy) { e.Cancel = true; closing = true; if (operation != null) operation.Cancel(); status = "正在取消操作并关闭启动器…"; RefreshPresentation(); }
    }
    async void DiagnosticTimerTick() {
      // Each failed launch attempt triggers at most one automatic upload, and never in preview or
      // while closing.
      if (preview || closing || !preferences.AutoDiagnostics || diagnostics == null || launchSession.State != LaunchState.Failed || string.IsNullOrEmpty(launchAttemptId) || diagnostics.AutomaticAlreadyTriggered(launchAttemptId)) return;
      CaptureDiagnosticContext();
      try { await diagnostics.UploadFailureAsync(launchAttemptId); } catch (Exception ex) { Log.Error("diagnostics", "automatic_upload_failed", "Failure diagnostics could not be scheduled.", ex); }
    }
  }
}
