// Stand-in for the game client's memory patcher: the game client is a host that can't run here.
// Its reconnect prompt is never visible, and there is nothing to patch.
namespace LOLReplay
{
    static class MemPatcher
    {
        public static int IsReconnectPromptVisible()
        {
            return 0;
        }

        public static void PostPacketMemMod()
        {
        }
    }
}
