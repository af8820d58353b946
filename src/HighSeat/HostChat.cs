namespace HighSeat;

// Hears the sleep word in the host's own chat.
[HarmonyLib.HarmonyPatch(typeof(Chat), nameof(Chat.SendText))]
internal static class HostChat
{
    private static void Prefix(string text)
    {
        bool host = ZNet.instance != null && ZNet.instance.IsServer();
        if (!Settings.NightSkipVote.Value || !host || Player.m_localPlayer == null) return;
        // This runs before the game sends the text; the host votes under its session ID, the same
        // one Count uses for it.
        SleepWord.Heard(ZDOMan.GetSessionID(), text);
    }
}
