using System;
using System.Drawing;
using System.Windows.Forms;

namespace torsaFen
{
    public partial class MainView : Form
    {
        private void UpdateRelayState(string relayKey, bool isOn)
        {
            // Unknown keys, or relays without a label, are ignored without updating CurrentState.
            if (!RelayUi.TryGetValue(relayKey, out RelayUiItem ui) || ui.StateLabel == null)
            {
                return;
            }

            ui.CurrentState = isOn;
            string relayName = relayKey;
            ui.StateLabel.Text = $"{relayName}: is " + (isOn ? "ON" : "OFF");
            Color relayOnColor = isDayMode ? Color.Orange : Color.Red;
            ui.StateLabel.ForeColor = isOn ? relayOnColor : RelayTextOffColor;
            // Text is set first, so PreferredWidth already reflects it; the width never drops
            // below MinimumSize.Width, and 12 pixels are added as padding.
            ui.StateLabel.Width = Math.Max(ui.StateLabel.MinimumSize.Width, ui.StateLabel.PreferredWidth + 12);
        }
    }
}
