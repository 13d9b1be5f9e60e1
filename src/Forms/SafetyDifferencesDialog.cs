/*
 * Builds a dark dialog with three parts: a summary message, a four-column table of the differing
 * settings, and a row of buttons. The caller passes the profile name, a battery description and
 * the comparison list. Each comparison's profile and UAV values are formatted by its own setting.
 * Pressing a button stores its answer in Choice and closes the form, and the caller reads Choice
 * afterwards.
 */
using torsaFen.GDSafety;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace torsaFen.Forms
{
    /// <summary>
    /// Lists where the UAV's safety configuration differs from the selected profile.
    /// Lets the operator edit the settings, apply the whole profile to the UAV, or ignore.
    /// </summary>
    public class SafetyDifferencesDialog : DarkUI.Forms.DarkForm
    {
        /// <summary>
        /// Ignore is the first member, so it is the default of Choice; closing the window without
        /// pressing a button therefore also reads as Ignore.
        /// </summary>
        public enum Answer { Ignore, Apply, Edit }
        public Answer Choice { get; private set; }

        public SafetyDifferencesDialog(string profileName, string batteryText, List<SafetyComparison> differences)
        {
            Text = "Safety profile check";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(760, 420);

            var message = new DarkUI.Controls.DarkLabel
            {
                Dock = DockStyle.Top,
                Height = 48,
                Padding = new Padding(10, 10, 10, 0),
                Text = differences.Count == 0
                    ? "The UAV matches the safety profile \"" + profileName + "\"; " + batteryText + "."
                    : string.Format("The UAV differs in {0} setting(s) from the safety profile \"{1}\"; {2}.",
                        differences.Count, profileName, batteryText)
            };

            var list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BackColor = DarkUI.Config.Colors.LightBackground,
                ForeColor = DarkUI.Config.Colors.LightText,
                BorderStyle = BorderStyle.None
            };
            list.Columns.Add("Section", 170);
            list.Columns.Add("Setting", 230);
            list.Columns.Add("Profile", 160);
            list.Columns.Add("UAV", 160);
            // An empty list adds no rows, leaving only the matching message and a Close button.
            foreach (SafetyComparison diff in differences)
            {
                SafetySetting s = diff.Setting;
                var item = new ListViewItem(s.SectionTitle ?? "");
                item.SubItems.Add(s.Label);
                // A target or UAV value without a value shows "-" rather than being formatted.
                item.SubItems.Add(diff.Target.HasValue ? s.FormatValue(diff.Target.Value) : "-");
                item.SubItems.Add(diff.UavValue.HasValue ? s.FormatValue(diff.UavValue.Value) : "-");
                list.Items.Add(item);
            }

            // Right-to-left flow places the first added button at the right edge, so with
            // differences the row reads Ignore, Apply profile, Edit from left to right.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(6)
            };
            if (differences.Count == 0)
            {
                buttons.Controls.Add(MakeButton("Close", Answer.Ignore));
            }
            else
            {
                buttons.Controls.Add(MakeButton("Edit", Answer.Edit));
                buttons.Controls.Add(MakeButton("Apply profile", Answer.Apply));
                buttons.Controls.Add(MakeButton("Ignore", Answer.Ignore));
            }

            // Docking is laid out from the last added control backwards. The message docks at the
            // top first, the buttons take the bottom, and the Fill list gets what remains.
            Controls.Add(list);
            Controls.Add(buttons);
            Controls.Add(message);
        }

        private DarkUI.Controls.DarkButton MakeButton(string text, Answer answer)
        {
            var b = new DarkUI.Controls.DarkButton { Text = text, Width = 120, Height = 30 };
            // Each lambda captures its own answer, so every button reports the value it was made
            // with.
            b.Click += (s, e) => { Choice = answer; Close(); };
            return b;
        }
    }
}
