using System;
using HarmonyLib;

namespace HighSeat
{
    /// A peer's connection going away ends its state here and its sectors on
    /// the game side: nothing must be left that the next peer can inherit.
    [HarmonyPatch(typeof(ZDOMan), "RemovePeer")]
    internal static class PeerLeft
    {
        private static void Postfix(ZNetPeer netPeer)
        {
            try
            {
                SyncPeers.Left(netPeer);
            }
            catch (Exception e)
            {
                // An exception here would reach the game's RemovePeer, so it goes to SyncLoop.Fail
                // instead.
                SyncLoop.Fail(e);
            }
        }
    }
}
