using System.IO;
using System.Net;
using System.Net.Sockets;

namespace LOLReplay.Utils
{
    // One record of a replay's packet stream.
    class Packet
    {
        // ms from the game's start
        public float time;
        // 1: a packet that the server sent to the client
        public byte type;
        public int length;
        public byte[] data;

        public Packet(BinaryReader reader, bool headerOnly)
        {
            time = reader.ReadSingle();
            type = reader.ReadByte();
            length = reader.ReadInt32();
            if (headerOnly)
            {
                reader.BaseStream.Seek(length, SeekOrigin.Current);
            }
            else
            {
                data = reader.ReadBytes(length);
            }
        }

        public void Send(UdpClient udp, IPEndPoint ep)
        {
            udp.Send(data, data.Length, ep);
        }
    }
}
