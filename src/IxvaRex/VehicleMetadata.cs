using System.IO;
using System.Text;

namespace torsaFen.IxvaRex
{
    /// <summary>
    /// A metadata file of the connected UAV's firmware, kept under VehicleData/Metadata/ in the user data folder.
    /// </summary>
    public class VehicleMetadataFile
    {
        public enum State { NotLoaded, Ready, NotOnVehicle, Failed }

        public string FileName;
        public State Status;
        public string Text;

        public string LocalPath
        {
            get { return Path.Combine(Utilities.Settings.GetUserDataDirectory(), "VehicleData", "Metadata", FileName); }
        }
    }

    /// <summary>
    /// The firmware's parameter descriptions and sockets configuration, read from the UAV over MAVLink FTP.
    /// </summary>
    public static class VehicleMetadata
    {
        public static readonly VehicleMetadataFile ParameterDescriptionsFile = new VehicleMetadataFile { FileName = "parameters.json" };
        public static readonly VehicleMetadataFile SocketsConfigFile = new VehicleMetadataFile { FileName = "sockets.json" };

        // MAVLink FTP opcodes and NAK errors.
        const byte TerminateSession = 1, OpenFileRO = 4, ReadFile = 5, Ack = 128, EndOfFile = 6, FileNotFound = 10;

        /// <summary>
        /// Reads both files from the UAV that has just connected; what the previous UAV gave is dropped first.
        /// </summary>
        public static void ReadFromVehicle(MAVConnection mav)
        {
            foreach (VehicleMetadataFile file in new[] { ParameterDescriptionsFile, SocketsConfigFile })
            {
                file.Status = VehicleMetadataFile.State.NotLoaded;
                file.Text = null;
                file.Status = read(mav, file);
            }
        }

        private static VehicleMetadataFile.State read(MAVConnection mav, VehicleMetadataFile file)
        {
            byte[] path = Encoding.ASCII.GetBytes("/etc/extras/" + file.FileName);
            byte[] reply = mav.FtpRequest(OpenFileRO, 0, 0, (byte)path.Length, path);
            if (reply == null || reply[3] != Ack)
                return reply != null && reply[12] == FileNotFound ? VehicleMetadataFile.State.NotOnVehicle : VehicleMetadataFile.State.Failed;
            byte session = reply[2];
            var content = new MemoryStream();
            while (true)
            {
                reply = mav.FtpRequest(ReadFile, session, (uint)content.Length, 239, null);
                if (reply == null || reply[3] != Ack)
                    break;
                content.Write(reply, 12, reply[4]);
            }
            mav.FtpRequest(TerminateSession, session, 0, 0, null);
            if (reply == null || reply[12] != EndOfFile)
                return VehicleMetadataFile.State.Failed;
            Directory.CreateDirectory(Path.GetDirectoryName(file.LocalPath));
            File.WriteAllBytes(file.LocalPath, content.ToArray());
            file.Text = Encoding.UTF8.GetString(content.ToArray());
            return VehicleMetadataFile.State.Ready;
        }
    }
}
