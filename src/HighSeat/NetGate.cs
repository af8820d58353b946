using System.Threading;

namespace HighSeat;

// Turns the sends off when the game's own code these patches stand in for does not pass the
// send checks, and turns them back on when it does. The checks run every few seconds.
[HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
internal static class NetGate
{
    public enum Feature { Direct, Broadcast, Nested }

    private const float CheckSeconds = 5f;

    private static readonly string[] Names =
        { "sends straight to Steam", "broadcasts written once", "nested packages without a copy" };
    /// <summary>
    /// Every path is off until the first check passes.
    /// </summary>
    private static readonly bool[] On = { false, false, false };
    private static readonly bool[] Failed = { false, false, false };
    private static readonly string[] Said = { null, null, null };

    private static ZNet _session, _broken;
    private static float _nextCheck;
    private static int _mainThread = -1;

    /// <summary>
    /// Comparing with the session instance means flags left from an earlier ZNet do nothing before
    /// the new one's first tick.
    /// </summary>
    public static bool Direct => On[(int)Feature.Direct] && ReferenceEquals(ZNet.instance, _session);
    public static bool Nested => On[(int)Feature.Nested] && ReferenceEquals(ZNet.instance, _session);

    // Only on the thread the session started on.
    public static bool Broadcast => On[(int)Feature.Broadcast] && ReferenceEquals(ZNet.instance, _session)
                                 && Thread.CurrentThread.ManagedThreadId == _mainThread;

    private static void Postfix(ZNet __instance)
    {
        // Once a tick throws for this ZNet, the gate stays off until a new ZNet instance appears.
        if (ReferenceEquals(__instance, _broken)) return;
        try { Tick(__instance); }
        catch (System.Exception e)
        {
            _broken = __instance;
            System.Array.Clear(On, 0, On.Length);
            Log($"the send checks failed, so the game's own code sends for the rest of this session: {e}");
        }
    }

    // A failure turns the path off for the rest of this session and is logged once.
    public static void Fail(Feature feature, System.Exception e)
    {
        int id = (int)feature;
        // On is cleared on every failure, while Failed makes the log appear only once.
        On[id] = false;
        if (Failed[id]) return;
        Failed[id] = true;
        Log($"{Names[id]} failed, so the game's own code sends for the rest of this session: {e}");
    }

    private static void Tick(ZNet net)
    {
        if (!ReferenceEquals(net, _session)) Begin(net);
        // On a client, or with the setting off, every path is forced off on each update and no
        // checks run.
        if (!net.IsServer() || !Settings.BigServerSync.Value) { System.Array.Clear(On, 0, On.Length); return; }
        float now = UnityEngine.Time.unscaledTime;
        if (now < _nextCheck) return;
        // The checks run at most every 5 seconds of unscaled time.
        _nextCheck = now + CheckSeconds;

        Decide(Feature.Direct, SendChecks.Direct());
        Decide(Feature.Broadcast, SendChecks.Broadcast());
        Decide(Feature.Nested, SendChecks.Nested());
    }

    private static void Begin(ZNet net)
    {
        _session = net;
        _mainThread = Thread.CurrentThread.ManagedThreadId;
        _nextCheck = 0f;
        System.Array.Clear(On, 0, On.Length);
        System.Array.Clear(Failed, 0, Failed.Length);   // a new session is a new chance after a failure
        System.Array.Clear(Said, 0, Said.Length);
    }

    // Logs only when an answer changes.
    private static void Decide(Feature feature, string against)
    {
        int id = (int)feature;
        // A failed path stays off until Begin clears Failed for a new session.
        if (Failed[id]) { On[id] = false; return; }
        string text = against ?? "on";
        if (text != Said[id])
        {
            Said[id] = text;
            HighSeat.Log.LogInfo(against == null ? Names[id] + ": on" : Names[id] + ": left to the game, " + against);
        }
        On[id] = against == null;
    }

    // A logger that throws must not break the game's update.
    private static void Log(string text)
    {
        try { HighSeat.Log.LogError(text); }
        catch (System.Exception) { }
    }
}
