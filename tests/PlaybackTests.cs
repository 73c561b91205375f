/*
 * Writes temporary replay files, starts playback the way Program.Main does, and drives
 * PacketServer.Update by hand. The tests check packet order and pacing, skipping, rejection of
 * corrupt files, and the DLL command path. Program, PacketServer and DLLServer hold static state,
 * so parallel runs are disabled and each test resets that state with CleanUp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LOLReplay;
using LOLReplay.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class PlaybackTests
    {
        // Writes a replay of (time, type, text) records; length is the stream's length as written in the header.
        internal static string WriteReplay(object[][] records, long length = -1)
        {
            // The body is built in memory first so that its length can be written into the header.
            MemoryStream stream = new MemoryStream();
            BinaryWriter body = new BinaryWriter(stream);
            foreach (object[] r in records)
            {
                byte[] data = Encoding.ASCII.GetBytes((string)r[2]);
                body.Write((float)r[0]);
                body.Write((byte)r[1]);
                body.Write(data.Length);
                body.Write(data);
            }
            string path = Path.GetTempFileName();
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                // The digits 1, 0, 0 and 126 join into 100126, the value GameVersionInt is
                // expected to return.
                writer.Write("1.0.0.126");
                // A negative length writes the body's true length; a larger value describes a
                // truncated file.
                writer.Write(length < 0 ? stream.Length : length);
                writer.Write(stream.ToArray());
            }
            return path;
        }

        // Starts a PacketSender on the replay, as Program.Main does, and connects a game client to it.
        internal static UdpClient StartPlayback(string path)
        {
            // These are the statics Main would set; lolProc is this test process, which has not
            // exited.
            Program.replayFile = new ReplayFile(path);
            Program.lolProc = System.Diagnostics.Process.GetCurrentProcess();
            // Clears state left by an earlier test before Init.
            PacketServer.CleanUp();
            PacketServer.Skipping = false;
            int port;
            // Binding to port 0 and releasing the socket yields a free port for Init.
            using (UdpClient free = new UdpClient(0))
            {
                port = ((IPEndPoint)free.Client.LocalEndPoint).Port;
            }
            Assert.True(PacketSender.Init(DLLServer.IP, port, Program.replayFile.GetStream()));

            UdpClient client = new UdpClient(0);
            bool connected = false;
            // A datagram sent before the server is listening is lost, so it is resent every 50 ms
            // until WaitForResponse returns and connected is set.
            Thread connect = new Thread(() =>
            {
                while (!connected)
                {
                    client.Send(new byte[] { 1 }, 1, DLLServer.IP, port);
                    Thread.Sleep(50);
                }
            });
            connect.Start();
            PacketServer.WaitForResponse();
            connected = true;
            connect.Join();
            return client;
        }

        [Fact]
        public void PlaysTheServersPacketsInOrder()
        {
            string path = WriteReplay(new[]
            {
                new object[] { 0f, (byte)1, "first" },
                new object[] { 100f, (byte)2, "client" },
                new object[] { 300f, (byte)1, "second" },
                new object[] { 700f, (byte)1, "third" },
                new object[] { 800f, (byte)3, "other" },
            });
            UdpClient client = StartPlayback(path);
            Assert.Equal(100126, Program.replayFile.GameVersionInt);
            // maxTime is the last record's time, 800, even though that record has type 3.
            Assert.Equal(800f, Program.replayFile.maxTime);

            DateTime start = DateTime.UtcNow;
            // Only the type-1 records arrive; "client" (type 2) and "other" (type 3) are not sent.
            Assert.Equal(new[] { "first", "second", "third" }, Receive(client, 3));
            // Paced by the recorded times, at 0.85 of them while loading.
            Assert.True((DateTime.UtcNow - start).TotalMilliseconds >= 0.85 * 700 - 50);
            PacketServer.CleanUp();

            // Many packets at once: SendPackets reads the replay when the buffer is empty, while BufferPackets reads it too.
            List<object[]> records = new List<object[]>();
            List<string> expected = new List<string>();
            // All 3000 records share time 0, so they are all due at once.
            for (int i = 0; i < 3000; i++)
            {
                records.Add(new object[] { 0f, (byte)1, "p" + i });
                expected.Add("p" + i);
            }
            Assert.Equal(expected, Receive(StartPlayback(WriteReplay(records.ToArray())), 3000));
            PacketServer.CleanUp();
        }

        // Plays the replay until the client has received count packets, or for 10 s.
        static List<string> Receive(UdpClient client, int count)
        {
            List<string> received = new List<string>();
            DateTime start = DateTime.UtcNow;
            // The 10 s bound keeps a failing test from hanging; after each Update every datagram
            // already waiting is drained.
            while (received.Count < count && (DateTime.UtcNow - start).TotalSeconds < 10)
            {
                PacketServer.Update();
                IPEndPoint from = null;
                while (client.Available > 0)
                {
                    received.Add(Encoding.ASCII.GetString(client.Receive(ref from)));
                }
            }
            return received;
        }

        [Fact]
        public void CorruptReplayHasNoStream()
        {
            // A header length of 1000 runs past the file's end, and a missing file throws inside
            // the constructor, where it is logged; neither gives a stream.
            string path = WriteReplay(new[] { new object[] { 0f, (byte)1, "data" } }, 1000);
            Assert.Null(new ReplayFile(path).GetStream());
            Assert.Null(new ReplayFile(path + ".missing").GetStream());
        }

        [Fact]
        public void SkipSendsThePacketsBeforeTheTargetAtOnce()
        {
            StartPlayback(WriteReplay(new[]
            {
                new object[] { 0f, (byte)1, "a" },
                new object[] { 1000f, (byte)1, "b" },
                new object[] { 2000f, (byte)1, "c" },
                new object[] { 3000f, (byte)1, "d" },
            })).Close();
            // 2 s gives a target of 2000 ms; three Updates must deliver a, b and c in under 1 s,
            // although b and c were recorded 1000 and 2000 ms in.
            PacketServer.Skip(2);
            DateTime start = DateTime.UtcNow;
            for (int i = 0; i < 3; i++)
            {
                PacketServer.Update();
            }
            Assert.True((DateTime.UtcNow - start).TotalMilliseconds < 1000);
            Assert.Equal(2000u, PacketServer.SkippedTime);

            // Asking for 100 s moves the target only 30000 ms past the current time.
            PacketServer.Skip(100);
            Assert.Equal(PacketServer.CurrentTime + 30 * 1000, PacketServer.TargetTime);
            PacketServer.CleanUp();
        }

        [Fact]
        public void DllCommandsReachThePacketServer()
        {
            StartPlayback(WriteReplay(new[] { new object[] { 0f, (byte)1, "a" } })).Close();
            // The same wiring Main uses, so the commands pass through Program.OnCommand.
            DLLServer.callback = Program.OnCommand;
            WinUtils.RunThread(DLLServer.MainLoop);
            TcpClient dll = new TcpClient();
            while (!dll.Connected)
            {
                try
                {
                    dll.Connect(DLLServer.IP, 5552);
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
            // Both commands go out in one write.
            BinaryWriter writer = new BinaryWriter(new BufferedStream(dll.GetStream()));
            // 2 * 256 + 4 = 516: command 2 with a 4-byte float, a skip of 3 s, so the target
            // becomes 3000.
            writer.Write(2 * 256 + 4);
            writer.Write(3f);
            // 3 * 256 + 1 = 769: command 3 with one byte; 1 turns Skipping on.
            writer.Write(3 * 256 + 1);
            writer.Write((byte)1);
            writer.Flush();
            // Waits up to 100 × 50 ms = 5 s for the command thread to process the commands.
            for (int i = 0; i < 100 && !PacketServer.Skipping; i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(PacketServer.Skipping);
            Assert.Equal(3000, PacketServer.TargetTime);

            // The packet is written as byte 8 followed by the max, current and target times as
            // floats, in that order.
            DLLServer.Send(new DLLServer.PktSetMaxTime(4, 1, 2));
            BinaryReader reader = new BinaryReader(dll.GetStream());
            Assert.Equal(8, reader.ReadByte());
            Assert.Equal(new[] { 4f, 1f, 2f }, new[] { reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle() });

            PacketServer.Skipping = false;
            // Set as Main sets it after the client exits, before the connection is closed.
            Program.replay_over = true;
            dll.Close();
            PacketServer.CleanUp();
        }
    }
}
