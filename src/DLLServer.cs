/*
 * Runs two links to a game client: a TCP server that accepts one connection, reads length-tagged
 * commands and hands them to a callback, and a UDP sender that replays recorded packets to the
 * client on their recorded schedule. DLLServer.MainLoop blocks until a client connects and keeps
 * the accepted socket in a static field that the Send overloads then write packed structures or
 * raw bytes to. PacketServer holds the single active instance plus the currentTime/targetTime
 * pair, both in milliseconds of replay time; Skip moves targetTime ahead, and sending catches up
 * without sleeping while currentTime trails it. PacketSender.Init binds a UDP port and starts a
 * read-ahead thread filling a locked list, while each Update call pops one packet, sleeps to match
 * the recorded gap and sends it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;


namespace LOLReplay
{
    class DLLServer
    {
        public static byte SET_SPEED_NORMAL = 32;
        /// <summary>
        /// Invoked on the MainLoop thread for each complete command, so a slow handler delays the
        /// next read; while null, commands are still read but dropped.
        /// </summary>
        public static CommandCallback callback = null;
        /// <summary>
        /// Read once when MainLoop creates its listener, so changing it later has no effect on a
        /// running loop.
        /// </summary>
        public static string IP = "127.0.0.1";

        /// <summary>
        /// Goes through Send(byte[]), so it is silently dropped when no client is connected.
        /// </summary>
        public static void Send(byte value)
        {
            byte[] v = {value};
            Send(v);
        }
        /// <summary>
        /// A byte[] argument binds to the byte[] overload instead, so only other objects reach this
        /// packing path.
        /// </summary>
        public static void Send(object obj)
        {
            Send(RawSerialize(obj));
        }

        public delegate void CommandCallback(int command, byte[] data);

        /// <summary>
        /// The new array is pinned so StructureToPtr can write through its address, then unpinned;
        /// the result has exactly the marshalled size, e.g. 5 bytes for PktAdjustTime.
        /// </summary>
        public static byte[] RawSerialize(object anything)
        {
            int rawsize = Marshal.SizeOf(anything);
            byte[] rawdatas = new byte[rawsize];
            GCHandle handle = GCHandle.Alloc(rawdatas,
               GCHandleType.Pinned);
            IntPtr buffer = handle.AddrOfPinnedObject();
            Marshal.StructureToPtr(anything,
               buffer, false);
            handle.Free();
            return rawdatas;
         }

        /// <summary>
        /// The one accepted TCP client, null until MainLoop accepts; read by the receive loop and
        /// by any thread calling Send.
        /// </summary>
        private static Socket s = null;

        /// <summary>
        /// Drops the bytes when no client has connected yet or the link is down; socket errors are
        /// logged and not rethrown, so callers never learn of a failed send.
        /// </summary>
        public static void Send(byte[] bytes)
        {
            try
            {
                if (s != null && s.Connected)
                {
                    s.Send(bytes);
                }
            } catch
            {
                Utils.Logger.Log("DLLServer::Send Error");
            }
        }

        /// <summary>
        /// Pack = 1 removes padding, so this packs to 13 bytes: the 1-byte id, then the three
        /// 4-byte floats in declaration order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)] 
        public class PktSetMaxTime {
            public byte id;
            public float maxTime;
            public float currentTime;
            public float targetTime;
            public PktSetMaxTime(float maxTime, float currentTime, float targetTime) {
                id = 8;
                this.maxTime = maxTime;
                this.currentTime = currentTime;
                this.targetTime = targetTime;
            }
        }

        /// <summary>
        /// Packs to 5 bytes with Pack = 1: the id byte directly followed by the 4-byte uint in
        /// machine byte order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class PktAdjustTime {
            public byte id;
            public uint timeAmtMS;
            public PktAdjustTime(uint timeAmtMS) {
                id = 9;
                this.timeAmtMS = timeAmtMS;
            }
        }

        // Receives length bytes, which may come in more than one segment, unless the connection ends first.
        private static int Receive(byte[] bytes, int length)
        {
            int received = 0;
            // i starts at 1 only so the loop body runs; a Receive returning 0 means the peer
            // closed, ending the loop with a short count, e.g. length 4 arriving as 3 then 1 bytes
            // returns 4.
            for (int i = 1; received < length && i > 0; received += i)
            {
                i = s.Receive(bytes, received, length - received, SocketFlags.None);
            }
            return received;
        }

        /// <summary>
        /// Serves a single client per call, since the listener stops right after the first accept;
        /// replay_over is checked only between reads, because Receive blocks.
        /// </summary>
        public static void MainLoop()
        {
            try
            {
                Utils.Logger.Log("DLLServer::TcpListener");

                TcpListener listener = new TcpListener(IPAddress.Parse(IP), 5552);
                listener.Start();

                s = listener.AcceptSocket();
                listener.Stop();
                Utils.Logger.Log("DLLServer::AcceptSocket");

                while (s.Connected && !Program.replay_over)
                {
                    try
                    {
                        // Only the first 4 bytes are used, for the header.
                        byte[] bytes = new byte[100];

                        int i = Receive(bytes, 4);
                        if (i == 4)
                        {
                            // Headers below 256 are a bare command with null data; otherwise the
                            // low byte is the payload length and the rest the command, e.g. 773
                            // gives sub_id 3 and 5 payload bytes.
                            int packet_id = BitConverter.ToInt32(bytes, 0);
                            byte[] data = null;
                            if (packet_id >= 256)
                            {
                                int sub_id = packet_id / 256;
                                int data_length = packet_id - sub_id * 256;
                                data = new byte[data_length];
                                // The count returned is not checked, so a payload cut short by a
                                // closed link keeps zeros in its unread tail.
                                Receive(data, data_length);

                                packet_id = sub_id;
                            }
                            if (callback != null)
                            {
                                callback(packet_id, data);
                            }
                        }
                    }
                    catch
                    {
                        // A failed read is logged and the loop carries on; it leaves only when the
                        // socket reports disconnected or the replay is over.
                        Utils.Logger.Log("DLLServer::Receive Error");
                    }
                }
                s.Close();
            } catch(Exception e2)
            {
                // Catches failures outside the command loop, such as the listener failing to bind
                // or accept.
                Utils.Logger.Log(e2.ToString());
            }
            Utils.Logger.Log("DLLServer::End MainLoop");
        }
    }

    /// <summary>
    /// Bundles the client and endpoint so both travel as the state object through BeginReceive into
    /// ProcessPacket.
    /// </summary>
    class UdpState
    {
        public System.Net.IPEndPoint ep;
        public System.Net.Sockets.UdpClient udp;
    }

    class GameChunk
    {
        public byte[] bytes;

        public GameChunk(byte[] bytes)
        {
            this.bytes = bytes;
        }
    }

    /// <summary>
    /// Static members forward to the single instance in server; apart from PacketNumber, CleanUp,
    /// WaitForResponse and Update they dereference server unchecked, so they need Init to have
    /// succeeded first.
    /// </summary>
    public abstract class PacketServer
    {
        public static PacketServer server = null;
        public static bool Skipping = false;
        public static int port = 5111;
        /// <summary>
        /// Milliseconds of recorded time sent without sleeping while catching up to targetTime.
        /// </summary>
        private uint skippedTime = 0;
        public static int PacketNumber
        {
            get
            {
                if (server != null)
                {
                    return server.packetNumber;
                }
                return 0;
            }
        }
        /// <summary>
        /// Count of packets sent so far, incremented once per send in PacketSender.SendPackets.
        /// </summary>
        public int packetNumber = 0;

        // The time that the game SHOULD be on.
        public double targetTime = 0;

        // The time that the game is CURRENTLY on.
        protected double currentTime = 0;

        public static bool Finished = false;
        public static bool InGame = false;

        /// <summary>
        /// Does nothing when no server was started; server itself is left set after Destroy.
        /// </summary>
        public static void CleanUp()
        {
            if (PacketServer.server != null)
            {
                PacketServer.server.Destroy();
            }
        }

        public static void WaitForResponse()
        {
            if (server != null)
            {
                server.WaitForPacket();
            }
        }

        /// <summary>
        /// With PacketSender this sends at most one packet per call and may sleep for that packet's
        /// gap, so the caller's loop is paced by the replay.
        /// </summary>
        public static void Update()
        {
            if (server != null)
            {
                server.SendPackets();
            }
        }

        public virtual void Destroy()
        {
        }

        public static uint SkippedTime
        {
            get
            {
                return server.skippedTime;
            }
            set
            {
                server.skippedTime = value;
            }
        }
        public static double TargetTime
        {
            get
            {
                return server.targetTime;
            }
            set
            {
                server.targetTime = value;
            }
        }

        public static double CurrentTime
        {
            get
            {
                return server.currentTime;
            }
        }

        /// <summary>
        /// The speed divides every computed wait, so 2 halves the gaps between packets.
        /// </summary>
        public static void SetGameSpeed(float speed)
        {
            server._SetGameSpeed(speed);
        }

        protected float gameSpeedModifier = 1;
        public virtual void _SetGameSpeed(float speed)
        {
            gameSpeedModifier = speed;
        }

        public static void Skip(float seconds)
        {
            server._Skip(seconds);
        }

        /// <summary>
        /// Starts from whichever is later and caps the jump at 30 s past currentTime: with
        /// currentTime 60000 and targetTime 50000, Skip(45) raises targetTime to 60000, adds 45000
        /// and is capped at 90000.
        /// </summary>
        public virtual void _Skip(float seconds)
        {
            if (targetTime < currentTime)
            {
                targetTime = currentTime;
            }
            targetTime += seconds * 1000;
            if (targetTime > currentTime + 30 * 1000)
            {
                targetTime = currentTime + 30 * 1000;
            }
            Utils.Logger.Log("Skip " + seconds);
        }

        public virtual void WaitForPacket()
        {
        }

        public virtual void SendPackets()
        {
        }
    }

    // Sends packets of game data directly to LoL
    // when it is ready to receive them.
    // Used in LoLReplay.
    class PacketSender : PacketServer
    {
        UdpClient udp;
        IPEndPoint groupEP;
        /// <summary>
        /// Stream position where the replay data ends: the position at Init plus the stream's
        /// stated length.
        /// </summary>
        long readLength;
        System.IO.BinaryReader replayFile;
        /// <summary>
        /// Set by BufferPackets when it stops reading, tells SendPackets not to read on its own.
        /// </summary>
        bool endofstream;

        /// <summary>
        /// Applied while waitingForGameEnter is set: gaps before loadTime1 ms are scaled by
        /// loadModifier1, those before loadTime2 ms by loadModifier2, so by default a 1000 ms gap
        /// at 20000 ms becomes 3000 ms.
        /// </summary>
        static Utils.ConfigFloat loadModifier1 = new Utils.ConfigFloat("loadModifier1", 0.85f);
        static Utils.ConfigFloat loadModifier2 = new Utils.ConfigFloat("loadModifier2", 3f);
        static Utils.ConfigFloat loadTime1 = new Utils.ConfigFloat("loadTime1", 8000f);
        static Utils.ConfigFloat loadTime2 = new Utils.ConfigFloat("loadTime2", 90000f);

        /// <summary>
        /// MinValue marks that no packet has been sent yet, so no elapsed time is subtracted.
        /// </summary>
        DateTime lastPacketTime = DateTime.MinValue;

        /// <summary>
        /// Returns false after a message when the reader is null or no port can be bound; the local
        /// bind and the target endpoint use the same port number.
        /// </summary>
        public bool __Init__(string ip, int port_, Utils.ReplayFile.ReplayStream reader)
        {
            if (reader == null)
            {
                Utils.Logger.ShowMessageBox("This replay appears to be corrupt.\n\nReplay will now exit.", "Corrupt Replay");
                return false;
            }

            this.replayFile = reader.reader;

            readLength = reader.length + replayFile.BaseStream.Position;
            
            try
            {
                port = port_;
                udp = new UdpClient(port);
                groupEP = new IPEndPoint(IPAddress.Parse(ip), port);
            } catch
            {
                // After the requested port fails, tries the next ten ports and then one more, each
                // time raising the static port, so up to twelve ports are tried and port ends at
                // the last one tried.
                for (int i = 0; i < 10 && groupEP == null; i++)
                {
                    try
                    {
                        port++;
                        udp = new UdpClient(port);
                        groupEP = new IPEndPoint(IPAddress.Parse(ip), port);
                    }
                    catch { }
                }
                try
                {
                    if (groupEP == null)
                    {
                        port++;
                        udp = new UdpClient(port);
                        groupEP = new IPEndPoint(IPAddress.Parse(ip), port);
                    }
                }
                catch (Exception e)
                {
                    Utils.Logger.Log(e.ToString());
                    MessageBox.Show("Unable to start replay on port " + port);
                    return false;
                }
            }

            // The read-ahead thread starts before the receive chain, so buffering begins as soon
            // as Init succeeds.
            Utils.WinUtils.RunThread(new System.Threading.ThreadStart(BufferPackets));

            UdpState s = new UdpState();
            s.ep = groupEP;
            s.udp = udp;
            // Keeps one receive pending at all times; the datagrams it takes are discarded in
            // ProcessPacket.
            udp.BeginReceive(new AsyncCallback(ProcessPacket), s);
            return true;
        }

        /// <summary>
        /// server is replaced only when initialisation succeeds, so a failed Init leaves any
        /// earlier server in place.
        /// </summary>
        public static bool Init(string ip, int port, Utils.ReplayFile.ReplayStream reader)
        {
            PacketSender cur = new PacketSender();
            if (cur.__Init__(ip, port, reader))
            {
                server = cur;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Closing udp ends the pending receive chain; clearing running stops BufferPackets at its
        /// next loop check.
        /// </summary>
        public override void Destroy()
        {
            if (udp!=null)
            {
                udp.Close();
            }
            running = false;
        }
        
        public Utils.Packet ReadPacket()
        {
            // BufferPackets and SendPackets both read: one packet at a time, added in the order read.
            lock (replayFile)
            {
                // Records whose type is not 1 are read and skipped; only the first type-1 record
                // is buffered and returned. No caller holds packetBuffer when calling here, so the
                // two locks are always nested in the same order.
                Utils.Packet packet = new Utils.Packet(replayFile, false);

                while (packet.type!=1)
                {
                    packet = new Utils.Packet(replayFile, false);
                }
                lock (packetBuffer)
                {
                    packetBuffer.Add(packet);
                }
                return packet;
            }
        }

        /// <summary>
        ///  Keeps a buffer of incoming packets to prevent IO and decryption from
        ///  slowing down the delivery times.
        /// </summary>
        public void BufferPackets()
        {
            try
            {
                // Stops at the end of the replay data or when Destroy clears running; either way
                // endofstream is then set.
                while (running && replayFile.BaseStream.Position < readLength)
                {
                    // Using the later of the two times makes a pending skip buffer ahead of the
                    // skip target instead of the current position.
                    double t1 = Math.Max(currentTime, targetTime);
                    bool buffer = false;

                    lock (packetBuffer)
                    {
                        // Fill buffer when ~15 seconds away from current time.
                        if (packetBuffer.Count == 0 || packetBuffer[packetBuffer.Count - 1].time < t1 + 15 * 1000)
                        {
                            buffer = true;
                        }
                    }
                    // Above 1.1× speed the 20 ms idle sleep is skipped and only the 1 ms sleep
                    // remains, so buffering polls faster.
                    if (buffer)
                    {
                        ReadPacket();
                    } else if (gameSpeedModifier <= 1.1)
                    {
                        // Out of the lock, so that SendPackets is not held up.
                        System.Threading.Thread.Sleep(20);
                    }
                    System.Threading.Thread.Sleep(1);
                }
                endofstream = true;
            }
            catch (Exception e2)
            {
                Utils.Logger.Log("Packet error: " + e2.ToString());
                endofstream = true;
            }
        }

        /// <summary>
        /// Waits up to 120 one-second timeouts for any datagram; the first one received overwrites
        /// groupEP with its sender, so later sends go to that endpoint, and after 120 timeouts it
        /// returns anyway.
        /// </summary>
        public override void WaitForPacket()
        {
            Utils.Logger.Log("LOLReplay: Waiting for client to connect...");

            udp.Client.ReceiveTimeout = 1000;
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    udp.Receive(ref groupEP);
                } catch
                {
                    if (Program.lolProc.HasExited)
                    {
                        // Each timeout checks whether the game process has exited and aborts
                        // waiting if so.
                        throw new Exception("Client closed");
                    }
                    continue;
                }
                break;
            }
            // Zero restores an unlimited receive timeout.
            udp.Client.ReceiveTimeout = 0;
            Utils.Logger.Log("LOLReplay: Client connected");
        }

        /// <summary>
        /// Packets in read order, shared between both threads and guarded by locking the list
        /// itself.
        /// </summary>
        private List<Utils.Packet> packetBuffer = new List<Utils.Packet>();
        private bool running = true;
        /// <summary>
        /// Cleared once Skipping is seen, which ends the load-time scaling for good.
        /// </summary>
        private bool waitingForGameEnter = true;
        private bool firstPacket = true;

        /// <summary>
        /// Milliseconds still to be slept normally during a skip; large packets add to it.
        /// </summary>
        private int quickLoadHaltTime = 0;
        /// <summary>
        /// When currentTime trails targetTime the packet is sent after 1 ms and its gap added to
        /// SkippedTime; otherwise the gap is load-scaled, divided by speed, then reduced by wall
        /// time since the last send, e.g. 500 ms at speed 2 with 100 ms elapsed sleeps 150 ms.
        /// </summary>
        public override void SendPackets()
        {
            Utils.Packet p = null;

            lock (packetBuffer)
            {
                if (packetBuffer.Count > 0)
                {
                    p = packetBuffer[0];
                    packetBuffer.Remove(p);
                }
            }

            if (p != null)
            {
                if (currentTime >= targetTime)
                {
                    int sleepTime = (int)(p.time - currentTime);
                    if (waitingForGameEnter && currentTime < loadTime1)
                    {
                        sleepTime = (int)(sleepTime * loadModifier1);
                    } else if (waitingForGameEnter && currentTime < loadTime2)
                    {
                        sleepTime = (int)(sleepTime * loadModifier2);
                    }

                    sleepTime = (int)(sleepTime / gameSpeedModifier);
                    if (lastPacketTime > DateTime.MinValue)
                    {
                        sleepTime -= (int)(DateTime.UtcNow - lastPacketTime).TotalMilliseconds;
                    }

                    if (PacketServer.Skipping)
                    {
                        // Each packet over 600 bytes adds 1000 ms of normal pacing; later smaller
                        // packets use it up by their own sleep, and once spent each packet waits
                        // only 3 ms.
                        if (p.length > 600)
                        {
                            quickLoadHaltTime += 1000;
                        } else if (quickLoadHaltTime > 0)
                        {
                            // We're in a skipping period.
                            quickLoadHaltTime -= sleepTime;
                        } else
                        {
                            sleepTime = 3;
                        }
                        waitingForGameEnter = false;
                    }

                    // The first packet never sleeps, so playback starts at once.
                    if (sleepTime > 0 && !firstPacket)
                    {
                        // For the first 20 packets and this one GameVersionInt, long waits are
                        // split into steps of about 100 ms; once MemPatcher reports the reconnect
                        // prompt shown, it waits for it to close and then sleeps 3000 ms instead
                        // of the remaining time.
                        if (PacketServer.PacketNumber<20 && Program.replayFile.GameVersionInt == 100126)
                        {
                            // Wait here if we just get a lot of packets suddenly.
                            while(sleepTime > 100)
                            {
                                System.Threading.Thread.Sleep(99);
                                sleepTime -= 100;

                                if (MemPatcher.IsReconnectPromptVisible() == 1)
                                {
                                    while (MemPatcher.IsReconnectPromptVisible() != 0)
                                    {
                                        System.Threading.Thread.Sleep(100);
                                    }
                                    sleepTime = 3000;
                                    break;
                                }
                            }
                        }
                        System.Threading.Thread.Sleep(sleepTime);
                    }
                    firstPacket = false;
                }
                else
                {
                    // The gap is cast to uint and added through the static property, which goes
                    // through server.
                    SkippedTime += (uint)(p.time - currentTime);
                    System.Threading.Thread.Sleep(1);
                }

                // State is updated before sending, so currentTime already holds the time of the
                // packet being sent.
                lastPacketTime = DateTime.UtcNow;
                currentTime = p.time;
                packetNumber++;
                p.Send(udp, groupEP);

                MemPatcher.PostPacketMemMod();
            } else
            {
                // With an empty buffer, reads one packet here unless reading has ended, so
                // delivery does not wait for the buffering thread; any read error turns into a 100
                // ms pause.
                try
                {
                    if (endofstream)
                    {
                        System.Threading.Thread.Sleep(250);
                    }
                    else
                    {
                        ReadPacket();
                    }
                } catch
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Completes the pending receive and starts the next, discarding the data; once udp is
        /// closed EndReceive throws and the empty catch ends the chain.
        /// </summary>
        private void ProcessPacket(IAsyncResult ar)
        {
            try
            {
                UdpClient u = ((UdpState)ar.AsyncState).udp;
                IPEndPoint e = ((UdpState)ar.AsyncState).ep;

                u.EndReceive(ar, ref e);
                u.BeginReceive(new AsyncCallback(ProcessPacket), ar.AsyncState);
            }
            catch
            {
            }
        }

    }
}
