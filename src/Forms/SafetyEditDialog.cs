/*
 * Builds a two-column form with one label and one text box per differing setting, each box
 * pre-filled with the UAV's value. ChangedValues then reads the boxes back through the stored
 * pairs and reports which typed numbers differ. The OK button's DialogResult closes the form when
 * it is shown modally.
 */
using torsaFen.GDSafety;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace torsaFen.Forms
{
    /// <summary>
    /// Lists the settings that differ from the safety profile with the UAV's value, for the operator to edit.
    /// </summary>
    public class SafetyEditDialog : DarkUI.Forms.DarkForm
    {
        /// <summary>
        /// Pairs each comparison with its text box, so ChangedValues can compare typed text with
        /// the UAV's value without searching the table.
        /// </summary>
        private readonly List<KeyValuePair<SafetyComparison, TextBox>> rows = new List<KeyValuePair<SafetyComparison, TextBox>>();

        public SafetyEditDialog(List<SafetyComparison> differences)
        {
            Text = "Edit safety settings";
            StartPosition = FormStartPosition.CenterParent;
            // With ColumnCount 2, controls added in turn fill a row as label, then box.
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
            foreach (SafetyComparison diff in differences)
            {
                // Shown as a float in the invariant culture, so a value held as 0.1f shows as
                // "0.1" rather than 0.100000001490116, with a dot in every locale; a parameter the
                // UAV lacks gets an empty box.
                var box = new TextBox { Width = 120, Text = diff.UavValue.HasValue ? ((float)diff.UavValue.Value).ToString(CultureInfo.InvariantCulture) : "" };
                table.Controls.Add(new DarkUI.Controls.DarkLabel { Text = diff.Setting.Label, AutoSize = true });
                table.Controls.Add(box);
                rows.Add(new KeyValuePair<SafetyComparison, TextBox>(diff, box));
            }
            var ok = new DarkUI.Controls.DarkButton { Text = "OK", Dock = DockStyle.Bottom, Height = 30, DialogResult = DialogResult.OK };
            AcceptButton = ok;
            Controls.Add(table);
            Controls.Add(ok);
        }

        /// <summary>
        /// The settings whose typed value is a number other than the UAV's.
        /// </summary>
        public Dictionary<SafetySetting, double> ChangedValues()
        {
            var result = new Dictionary<SafetySetting, double>();
            foreach (KeyValuePair<SafetyComparison, TextBox> row in rows)
            {
                double value;
                // Empty or non-numeric text is skipped. Comparing as float matches what the UAV
                // holds: typing 0.1 against 0.1f is no change. A null UavValue never equals a
                // number, so any parsed value counts as changed.
                if (double.TryParse(row.Value.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && (float)value != (float?)row.Key.UavValue)
                    result[row.Key.Setting] = value;
            }
            return result;
        }
    }
}
