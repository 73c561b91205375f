// Stand-in for the game client, a host that can't run here. The player starts it as
// GameClient.exe <ip> <port>; it connects over UDP and prints each packet that the player sends it.
// It stands in for the DLL loaded in the game client too: it sends the commands typed on its standard input
// to the player over TCP (port 5552), and prints what the player tells it.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GameClient
{
    static class GameClient
    {
        static void Main(string[] args)
        {
            IPEndPoint player = new IPEndPoint(IPAddress.Parse(args[0]), int.Parse(args[1]));
            new Thread(() => RunDll(args[0])) { IsBackground = true }.Start();
            UdpClient udp = new UdpClient();
            udp.Client.ReceiveTimeout = 500;
            Stopwatch sinceFirst = null;
            Stopwatch waiting = Stopwatch.StartNew();
            int number = 0;
            // Ends when no packet has come for 5 s after the first, or none at all for 60 s.
            while (waiting.ElapsedMilliseconds < (sinceFirst == null ? 60000 : 5000))
            {
                if (sinceFirst == null)
                {
                    udp.Send(new byte[] { 0 }, 1, player);
                }
                try
                {
                    IPEndPoint from = null;
                    byte[] data = udp.Receive(ref from);
                    sinceFirst = sinceFirst ?? Stopwatch.StartNew();
                    waiting.Restart();
                    Console.WriteLine("packet " + ++number + " at " + sinceFirst.ElapsedMilliseconds + " ms: " + BitConverter.ToString(data));
                }
                catch (SocketException)
                {
                }
            }
        }

        static void RunDll(string ip)
        {
            TcpClient tcp = new TcpClient();
            while (!tcp.Connected)
            {
                try
                {
                    tcp.Connect(ip, 5552);
                }
                catch (SocketException)
                {
                    Thread.Sleep(500);
                }
            }
            new Thread(() => SendCommands(tcp.GetStream())) { IsBackground = true }.Start();
            BinaryReader reader = new BinaryReader(tcp.GetStream());
            string times = "";
            try
            {
                while (true)
                {
                    byte id = reader.ReadByte();
                    if (id == 8)
                    {
                        string now = "max time " + reader.ReadSingle() + " ms, current " + reader.ReadSingle() + " ms, target " + reader.ReadSingle() + " ms";
                        if (now != times)
                        {
                            Console.WriteLine(times = now);
                        }
                    }
                    else if (id == 9)
                    {
                        Console.WriteLine("adjust time by " + reader.ReadUInt32() + " ms");
                    }
                    else if (id == 32)
                    {
                        Console.WriteLine("speed normal");
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        // A command is sent as an int, command * 256 + the length of its data, then the data.
        static void SendCommands(Stream stream)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ');
                float value;
                if (words.Length == 2 && (words[0] == "speed" || words[0] == "skip") && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    writer.Write((words[0] == "speed" ? 1 : 2) * 256 + 4);
                    writer.Write(value);
                }
                else if (line == "skipping 1" || line == "skipping 0")
                {
                    writer.Write(3 * 256 + 1);
                    writer.Write((byte)(line == "skipping 1" ? 1 : 0));
                }
                else
                {
                    Console.WriteLine("commands: speed X, skip X, skipping 1 / skipping 0");
                }
                writer.Flush();
            }
        }
    }
}
