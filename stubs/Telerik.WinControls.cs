// Stand-in for Telerik UI for WinForms (Telerik.WinControls), which no registry serves:
// only the members that UpdateForm uses, as the plain Windows Forms form, label, button
// and message box that they look like.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Telerik.WinControls.Enumerations;
using Telerik.WinControls.Primitives;

namespace Telerik.WinControls
{
    public class RoundRectShape : Component
    {
        public RoundRectShape(IContainer container)
        {
            container.Add(this);
        }

        public bool BottomLeftRounded { get; set; }

        public bool BottomRightRounded { get; set; }
    }

    public static class RadMessageBox
    {
        public static DialogResult Show(IWin32Window owner, string text)
        {
            return MessageBox.Show(owner, text);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, RadMessageIcon icon)
        {
            // Every icon other than Error shows as Information here, and the standard message box
            // appears, where Telerik shows its own themed dialog.
            return MessageBox.Show(owner, text, caption, buttons, icon == RadMessageIcon.Error ? MessageBoxIcon.Error : MessageBoxIcon.Information);
        }
    }
}

namespace Telerik.WinControls.Enumerations
{
    public enum RadMessageIcon
    {
        Info,
        Error
    }
}

namespace Telerik.WinControls.Primitives
{
    public class RootRadElement
    {
        public bool ApplyShapeToControl { get; set; }

        public RoundRectShape Shape { get; set; }
    }
}

namespace Telerik.WinControls.UI
{
    public class ShapedForm : Form
    {
        public ShapedForm()
        {
            this.FormBorderStyle = FormBorderStyle.None;
        }

        public Color BorderColor { get; set; }

        public RoundRectShape Shape { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a plain rectangular border and never applies Shape, whereas Telerik's
            // ShapedForm gives the form the outline of its Shape.
            ControlPaint.DrawBorder(e.Graphics, this.ClientRectangle, this.BorderColor, ButtonBorderStyle.Solid);
        }
    }

    public class RadTitleBar : Label, ISupportInitialize
    {
        private RootRadElement rootElement = new RootRadElement();

        public RadTitleBar()
        {
            this.TextAlign = ContentAlignment.MiddleLeft;
        }

        public string Caption
        {
            get { return this.Text; }
            set { this.Text = value; }
        }

        public RootRadElement RootElement
        {
            get { return this.rootElement; }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    public class RadLabel : Label, ISupportInitialize
    {
        public RadLabel()
        {
            this.AutoSize = true;
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    public class RadButton : Button, ISupportInitialize
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
