using System.Drawing;
using System.Windows.Forms;

namespace GameLauncher
{
    /// <summary>The launcher's dark colours, shared by every window and painted control.</summary>
    public static class Theme
    {
        public static readonly Color Background = Color.FromArgb(24, 26, 31);
        public static readonly Color Sidebar = Color.FromArgb(17, 19, 23);
        public static readonly Color Text = Color.FromArgb(236, 238, 242);
        public static readonly Color Muted = Color.FromArgb(139, 146, 160);
        public static readonly Color Border = Color.FromArgb(44, 48, 57);
        public static readonly Color Danger = Color.FromArgb(232, 84, 84);
        public static readonly Color Success = Color.FromArgb(76, 194, 122);
        public static readonly Color Accent = Color.FromArgb(58, 130, 246);

        /// <summary>A fraction of the way from one colour to another, for hover and disabled shades.</summary>
        public static Color Blend(Color from, Color to, double amount)
        {
            return Color.FromArgb(
                (int)(from.R + (to.R - from.R) * amount),
                (int)(from.G + (to.G - from.G) * amount),
                (int)(from.B + (to.B - from.B) * amount));
        }
    
        /// <summary>
        /// The launcher's dialogs: fixed size, dark, centred on the main window. Autoscaling is off
        /// because every size passes through the dialog's scale factor, as in MainForm.
        /// </summary>
        public static void StyleDialog(Form dialog)
        {
            dialog.AutoScaleMode = AutoScaleMode.None;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            dialog.ShowInTaskbar = false;
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.BackColor = Background;
            dialog.ForeColor = Text;
            dialog.Font = new Font("Segoe UI", 9.5f);
        }
    }
}
