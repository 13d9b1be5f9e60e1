/*
 * Runs the main window of a ground station that watches a MAVLink connection, reads the vehicle's
 * parameters and compares them with a chosen safety profile. A 500 ms timer polls heartbeat
 * freshness. When the state goes from disconnected to connected, a background task reads the
 * vehicle metadata and then the parameters. After the parameters load, the UI thread shows the
 * differences from the selected profile and may write the chosen values back, reporting any the
 * vehicle did not echo. SYS_STATUS and RELAY_STATUS handlers update the status line and the relay
 * labels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using torsaFen.Forms;
using torsaFen.GDCommon;
using torsaFen.GDSafety;
using torsaFen.IxvaRex;

namespace torsaFen
{
    /// <summary>
    /// Pairs a relay's label with the last state shown on it; UpdateRelayState writes both.
    /// </summary>
    public class RelayUiItem
    {
        public Label StateLabel;
        public bool CurrentState;
    }

    public partial class MainView : Form
    {
        public static MAVConnection MavConnection;
        public static Logger log = new Logger();
        /// <summary>
        /// Set by the constructor, so GetInstance returns null until a MainView exists, and a later
        /// MainView replaces an earlier one.
        /// </summary>
        private static MainView instance;

        public ProgressBar MainProgressBar = new ProgressBar { Dock = DockStyle.Top, Visible = false };
        public Dictionary<string, RelayUiItem> RelayUi = new Dictionary<string, RelayUiItem>();
        private bool isDayMode;
        private readonly Button readButton = new Button { Text = "Read parameters", AutoSize = true };
        private readonly ComboBox profileChoice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label statusLine = new Label { Dock = DockStyle.Bottom };
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        /// <summary>
        /// Holds the result of the previous tick, so the timer reacts only to the rising edge of
        /// IsConnected.
        /// </summary>
        private bool wasConnected;

        public static MainView GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Heartbeats are arriving, the last within 5 s.
        /// </summary>
        public bool IsConnected
        {
            // Compares against the local clock; a heartbeat exactly 5 s old already counts as
            // disconnected.
            get { return MavConnection != null && (DateTime.Now - MavConnection.LastHeartbeat).TotalSeconds < 5; }
        }

        private Color RelayTextOffColor
        {
            get { return isDayMode ? Color.Black : Color.Gray; }
        }

        public MainView(int port)
        {
            instance = this;
            Text = "torsaFen";
            ClientSize = new Size(800, 500);
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar.Controls.Add(readButton);
            bar.Controls.Add(new Label { Text = "Safety profile:", AutoSize = true, Margin = new Padding(12, 8, 0, 0) });
            bar.Controls.Add(profileChoice);
            // Only Relay1 and Relay2 get labels, and UpdateRelayState drops reports for any other
            // relay number.
            foreach (string relay in new[] { "Relay1", "Relay2" })
            {
                var label = new Label { Text = relay, MinimumSize = new Size(100, 23), TextAlign = ContentAlignment.MiddleLeft };
                RelayUi[relay] = new RelayUiItem { StateLabel = label };
                bar.Controls.Add(label);
            }
            // Its name matches the last argument given to MessageColorManager.AddMessage. It is
            // added first so that, docking last, it fills the space the top bar, the progress bar
            // and the status line leave.
            Controls.Add(new RichTextBox { Name = "DockMessages", Dock = DockStyle.Fill, ReadOnly = true });
            Controls.Add(MainProgressBar);
            Controls.Add(bar);
            Controls.Add(statusLine);
            profileChoice.Items.AddRange(SafetyProfile.Names());
            if (profileChoice.Items.Count > 0)
                profileChoice.SelectedIndex = 0;
            // Runs on a pool thread with readFromVehicle true, so the click handler returns at
            // once.
            readButton.Click += (s, e) => Task.Run(() => ReadParameters(true));

            MavConnection = new MAVConnection(port);
            var connectionTimer = new System.Windows.Forms.Timer { Interval = 500, Enabled = true };
            // Runs on the UI thread; only a new connection starts OnVehicleConnected, not each
            // tick while connected.
            connectionTimer.Tick += (s, e) =>
            {
                bool connected = IsConnected;
                if (connected && !wasConnected)
                    Task.Run(() => OnVehicleConnected());
                wasConnected = connected;
            };
            // Stops the timer first so no new read starts, then cancels the token the reader
            // receives, then closes the link.
            FormClosing += (s, e) =>
            {
                connectionTimer.Stop();
                closing.Cancel();
                MavConnection.Close();
            };
        }

        /// <summary>
        /// Reads the new UAV's metadata, then its parameters, a stored set allowed.
        /// </summary>
        private void OnVehicleConnected()
        {
            // Runs on a pool thread, so the metadata read does not block the window.
            VehicleMetadata.ReadFromVehicle(MavConnection);
            MessageColorManager.AddMessage("Parameter descriptions " + ParameterDescriptions.SourceText, "GCS", "", "DockMessages");
            SocketsConfig sockets = VehicleSocketsConfig.Config;
            if (VehicleSocketsConfig.Problem != null)
                MessageColorManager.AddMessage(VehicleSocketsConfig.Problem, "GCS", "Warning", "DockMessages");
            else if (sockets != null)
                MessageColorManager.AddMessage("Sockets configuration: " + sockets.Sockets.Count + " sockets, " + sockets.Profiles.Count + " profiles.", "GCS", "", "DockMessages");
            // Passes false, unlike the button's true.
            ReadParameters(false);
        }

        private void ReadParameters(bool readFromVehicle)
        {
            // Uses the thread-safe helper because this runs off the UI thread.
            ControlPropertyHelper.SetControlPropertyThreadSafe(readButton, "Enabled", false);
            // Resets the source so AfterParametersRead can tell whether this read produced any
            // values.
            MavConnection.ParameterValuesFrom = ParameterValuesSource.None;
            var reader = new readAllParams();
            // BeginInvoke moves the follow-up onto the UI thread; the button stays disabled until
            // this event fires.
            reader.AllParamsRead += (s, e) => BeginInvoke((Action)AfterParametersRead);
            reader.ReadAllParams(closing.Token, readFromVehicle);
        }

        private void AfterParametersRead()
        {
            readButton.Enabled = true;
            // Skips the profile check when no values arrived or no profile is selected.
            if (MavConnection.ParameterValuesFrom != ParameterValuesSource.None && profileChoice.SelectedItem != null)
                CheckSafetyProfile((string)profileChoice.SelectedItem);
        }

        /// <summary>
        /// Compares the UAV's values with the profile and lets the operator apply it, edit the values or ignore.
        /// </summary>
        private void CheckSafetyProfile(string profileName)
        {
            List<SafetySetting> settings = SafetyProfile.Load(profileName);
            List<SafetyComparison> differences = SafetyProfile.Differences(settings, MavConnection.ParamList);
            // The lookup can yield null; a Value of 4 gives "battery 4S".
            MAVLinkParam cells = MavConnection.ParamList["BAT1_N_CELLS"];
            string batteryText = cells == null ? "battery cells unknown" : "battery " + cells.Value + "S";
            using (var dialog = new SafetyDifferencesDialog(profileName, batteryText, differences))
            {
                dialog.ShowDialog(this);
                // Apply writes every setting of the profile at its Target, not only the
                // differences. Edit writes only the values ChangedValues returns. Both writes run
                // on a pool thread.
                if (dialog.Choice == SafetyDifferencesDialog.Answer.Apply)
                    Task.Run(() => WriteSafetySettings(settings.ToDictionary(setting => setting, setting => setting.Target)));
                else if (dialog.Choice == SafetyDifferencesDialog.Answer.Edit)
                    using (var edit = new SafetyEditDialog(differences))
                        if (edit.ShowDialog(this) == DialogResult.OK)
                        {
                            Dictionary<SafetySetting, double> values = edit.ChangedValues();
                            Task.Run(() => WriteSafetySettings(values));
                        }
            }
        }

        private void WriteSafetySettings(Dictionary<SafetySetting, double> values)
        {
            var refused = new List<string>();
            foreach (KeyValuePair<SafetySetting, double> value in values)
            {
                // A setting whose parameter is missing from the list is not sent and counts as
                // refused. The echo is compared at float precision, so a double such as 0.1 passes
                // when the vehicle returns its float form.
                MAVLinkParam uav = MavConnection.ParamList[value.Key.Parameter];
                MAVLinkParam echoed = uav == null ? null : MavConnection.SetParam(value.Key.Parameter, value.Value, uav.Type);
                if (echoed == null || (float)echoed.Value != (float)value.Value)
                    refused.Add(value.Key.Label);
            }
            if (refused.Count == 0)
                MessageColorManager.AddMessage("Safety settings written to the UAV.", "GCS", "", "DockMessages");
            else
                MessageColorManager.AddMessage("The UAV did not take: " + string.Join(", ", refused) + ".", "GCS", "Warning", "DockMessages");
        }

        /// <summary>
        /// SYS_STATUS: names each present sensor whose health bit is clear.
        /// </summary>
        internal void ShowSensors(uint present, uint health)
        {
            // Decodes both bitmasks, then reads every public property of MAVSensors by reflection,
            // so each property must be a bool. A sensor is listed when present is set and health
            // is clear. The method sets a control directly, so callers must be on the UI thread.
            var isPresent = new MAVSensors();
            isPresent.SetValue(present);
            var isHealthy = new MAVSensors();
            isHealthy.SetValue(health);
            string[] unhealthy = typeof(MAVSensors).GetProperties()
                .Where(p => (bool)p.GetValue(isPresent) && !(bool)p.GetValue(isHealthy)).Select(p => p.Name).ToArray();
            statusLine.Text = (unhealthy.Length == 0 ? "Sensors healthy" : "Unhealthy sensors: " + string.Join(", ", unhealthy)) +
                "; pre-arm check " + (isHealthy.PrearmCheck ? "passes" : "fails");
        }

        /// <summary>
        /// RELAY_STATUS: bit n of on and present is relay n+1.
        /// </summary>
        internal void ShowRelays(ushort on, ushort present)
        {
            // For example, present 0b101 with on 0b001 reports Relay1 ON and Relay3 OFF, and
            // Relay3 is then dropped. The shift binds tighter than &.
            for (int n = 0; n < 16; n++)
                if ((present & 1 << n) != 0)
                    UpdateRelayState("Relay" + (n + 1), (on & 1 << n) != 0);
        }

        private void UpdateRelayState(string relayKey, bool isOn)
        {
            // Ignores unknown keys and items without a label, leaving the display unchanged.
            if (!RelayUi.TryGetValue(relayKey, out RelayUiItem ui) || ui.StateLabel == null)
            {
                return;
            }

            ui.CurrentState = isOn;
            ui.StateLabel.Text = $"{relayKey}: is " + (isOn ? "ON" : "OFF");
            // The ON color depends on day mode, and so does the OFF color through
            // RelayTextOffColor.
            Color relayOnColor = isDayMode ? Color.Orange : Color.Red;
            ui.StateLabel.ForeColor = isOn ? relayOnColor : RelayTextOffColor;
            // Widens the label to its text width plus 12 px, never below its 100 px minimum.
            ui.StateLabel.Width = Math.Max(ui.StateLabel.MinimumSize.Width, ui.StateLabel.PreferredWidth + 12);
        }
    }
}
