// Stand-in for the game client, a host that can't run here. The player starts it as
// GameClient.exe <ip> <port>; it connects over UDP and prints each packet that the player sends it.
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace GameClient
{
    static class GameClient
    {
        static void Main(string[] args)
        {
            IPEndPoint player = new IPEndPoint(IPAddress.Parse(args[0]), int.Parse(args[1]));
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
    }
}
