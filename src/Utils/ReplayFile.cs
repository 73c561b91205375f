using System;
using System.IO;
using System.Linq;

namespace LOLReplay.Utils
{
    // A replay file: string gameVersion, long length, then length bytes of records
    // (float time, byte type, int length, length bytes of data).
    class ReplayFile
    {
        public class ReplayStream
        {
            public BinaryReader reader;
            public long length;
        }

        public string gameVersion = "";
        // The time of the stream's last record.
        public float maxTime = 0;
        private ReplayStream stream = null;

        public ReplayFile(string path)
        {
            try
            {
                BinaryReader reader = new BinaryReader(File.OpenRead(path));
                gameVersion = reader.ReadString();
                long length = reader.ReadInt64();
                long start = reader.BaseStream.Position;
                if (length <= 0 || start + length > reader.BaseStream.Length)
                {
                    reader.Close();
                    return;
                }
                while (reader.BaseStream.Position < start + length)
                {
                    maxTime = new Packet(reader, true).time;
                }
                reader.BaseStream.Position = start;
                stream = new ReplayStream();
                stream.reader = reader;
                stream.length = length;
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
            }
        }

        // "1.0.0.126" is 100126.
        public int GameVersionInt
        {
            get
            {
                int version;
                return int.TryParse(new string(gameVersion.Where(char.IsDigit).ToArray()), out version) ? version : 0;
            }
        }

        // null when the file is corrupt.
        public ReplayStream GetStream()
        {
            return stream;
        }
    }
}
