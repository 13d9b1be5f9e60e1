// Stand-in for the DarkUI library, which no package registry here serves: only the members torsaFen calls,
// plain Windows Forms controls in dark colours.
using System.Drawing;
using System.Windows.Forms;

namespace DarkUI.Config
{
    public static class Colors
    {
        public static Color LightBackground = Color.FromArgb(69, 73, 74);
        public static Color LightText = Color.FromArgb(220, 220, 220);
    }
}

namespace DarkUI.Forms
{
    public class DarkForm : Form
    {
        public DarkForm()
        {
            BackColor = Color.FromArgb(60, 63, 65);
            ForeColor = Config.Colors.LightText;
        }
    }

    public static class DarkMessageBox
    {
        public static DialogResult ShowError(string text, string caption)
        {
            return MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

namespace DarkUI.Controls
{
    public class DarkLabel : Label
    {
        public DarkLabel()
        {
            ForeColor = Config.Colors.LightText;
        }
    }

    public class DarkButton : Button
    {
        public DarkButton()
        {
            BackColor = Config.Colors.LightBackground;
            ForeColor = Config.Colors.LightText;
        }
    }
}
