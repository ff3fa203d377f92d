/*
 * Base of the launcher's Windows Forms windows: a borderless, double-buffered window in the dark
 * palette with a one-pixel border. Subclasses paint their own title, buttons and content, and
 * handle dragging and resizing themselves.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SelreRa
{
    public class ChromeForm : Form
    {
        public ChromeForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen = new Pen(Theme.Border)) e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
