/*
 * Sends the primary button to the self-updater and sends manual diagnostic reports. Both do
 * nothing when their service object is null.
 */
using System;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace SelreRa
{
    public sealed partial class MainForm : ChromeForm
    {
        private enum RecoveryAction { None, Retry, Client, Settings }
        private async Task PauseOrRetryUpdateAsync()
        {
            if (updater != null) {
                // While a download runs, a press pauses it. In any other state the press retries
                // the update.
                if (updater.Snapshot.State == SelfUpdateState.Downloading) {
                    updater.Pause();
                    return;
                }
                await updater.RetryAsync();
                return;
            }
        }
        private async Task SendDiagnosticAsync(string description, string contact)
        {
            if (SupportActionsAllowed && diagnostics != null) {
                CaptureDiagnosticContext();
                await diagnostics.UploadAsync("manual", description, contact);
            }
        }
    }
}
