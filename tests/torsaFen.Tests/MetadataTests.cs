using torsaFen.IxvaRex;
using Xunit;

public class MetadataTests
{
    [Fact]
    public void TheFirmwaresFilesAreReadWhenTheUavConnects()
    {
        using (var uav = new UavSession())
        {
            // The descriptions file is read before the sockets file, so once the sockets message
            // appears the descriptions have already been read.
            UavSession.WaitFor(() => uav.Messages.Contains("Sockets configuration: 2 sockets, 3 profiles."));
            Assert.Contains("Parameter descriptions of the UAV's firmware (parameters.json)", uav.Messages);
            Assert.Equal(VehicleMetadata.ParameterDescriptionsFile.LocalPath, ParameterDescriptions.FilePath());
            Assert.Equal("MAV_0_CONFIG", VehicleSocketsConfig.Config.Sockets[0].ProfileParameter);
        }
    }

    [Fact]
    public void ASocketsConfigurationOfAnotherFormatIsAProblem()
    {
        // Setting Text and then Status to Ready makes the sockets file look freshly read, without
        // any UAV.
        VehicleMetadata.SocketsConfigFile.Text = "{ \"format\": 2, \"sockets\": [] }";
        VehicleMetadata.SocketsConfigFile.Status = VehicleMetadataFile.State.Ready;
        Assert.Null(VehicleSocketsConfig.Config);
        Assert.Equal("sockets configuration of format 2: torsaFen knows format 1", VehicleSocketsConfig.Problem);
        // Resets the shared static status, so later tests do not see this fake file.
        VehicleMetadata.SocketsConfigFile.Status = VehicleMetadataFile.State.NotLoaded;
    }
}
