/*
 * Runs a delegate on a background thread, which does not keep the process alive once Main returns.
 */
using System.Threading;

namespace LOLReplay.Utils
{
    static class WinUtils
    {
        public static void RunThread(ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
