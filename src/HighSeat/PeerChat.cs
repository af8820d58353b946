/*
 * Runs after each routed call is read. On a server with the vote enabled, chat and say calls pass
 * their sender id and their text to SleepWord.
 */
namespace HighSeat;

// Hears the sleep word in the chat calls the server receives from its peers.
[HarmonyLib.HarmonyPatch(typeof(ZRoutedRpc.RoutedRPCData), nameof(ZRoutedRpc.RoutedRPCData.Deserialize))]
internal static class PeerChat
{
    private static readonly int ChatMessage = "ChatMessage".GetStableHashCode();
    private static readonly int Say = "Say".GetStableHashCode();
    private static bool _warned;

    private static void Postfix(ZRoutedRpc.RoutedRPCData __instance)
    {
        int hash = __instance.m_methodHash;
        if (hash != ChatMessage && hash != Say) return;
        if (!Settings.NightSkipVote.Value) return;
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        // The flag tells ReadText that a ChatMessage carries a position before the talker type.
        try { SleepWord.Heard(__instance.m_senderPeerID, SleepWord.ReadText(__instance.m_parameters, hash == ChatMessage)); }
        catch (System.Exception e)
        {
            // Only the first unreadable message is logged.
            if (!_warned) { _warned = true; HighSeat.Log.LogWarning("a chat message could not be read for the night vote: " + e.Message); }
        }
    }
}
