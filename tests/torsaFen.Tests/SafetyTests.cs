/*
 * Checks the safety profile flow end to end and in parts. With a running session, a dialog lists
 * where the profile differs from the UAV, and applying it reports a write. After that, reading
 * parameters opens a dialog offering only Close. On its own, SafetyProfile.Differences compares
 * values at float precision and lists parameters the UAV lacks. FormatValue shows values by
 * meaning or as plain numbers.
 */
using MavLinkNet;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using torsaFen.Forms;
using torsaFen.GDSafety;
using torsaFen.IxvaRex;
using Xunit;

public class SafetyTests
{
    /// <summary>
    /// Flattens the dialog's only ListView into one string array per item, holding its cell texts
    /// in column order.
    /// </summary>
    static string[][] Rows(SafetyDifferencesDialog dialog)
    {
        return UavSession.Controls(dialog).OfType<ListView>().Single().Items.Cast<ListViewItem>()
            .Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToArray();
    }

    [Fact]
    public void ApplyingTheProfileWritesItToTheUav()
    {
        using (var uav = new UavSession())
        {
            UavSession.WaitFor(() => uav.Dialog != null);
            SafetyDifferencesDialog dialog = uav.Dialog;
            string[][] rows = uav.OnUi(() => Rows(dialog));
            // Column 1 of each row holds the setting's label.
            Assert.Equal(new[] { "Low battery action", "Data link loss action", "Geofence action", "Maximum distance" }, rows.Select(r => r[1]));
            // A row's cells are section, label, profile target and UAV value.
            Assert.Equal(new[] { "Geofence", "Maximum distance", "500 m", "0 m" }, rows[3]);
            uav.Click(dialog, "Apply profile");
            UavSession.WaitFor(() => uav.Messages.Contains("Safety settings written to the UAV."));

            uav.Click(uav.View, "Read parameters");
            // Requires a new dialog instance, so the one already applied cannot satisfy the wait.
            UavSession.WaitFor(() => uav.Dialog != null && uav.Dialog != dialog);
            Assert.Equal(new[] { "Close" }, uav.OnUi(() => UavSession.Controls(uav.Dialog).OfType<Button>().Select(b => b.Text)));
        }
    }

    [Fact]
    public void TheUavsValuesAreComparedAsFloatsAndAMissingOneIsListed()
    {
        // Resets the parameter descriptions to NotLoaded, so neither the comparison nor the
        // formatting depends on a file another test may have loaded.
        VehicleMetadata.ParameterDescriptionsFile.Status = VehicleMetadataFile.State.NotLoaded;
        var uavValues = new MAVLinkParamList();
        // Stored as REAL32 while the target is the double 0.15. The two differ as doubles, so this
        // parameter must not be listed when values are compared as floats.
        uavValues["BAT_LOW_THR"] = new MAVLinkParam("BAT_LOW_THR", 0.15, MavParamType.REAL32);
        var settings = new List<SafetySetting>
        {
            new SafetySetting { SectionTitle = "Battery", Label = "Low threshold", Parameter = "BAT_LOW_THR", Target = 0.15 },
            new SafetySetting { SectionTitle = "Return", Label = "Return altitude", Parameter = "RTL_RETURN_ALT", Target = 60 }
        };
        List<SafetyComparison> differences = SafetyProfile.Differences(settings, uavValues);
        // Only the parameter the UAV lacks, RTL_RETURN_ALT, is reported, as the same setting
        // instance.
        Assert.Same(settings[1], differences.Single().Setting);
        // The missing UAV value appears as "-", and the target 60 appears as "60 m".
        using (var dialog = new SafetyDifferencesDialog("Default", "battery cells unknown", differences))
            Assert.Equal(new[] { "Return", "Return altitude", "60 m", "-" }, Rows(dialog).Single());
    }

    [Fact]
    public void ValuesAreShownByMeaningOrUnitsWhereDescribed()
    {
        VehicleMetadata.ParameterDescriptionsFile.Status = VehicleMetadataFile.State.NotLoaded;
        // Value 2 is shown by its meaning even though the descriptions file is not loaded.
        Assert.Equal("Return mode", new SafetySetting { Parameter = "NAV_DLL_ACT" }.FormatValue(2));
        // The float 0.15f prints as "0.15", not as the longer digits of its value widened to
        // double.
        Assert.Equal("0.15", new SafetySetting { Parameter = "BAT_LOW_THR" }.FormatValue(0.15f));
        Assert.Equal("2.5", new SafetySetting { Parameter = "MIS_TAKEOFF_ALT" }.FormatValue(2.5));
    }
}
