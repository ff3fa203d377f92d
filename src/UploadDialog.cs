/*
 * Shown when a diagnostic export fails: the error, and the launcher's log folder, which the player
 * can open to send the logs by hand.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace SelreRa
{
    public sealed class UploadDialog : ChromeForm
    {
        private readonly string directory, message;
        public UploadDialog(string logDirectory, string error)
        {
            directory = logDirectory; message = error; Size = new Size(560, 280); Text = L.T("导出失败");
            ArtButton open = new ArtButton { Text = L.T("打开日志文件夹"), Location = new Point(222, 207), Size = new Size(180, 44) };
            ArtButton close = new ArtButton { Text = L.T("知道了"), Primary = true, Location = new Point(415, 207), Size = new Size(115, 44) };
            // A folder that cannot be opened is logged; the path stays on screen to copy by hand.
            open.Click += delegate { try { using (Process.Start("explorer.exe", "\"" + directory + "\"")) { } } catch (Exception ex) { Log.Error("diagnostics", "open_log_folder_failed", "", ex); } };
            close.Click += delegate { Close(); };
            Controls.Add(open); Controls.Add(close);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Theme.TextAt(e.Graphics, "导出失败", 20f, Theme.Gold, new RectangleF(30, 25, 500, 35), true, true, false);
            Theme.TextAt(e.Graphics, message, 12f, Theme.Error, new RectangleF(30, 72, 500, 44), false, true, false);
            Theme.TextAt(e.Graphics, "日志保存在下面的文件夹，可以打开后手动发给开发者：", 12f, Theme.Text, new RectangleF(30, 122, 500, 22), false, true, false);
            Theme.TextAt(e.Graphics, directory, 11f, Theme.Muted, new RectangleF(30, 148, 500, 44), false, true, false);
        }
    }
}
