/*
 * Plays a replay file to a game client. Main loads the replay, initializes PacketSender on its
 * stream, and starts DLLServer's command loop on a background thread. It then launches the client
 * with the server IP and port as arguments and, while the client runs, updates PacketServer and
 * reports the playback times. OnCommand receives the commands coming from the DLL and applies them
 * to PacketServer.
 */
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
            // With no argument there is nothing to play, so usage is shown and Main returns.
            if (args.Length == 0)
            {
                Utils.Logger.ShowMessageBox("LOLReplay plays the replay file it is given:\n\nReplay.exe <replay file>", "LOLReplay");
                return;
            }
            replayFile = new Utils.ReplayFile(args[0]);
            // GetStream is null for a corrupt or unreadable file; if Init reports failure, Main
            // exits before any thread or process is started.
            if (!PacketSender.Init(DLLServer.IP, PacketServer.port, replayFile.GetStream()))
            {
                return;
            }
            // The callback is set before the loop's thread starts, so commands arriving on the
            // first connection are already dispatched.
            DLLServer.callback = OnCommand;
            Utils.WinUtils.RunThread(DLLServer.MainLoop);
            try
            {
                lolProc = Process.Start(ConfigurationManager.AppSettings["clientPath"], DLLServer.IP + " " + PacketServer.port);
                PacketServer.WaitForResponse();
                while (!lolProc.HasExited)
                {
                    PacketServer.Update();
                    // A skip finishes once the current time reaches the target; the total skipped
                    // time is sent once, reset, and the speed is set back to normal.
                    if (PacketServer.SkippedTime > 0 && PacketServer.CurrentTime >= PacketServer.TargetTime)
                    {
                        DLLServer.Send(new DLLServer.PktAdjustTime(PacketServer.SkippedTime));
                        PacketServer.SkippedTime = 0;
                        DLLServer.Send(DLLServer.SET_SPEED_NORMAL);
                    }
                    DLLServer.Send(new DLLServer.PktSetMaxTime(replayFile.maxTime, (float)PacketServer.CurrentTime, (float)PacketServer.TargetTime));
                }
            }
            catch (Exception e)
            {
                Utils.Logger.Log(e.ToString());
            }
            // It is also reached after an exception, so cleanup runs either way.
            replay_over = true;
            PacketServer.CleanUp();
        }

        // A command from the DLL in the game client: 1 sets the game speed, 2 skips ahead (seconds), 3 turns quick-skip on or off.
        public static void OnCommand(int command, byte[] data)
        {
            // Commands 1 and 2 read a float from data's first four bytes; command 3 reads one
            // byte; other commands are ignored.
            if (command == 1)
            {
                PacketServer.SetGameSpeed(BitConverter.ToSingle(data, 0));
            }
            else if (command == 2)
            {
                PacketServer.Skip(BitConverter.ToSingle(data, 0));
            }
            else if (command == 3)
            {
                PacketServer.Skipping = data[0] != 0;
            }
        }
    }
}
