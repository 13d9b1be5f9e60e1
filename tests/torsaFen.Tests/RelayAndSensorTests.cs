/*
 * Checks that relay and sensor-health lines written to the vehicle process's standard input reach
 * the window's labels, and that MAVSensors maps individual flag bits to its properties.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using torsaFen.IxvaRex;
using Xunit;

public class RelayAndSensorTests
{
    [Fact]
    public void RelayAndSensorStatusReachTheWindow()
    {
        using (var uav = new UavSession())
        {
            Label relay1 = uav.View.RelayUi["Relay1"].StateLabel;
            // Waits for the initial OFF text first, so the later wait can only pass because of the
            // commands below.
            UavSession.WaitFor(() => uav.OnUi(() => relay1.Text) == "Relay1: is OFF");
            uav.Vehicle.StandardInput.WriteLine("relay 1 on");
            uav.Vehicle.StandardInput.WriteLine("health 1201000F");
            // Flushes so both lines reach the vehicle process before the test starts waiting on
            // the window.
            uav.Vehicle.StandardInput.Flush();
            UavSession.WaitFor(() => uav.OnUi(() => relay1.Text) == "Relay1: is ON");
            Assert.Equal(Color.Red, uav.OnUi(() => relay1.ForeColor));
            Assert.Equal("Relay2: is OFF", uav.OnUi(() => uav.View.RelayUi["Relay2"].StateLabel.Text));
            UavSession.WaitFor(() => uav.OnUi(() => uav.View.Controls.OfType<Label>().Single().Text) == "Unhealthy sensors: gps; pre-arm check passes");
        }
    }

    [Fact]
    public void SensorBitsReadFalseUntilSetAndSitWhereMavlinkPutsThem()
    {
        var sensors = new MAVSensors();
        Assert.False(sensors.Battery || sensors.PrearmCheck || sensors.logging);
        // Bit 25 alone reads as Battery.
        sensors.SetValue(1u << 25);
        Assert.True(sensors.Battery);
        Assert.False(sensors.PrearmCheck);
        // SetValue replaces the whole bit set: after writing only bit 28, PrearmCheck is true and
        // the earlier Battery bit reads false.
        sensors.SetValue(1u << 28);
        Assert.True(sensors.PrearmCheck);
        Assert.False(sensors.Battery);
    }
}
