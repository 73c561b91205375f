using System;
using System.Configuration;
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
            if (args.Length == 0)
            {
                Utils.Logger.ShowMessageBox("LOLReplay plays the replay file it is given:\n\nReplay.exe <replay file>", "LOLReplay");
                return;
            }
            replayFile = new Utils.ReplayFile(args[0]);
            if (!PacketSender.Init(DLLServer.IP, PacketServer.port, replayFile.GetStream()))
            {
                return;
            }
            Utils.WinUtils.RunThread(DLLServer.MainLoop);
            try
            {
                lolProc = Process.Start(ConfigurationManager.AppSettings["clientPath"], DLLServer.IP + " " + PacketServer.port);
                PacketServer.WaitForResponse();
                while (!lolProc.HasExited)
                {
                    PacketServer.Update();
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Log(e.ToString());
            }
            replay_over = true;
            PacketServer.CleanUp();
        }
    }
}
