/*
 * Keeps a MAVLink link to one UAV over UDP. The constructor binds the port, starts a background
 * receive loop and starts a one-second heartbeat timer. Every outgoing message goes through send
 * to the endpoint of the last decodable packet received, so nothing leaves until the UAV has
 * spoken. Parameter reads, parameter writes and FTP requests send on the caller's thread, then
 * wait on sync until the receive loop stores the matching answer and pulses it, and they ask again
 * on timeout. Incoming parameter values fill ParamList, status messages are posted to the main
 * view, and a heartbeat after five silent seconds resets what was known of the UAV.
 */
using MavLinkNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace torsaFen.IxvaRex
{
    /// <summary>
    /// The MAVLink link to the UAV over UDP: the ground station listens on a port, and talks to whoever
    /// sent the last packet. A heartbeat is sent each second; packets are received on a background thread.
    /// </summary>
    public class MAVConnection
    {
        private readonly UdpClient udp;
        private readonly Timer heartbeatTimer;
        /// <summary>
        /// Guards the state below, and is pulsed whenever an awaited answer arrives.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Indices asked for by RequestParamByIndex and not yet answered; their values are still
        /// taken after StopParamList.
        /// </summary>
        private readonly HashSet<ushort> askedIndices = new HashSet<ushort>();
        /// <summary>
        /// Names that GetParam or SetParam is waiting on; each holds null until the answer arrives,
        /// then the received value.
        /// </summary>
        private readonly Dictionary<string, MAVLinkParam> awaitedNames = new Dictionary<string, MAVLinkParam>();
        private bool listStopped;
        private byte[] ftpReply;
        /// <summary>
        /// Sequence of the next FTP request; each attempt takes a new one, so a late answer to an
        /// earlier attempt cannot match.
        /// </summary>
        private ushort ftpSequence;
        /// <summary>
        /// Endpoint of the last decodable packet; null until one arrives, and send drops everything
        /// until then.
        /// </summary>
        private IPEndPoint vehicle;
        private byte sequence;
        /// <summary>
        /// Posting is held while the current time is before this; MinValue holds nothing.
        /// </summary>
        private DateTime postingHeldUntil;

        public MAVLinkParamList ParamList = new MAVLinkParamList();
        public int ParamsCount;
        public string AutopilotHardwareId;
        public ParameterValuesSource ParameterValuesFrom;
        public DateTime ParameterValuesTime;
        /// <summary>
        /// Starts at MinValue, so the first heartbeat counts as one after a lost link.
        /// </summary>
        public DateTime LastHeartbeat = DateTime.MinValue;
        public event EventHandler<MAVLinkParam> OnParameterReceived;

        public MAVConnection(int port)
        {
            udp = new UdpClient(port);
            new Thread(receive) { IsBackground = true }.Start();
            // A dueTime of 0 sends the first heartbeat at once, then one every 1000 ms on a
            // thread-pool thread; send drops them while no UAV has been heard.
            heartbeatTimer = new Timer(_ =>
            {
                byte[] heartbeat = MavLinkPacket.NewPayload(0);
                // Offsets 4, 5 and 8 are the type, autopilot and mavlink_version fields of the
                // HEARTBEAT payload; the rest stays zero.
                heartbeat[4] = 6;
                heartbeat[5] = 8;
                heartbeat[8] = 3;
                send(0, heartbeat);
            }, null, 0, 1000);
        }

        public void Close()
        {
            // Disposing the client makes the blocked Receive throw, which ends the receive loop.
            heartbeatTimer.Dispose();
            udp.Close();
        }

        public void RequestParamList()
        {
            // Lets list values be taken again, then sends PARAM_REQUEST_LIST to target system 1,
            // component 1.
            lock (sync)
                listStopped = false;
            send(21, new byte[] { 1, 1 });
        }

        /// <summary>
        /// List values still arriving are no longer taken; answers to what is asked by name or index still are.
        /// </summary>
        public void StopParamList()
        {
            lock (sync)
                listStopped = true;
        }

        public void RequestParamByIndex(ushort index)
        {
            lock (sync)
                askedIndices.Add(index);
            byte[] request = MavLinkPacket.NewPayload(20);
            // param_index goes in the first two bytes, followed by target system and component 1;
            // the name field stays zero.
            BitConverter.GetBytes((short)index).CopyTo(request, 0);
            request[2] = 1;
            request[3] = 1;
            send(20, request);
        }

        /// <summary>
        /// Asks for a parameter by name and waits for it, asking again up to retries times; null when it never comes.
        /// </summary>
        public MAVLinkParam GetParam(string name, int retries, int timeoutMs)
        {
            byte[] request = MavLinkPacket.NewPayload(20);
            // A param_index of -1 asks the autopilot to look the parameter up by the name written
            // at offset 4.
            BitConverter.GetBytes((short)-1).CopyTo(request, 0);
            request[2] = 1;
            request[3] = 1;
            MavLinkPacket.WriteString(request, 4, name);
            return awaitParam(name, retries, timeoutMs, 20, request);
        }

        /// <summary>
        /// Writes a parameter and returns the value the UAV echoes; null when it never answers.
        /// </summary>
        public MAVLinkParam SetParam(string name, double value, MavParamType type)
        {
            byte[] request = MavLinkPacket.NewPayload(23);
            // The PARAM_SET value field comes from the data bytes of a MAVLinkParam built from the
            // value and type, followed by target system and component, the 16-byte name and the
            // type.
            new MAVLinkParam(name, value, type).data.CopyTo(request, 0);
            request[4] = 1;
            request[5] = 1;
            MavLinkPacket.WriteString(request, 6, name);
            request[22] = (byte)type;
            // Five tries of 1500 ms each, so up to about 7.5 s pass before null.
            return awaitParam(name, 5, 1500, 23, request);
        }

        /// <summary>
        /// COMMAND_LONG to the autopilot, without waiting for its acknowledgement.
        /// </summary>
        public void DoCommandFast(MavCmd command, float p1, float p2, float p3, float p4, float p5, float p6, float p7)
        {
            byte[] request = MavLinkPacket.NewPayload(76);
            float[] values = { p1, p2, p3, p4, p5, p6, p7 };
            for (int i = 0; i < values.Length; i++)
                BitConverter.GetBytes(values[i]).CopyTo(request, 4 * i);
            // The seven parameters fill offsets 0 to 27, the command id fills 28 and 29, and
            // target system and component fill 30 and 31; confirmation stays 0.
            BitConverter.GetBytes((ushort)command).CopyTo(request, 28);
            request[30] = 1;
            request[31] = 1;
            send(76, request);
        }

        /// <summary>
        /// Sends one MAVLink FTP request and returns the FTP payload of its answer; null when none comes in three tries.
        /// </summary>
        public byte[] FtpRequest(byte opcode, byte session, uint offset, byte size, byte[] data)
        {
            lock (sync)
            {
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    // The FTP payload starts at offset 3, after target network, system and
                    // component: sequence, session, opcode, size, then offset at payload byte 8
                    // and data from byte 12. A reply answers when its sequence is one more,
                    // wrapping as a ushort: request 65535 expects 0.
                    ushort seq = ftpSequence++;
                    byte[] request = MavLinkPacket.NewPayload(110);
                    request[1] = 1;
                    request[2] = 1;
                    BitConverter.GetBytes(seq).CopyTo(request, 3);
                    request[5] = session;
                    request[6] = opcode;
                    request[7] = size;
                    BitConverter.GetBytes(offset).CopyTo(request, 11);
                    data?.CopyTo(request, 15);
                    // Cleared before sending so a reply stored for an earlier request is not
                    // taken; Monitor.Wait in waitFor releases sync, letting receive store the
                    // answer.
                    ftpReply = null;
                    send(110, request);
                    if (waitFor(() => ftpReply != null && BitConverter.ToUInt16(ftpReply, 0) == (ushort)(seq + 1), 1000))
                        return ftpReply;
                }
                return null;
            }
        }

        /// <summary>
        /// The status messages posted to the main view are held, for at most that many seconds.
        /// </summary>
        public void StopMessagePosting(int seconds)
        {
            postingHeldUntil = DateTime.Now.AddSeconds(seconds);
        }

        public void ResumeMessagePosting()
        {
            postingHeldUntil = DateTime.MinValue;
        }

        private MAVLinkParam awaitParam(string name, int retries, int timeoutMs, uint messageId, byte[] request)
        {
            lock (sync)
            {
                try
                {
                    // With retries at 0, nothing is sent and null is returned.
                    for (int i = 0; i < retries; i++)
                    {
                        // An entry marks the name as awaited, so paramValue stores the answer
                        // here; it is reset to null before each try.
                        awaitedNames[name] = null;
                        send(messageId, request);
                        if (waitFor(() => awaitedNames[name] != null, timeoutMs))
                            return awaitedNames[name];
                    }
                    return null;
                }
                finally
                {
                    // Removed on every exit, so values arriving later for this name no longer
                    // count as answers.
                    awaitedNames.Remove(name);
                }
            }
        }

        /// <summary>
        /// Waits, holding sync, until done or the time is up.
        /// </summary>
        private bool waitFor(Func<bool> done, int timeoutMs)
        {
            // Must be called holding sync. Every PulseAll on sync wakes all waiters, so after each
            // wake-up the condition is checked again and only the time left is waited: with 1000
            // ms and a wake-up at 300 ms for another answer, the next wait is about 700 ms.
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!done())
            {
                int left = (int)(end - DateTime.Now).TotalMilliseconds;
                if (left <= 0)
                    return false;
                Monitor.Wait(sync, left);
            }
            return true;
        }

        private void send(uint messageId, byte[] payload)
        {
            // Locking udp serialises the sequence counter and the sends from the timer thread and
            // from callers; the byte sequence wraps from 255 to 0.
            lock (udp)
            {
                if (vehicle == null)
                    return;
                byte[] d = new MavLinkPacket { Sequence = sequence++, SystemId = 255, ComponentId = 190, MessageId = messageId, Payload = payload }.Encode();
                udp.Send(d, d.Length, vehicle);
            }
        }

        private void post(Action<MainView> show)
        {
            MainView view = MainView.GetInstance();
            // Held messages are dropped, not queued; BeginInvoke needs the window handle, so
            // nothing is posted before the view has one.
            if (DateTime.Now >= postingHeldUntil && view.IsHandleCreated)
                view.BeginInvoke(show, view);
        }

        private void receive()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    // Receive blocks until a datagram arrives and fills from with the sender's
                    // endpoint.
                    MavLinkPacket p = MavLinkPacket.Decode(udp.Receive(ref from));
                    if (p == null)
                        continue;
                    // Each decoded packet moves the reply endpoint to its sender; datagrams that
                    // Decode rejects change nothing.
                    vehicle = from;
                    byte[] d = p.Payload;
                    if (p.MessageId == 0)
                    {
                        // A UAV heard again after the link was lost may be another one.
                        if ((DateTime.Now - LastHeartbeat).TotalSeconds >= 5)
                        {
                            AutopilotHardwareId = null;
                            // ParamList is replaced, not cleared, so references to the old list
                            // keep its values.
                            ParamList = new MAVLinkParamList();
                        }
                        LastHeartbeat = DateTime.Now;
                    }
                    else if (p.MessageId == 1)
                        post(view => view.ShowSensors(BitConverter.ToUInt32(d, 0), BitConverter.ToUInt32(d, 8)));
                    else if (p.MessageId == 22)
                        paramValue(d);
                    else if (p.MessageId == 110)
                        lock (sync)
                        {
                            // Keeps only the FTP payload after target network, system and
                            // component, then wakes the wait in FtpRequest.
                            ftpReply = d.Skip(3).ToArray();
                            Monitor.PulseAll(sync);
                        }
                    else if (p.MessageId == 148)
                        AutopilotHardwareId = BitConverter.ToUInt64(d, 8).ToString();
                    else if (p.MessageId == 376)
                        post(view => view.ShowRelays(BitConverter.ToUInt16(d, 4), BitConverter.ToUInt16(d, 6)));
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                // Close ends the link.
            }
        }

        private void paramValue(byte[] d)
        {
            // PARAM_VALUE carries the name at 8, the type at 24, the index at 6 and the count at
            // 4; the value is kept as the raw four bytes at offset 0 in place of the 0 given to
            // the constructor.
            var param = new MAVLinkParam(MavLinkPacket.ReadString(d, 8, 16), 0, (MavParamType)d[24])
            {
                ParamIndex = BitConverter.ToUInt16(d, 6),
                data = d.Take(4).ToArray()
            };
            lock (sync)
            {
                // The non-short-circuit | makes Remove run even when the name is also awaited, so
                // an index never stays in askedIndices after its answer.
                bool asked = askedIndices.Remove(param.ParamIndex) | awaitedNames.ContainsKey(param.Name);
                // After StopParamList, only values asked for by index or by name are taken.
                if (listStopped && !asked)
                    return;
                if (awaitedNames.ContainsKey(param.Name))
                {
                    awaitedNames[param.Name] = param;
                    Monitor.PulseAll(sync);
                }
                // ParamsCount follows the count carried in each accepted value.
                ParamsCount = BitConverter.ToUInt16(d, 4);
                ParamList[param.Name] = param;
            }
            // Raised after releasing sync, on the receive thread; a handler that blocks holds up
            // every later packet.
            OnParameterReceived?.Invoke(this, param);
        }
    }
}
