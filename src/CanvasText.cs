/*
 * Text that the main window paints rather than shows in a control, exposed to screen readers as
 * an accessible child of the window. Bounds are set in client coordinates and reported on screen;
 * UpdateText changes the name and, when it differs, tells the bound window to announce it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SelreRa
{
    public sealed class CanvasText : AccessibleObject
    {
        MainForm form;
        Rectangle client;
        string text = "";
        public AccessibleRole AccessibleRole { get; set; } = AccessibleRole.StaticText;
        public bool Visible { get; set; } = true;
        public int Width { get { return client.Width; } set { client.Width = value; } }

        public void Bind(MainForm owner) { form = owner; }
        public void SetBounds(int x, int y, int width, int height) { client = new Rectangle(x, y, width, height); }
        public void UpdateText(string value)
        {
            if (value == text) return;
            text = value;
            if (form != null) form.NotifySemanticChange(this);
        }

        public override string Name { get { return text; } set { } }
        public override AccessibleRole Role { get { return AccessibleRole; } }
        public override AccessibleStates State { get { return AccessibleStates.ReadOnly | (Visible ? AccessibleStates.None : AccessibleStates.Invisible); } }
        public override AccessibleObject Parent { get { return form == null ? null : form.AccessibilityObject; } }
        public override Rectangle Bounds { get { return form == null || !form.IsHandleCreated ? client : form.RectangleToScreen(client); } }
    }
}
