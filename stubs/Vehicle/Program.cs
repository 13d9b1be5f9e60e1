// Stand-in for the PX4 autopilot, a device: a small autopilot on loopback UDP. It keeps the parameters of
// params.txt and a hash of them, answers the parameter protocol, AUTOPILOT_VERSION and MAVLink FTP (the files
// under ftp/), and sends HEARTBEAT, SYS_STATUS and RELAY_STATUS each second.
// Vehicle.exe [ground station port, 14550] [--id hardware id] [--drop N: every Nth list value is left out];
// lines typed on its input: "relay N on|off", "health HEX" (the SYS_STATUS health mask).
using MavLinkNet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Vehicle
{
    class Program
    {
        class Param
        {
            public string Name;
            public MavParamType Type;
            public byte[] Data;
        }

        // Gyro, accelerometer, compass, barometer, GPS, RC receiver, battery and pre-arm check.
        const uint SensorsPresent = 0x1201002F;

        static readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        static readonly string folder = AppDomain.CurrentDomain.BaseDirectory;
        static readonly List<Param> parameters = new List<Param>();
        static IPEndPoint groundStation;
        static ulong hardwareId = 1;
        static int dropEvery;
        static byte sequence;
        static ushort relaysOn;
        static uint sensorsHealth = SensorsPresent;
        static byte[] openFile;

        static void Main(string[] args)
        {
            int port = 14550;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--id")
                    hardwareId = ulong.Parse(args[++i]);
                else if (args[i] == "--drop")
                    dropEvery = int.Parse(args[++i]);
                else
                    port = int.Parse(args[i]);
            }
            groundStation = new IPEndPoint(IPAddress.Loopback, port);
            foreach (string line in File.ReadAllLines(Path.Combine(folder, "params.txt")).Where(l => !l.StartsWith("#")))
            {
                string[] f = line.Split(' ');
                var type = (MavParamType)Enum.Parse(typeof(MavParamType), f[1]);
                double value = double.Parse(f[2], CultureInfo.InvariantCulture);
                parameters.Add(new Param { Name = f[0], Type = type, Data = type == MavParamType.REAL32 ? BitConverter.GetBytes((float)value) : BitConverter.GetBytes((int)value) });
            }
            new Thread(Receive) { IsBackground = true }.Start();
            new Thread(() => { while (true) { SendStatus(); Thread.Sleep(1000); } }) { IsBackground = true }.Start();
            Console.WriteLine("Autopilot " + hardwareId + " with " + parameters.Count + " parameters, sending to port " + port);
            string command;
            while ((command = Console.ReadLine()) != null)
            {
                string[] f = command.Split(' ');
                if (f[0] == "relay" && f.Length == 3)
                {
                    int bit = 1 << (int.Parse(f[1]) - 1);
                    relaysOn = (ushort)(f[2] == "on" ? relaysOn | bit : relaysOn & ~bit);
                }
                else if (f[0] == "health" && f.Length == 2)
                    sensorsHealth = Convert.ToUInt32(f[1], 16);
            }
            Thread.Sleep(Timeout.Infinite);
        }

        static void Send(uint messageId, byte[] payload)
        {
            lock (udp)
            {
                byte[] d = new MavLinkPacket { Sequence = sequence++, SystemId = 1, ComponentId = 1, MessageId = messageId, Payload = payload }.Encode();
                udp.Send(d, d.Length, groundStation);
            }
        }

        static void SendStatus()
        {
            byte[] heartbeat = MavLinkPacket.NewPayload(0);
            heartbeat[4] = 2;
            heartbeat[5] = 12;
            heartbeat[8] = 3;
            Send(0, heartbeat);
            byte[] sys = MavLinkPacket.NewPayload(1);
            BitConverter.GetBytes(SensorsPresent).CopyTo(sys, 0);
            BitConverter.GetBytes(SensorsPresent).CopyTo(sys, 4);
            BitConverter.GetBytes(sensorsHealth).CopyTo(sys, 8);
            Send(1, sys);
            byte[] relays = MavLinkPacket.NewPayload(376);
            BitConverter.GetBytes(relaysOn).CopyTo(relays, 4);
            relays[6] = 7;
            Send(376, relays);
        }

        static void Receive()
        {
            while (true)
            {
                IPEndPoint from = null;
                MavLinkPacket p = MavLinkPacket.Decode(udp.Receive(ref from));
                if (p == null)
                    continue;
                groundStation = from;
                byte[] d = p.Payload;
                if (p.MessageId == 21)
                {
                    // FNV-1a over each parameter's name bytes and then its 4 value bytes, in list
                    // order; PX4 instead computes a CRC32 over names and values.
                    uint hash = 2166136261;
                    foreach (Param param in parameters)
                        foreach (byte b in Encoding.ASCII.GetBytes(param.Name).Concat(param.Data))
                            hash = (hash ^ b) * 16777619;
                    SendValue("_HASH_CHECK", MavParamType.INT32, BitConverter.GetBytes(hash), 65535);
                    // With --drop 4, the values at indexes 3, 7, 11 and so on are left out, while
                    // each sent value still reports the full parameter count; PX4 sends every
                    // value.
                    for (int i = 0; i < parameters.Count; i++)
                        if (dropEvery == 0 || (i + 1) % dropEvery != 0)
                            SendValue(i);
                }
                else if (p.MessageId == 20)
                {
                    short index = BitConverter.ToInt16(d, 0);
                    string name = MavLinkPacket.ReadString(d, 4, 16);
                    int i = index >= 0 ? index : parameters.FindIndex(x => x.Name == name);
                    if (i >= 0 && i < parameters.Count)
                        SendValue(i);
                }
                else if (p.MessageId == 23)
                {
                    string name = MavLinkPacket.ReadString(d, 6, 16);
                    int i = parameters.FindIndex(x => x.Name == name);
                    if (i >= 0)
                    {
                        parameters[i].Data = d.Take(4).ToArray();
                        SendValue(i);
                    }
                }
                else if (p.MessageId == 76 && BitConverter.ToUInt16(d, 28) == (ushort)MavCmd.REQUEST_MESSAGE && BitConverter.ToSingle(d, 0) == 148)
                {
                    byte[] version = MavLinkPacket.NewPayload(148);
                    // Only the uid field is filled, and the capability and version fields stay
                    // zero. No COMMAND_ACK is sent, whereas PX4 fills these fields and
                    // acknowledges the command.
                    BitConverter.GetBytes(hardwareId).CopyTo(version, 8);
                    Send(148, version);
                }
                else if (p.MessageId == 110)
                    Ftp(d);
            }
        }

        static void SendValue(int index)
        {
            SendValue(parameters[index].Name, parameters[index].Type, parameters[index].Data, (ushort)index);
        }

        static void SendValue(string name, MavParamType type, byte[] data, ushort index)
        {
            byte[] v = MavLinkPacket.NewPayload(22);
            data.CopyTo(v, 0);
            BitConverter.GetBytes((ushort)parameters.Count).CopyTo(v, 4);
            BitConverter.GetBytes(index).CopyTo(v, 6);
            MavLinkPacket.WriteString(v, 8, name);
            v[24] = (byte)type;
            Send(22, v);
        }

        // The FTP payload starts at byte 3 of FILE_TRANSFER_PROTOCOL's: seq 3, session 5, opcode 6, size 7,
        // req_opcode 8, offset 11, data 15.
        static void Ftp(byte[] d)
        {
            byte opcode = d[6];
            uint offset = BitConverter.ToUInt32(d, 11);
            byte[] reply = MavLinkPacket.NewPayload(110);
            reply[1] = 255;
            reply[2] = 190;
            BitConverter.GetBytes((ushort)(BitConverter.ToUInt16(d, 3) + 1)).CopyTo(reply, 3);
            reply[6] = 128;
            reply[8] = opcode;
            byte error = 0;
            if (opcode == 4)
            {
                string path = Path.Combine(folder, "ftp", MavLinkPacket.ReadString(d, 15, d[7]).TrimStart('/'));
                openFile = File.Exists(path) ? File.ReadAllBytes(path) : null;
                if (openFile == null)
                    error = 10;
                else
                {
                    reply[7] = 4;
                    BitConverter.GetBytes(openFile.Length).CopyTo(reply, 15);
                }
            }
            else if (opcode == 5 && openFile != null)
            {
                if (offset >= openFile.Length)
                    error = 6;
                else
                {
                    reply[7] = (byte)Math.Min(Math.Min((int)d[7], 239), openFile.Length - (int)offset);
                    Array.Copy(openFile, (int)offset, reply, 15, reply[7]);
                }
            }
            else if (opcode == 1)
                openFile = null;
            else
                error = 1;
            if (error != 0)
            {
                reply[6] = 129;
                reply[7] = 1;
                reply[15] = error;
            }
            Send(110, reply);
        }
    }
}
