using System;
using System.Diagnostics;

namespace LOLReplay
{
    static class Program
    {
        public static bool replay_over = false;
        // The game client that the player starts.
        public static Process lolProc = null;
        public static Utils.ReplayFile replayFile = null;

        [STAThread]
        static void Main(string[] args)
        {
        }
    }
}
