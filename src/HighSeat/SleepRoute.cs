namespace HighSeat;

// Sends SleepStart and SleepStop to the players a vote skip found in bed.
[HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
internal static class SleepRoute
{
    private const string Start = "SleepStart";
    private const string Stop = "SleepStop";

    private static readonly System.Collections.Generic.List<long> Sleepers =
        new System.Collections.Generic.List<long>();
    private static bool _hostSlept, _keepHostSeated;

    public static bool Started { get; private set; }

    public static void Begin(System.Collections.Generic.List<long> inBed)
    {
        long own = ZDOMan.GetSessionID();
        Sleepers.Clear();
        Sleepers.AddRange(inBed);
        // The host is sent SleepStart only if it was in bed itself.
        _hostSlept = Sleepers.Contains(own);
        Started = true;

        SendToPeers(Start, own);
        if (_hostSlept) ZRoutedRpc.instance.InvokeRoutedRPC(own, Start, System.Array.Empty<object>());
    }

    // Wakes the sleepers, then the host; a host that did not sleep keeps its seat meanwhile.
    public static void End()
    {
        long own = ZDOMan.GetSessionID();
        SendToPeers(Stop, own);
        // During the host's own SleepStop call, a host that did not sleep has AttachStop skipped
        // for its player, so it keeps its seat.
        _keepHostSeated = !_hostSlept;
        // The finally clears the flag and the route even if the call throws.
        try { ZRoutedRpc.instance.InvokeRoutedRPC(own, Stop, System.Array.Empty<object>()); }
        finally { _keepHostSeated = false; Forget(); }
    }

    public static void Forget()
    {
        Sleepers.Clear();
        _hostSlept = false;
        Started = false;
    }

    private static void SendToPeers(string method, long own)
    {
        foreach (long uid in Sleepers)
            if (uid != own) ZRoutedRpc.instance.InvokeRoutedRPC(uid, method, System.Array.Empty<object>());
    }

    // Skips AttachStop for the host's own player while it is kept seated.
    private static bool Prefix(Player __instance)
        => !_keepHostSeated || __instance != Player.m_localPlayer;
}
