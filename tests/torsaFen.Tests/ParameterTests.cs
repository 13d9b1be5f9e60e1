using System.IO;
using System.Linq;
using System.Threading;
using torsaFen;
using torsaFen.IxvaRex;
using Xunit;

public class ParameterTests
{
    [Fact]
    public void ReadsEveryParameterDespiteLostValuesThenTakesTheStoredSet()
    {
        int count = File.ReadAllLines("params.txt").Count(l => !l.StartsWith("#"));
        // With --drop 4, every fourth list value is lost, so the asserted count shows the lost
        // values were obtained some other way.
        using (var uav = new UavSession("--drop 4"))
        {
            // The safety check opens once the read has ended and the set is stored.
            UavSession.WaitFor(() => uav.Dialog != null);
            Assert.Contains("Downloaded " + count + " parameters.", uav.Messages);

            // A second full read of the same UAV; the message and ParameterValuesFrom show it was
            // answered from the stored set.
            new readAllParams().ReadAllParams(CancellationToken.None);
            UavSession.WaitFor(() => uav.Messages.Contains(": taken from the stored set."));
            Assert.DoesNotContain("could not be read", uav.Messages);
            Assert.Equal(ParameterValuesSource.StoredSet, MainView.MavConnection.ParameterValuesFrom);
        }
    }

    [Fact]
    public void AnUnreadableStoredSetCountsAsNone()
    {
        string folder = Path.Combine(Utilities.Settings.GetUserDataDirectory(), "VehicleData", "ParameterSets");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "unreadable.json"), "{ not json");
        Assert.Null(StoredParameterSet.Load("unreadable"));
    }

    [Fact]
    public void DescriptionsAreFoundByExactNameAndListedInOrdinalOrder()
    {
        // NotLoaded makes lookups fall back to the bundled descriptions instead of a file read
        // from a UAV.
        VehicleMetadata.ParameterDescriptionsFile.Status = VehicleMetadataFile.State.NotLoaded;
        Assert.Equal("m", ParameterDescriptions.Find("RTL_RETURN_ALT").Units);
        // Lookup is case-sensitive, so the lowercase name finds nothing.
        Assert.Null(ParameterDescriptions.Find("rtl_return_alt"));
        // BAT1_N_CELLS comes first because '1' (0x31) sorts below '_' (0x5F) in ordinal order.
        Assert.Equal(new[] { "BAT1_N_CELLS", "BAT_CRIT_THR", "BAT_EMERGEN_THR", "BAT_LOW_THR" },
            ParameterDescriptions.InGroup("Battery Calibration").Select(d => d.Name));
    }

    [Fact]
    public void WithoutTheBundledDescriptionsNothingIsFound()
    {
        VehicleMetadata.ParameterDescriptionsFile.Status = VehicleMetadataFile.State.NotLoaded;
        // Moves the bundled folder away; the finally block restores it even when the assertion
        // fails, so other tests still find it.
        Directory.Move("Metadata", "Metadata.away");
        try
        {
            Assert.Throws<FileNotFoundException>(() => ParameterDescriptions.Find("RTL_RETURN_ALT"));
        }
        finally
        {
            Directory.Move("Metadata.away", "Metadata");
        }
    }
}
