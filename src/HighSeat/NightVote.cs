namespace HighSeat;

// Night skip by vote: more than half of the players ready to sleep moves everyone to morning at
// once. Ready means already in a bed, or having typed !sleep within the last minute.
[HarmonyLib.HarmonyPatch(typeof(Game), nameof(Game.UpdateSleeping))]
internal static class NightVote
{
    private const double SleepGapSeconds = 10.0;

    private static readonly System.Collections.Generic.List<long> InBed =
        new System.Collections.Generic.List<long>();

    private static int _players, _yes;
    private static bool _failed;

    private static bool Prefix(Game __instance)
    {
        // On a client, or when this vote does not own the step, the game's own method runs.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || !Ours(__instance)) return true;
        try { Tick(__instance); return false; }
        catch (System.Exception e) { Fail(e); return true; }
    }

    // A sleep this vote started is ended here; otherwise the vote runs when it is enabled, and
    // the game's own method runs in every other case.
    private static bool Ours(Game game)
    {
        // While sleeping, only a sleep this vote started is handled here; any other sleep goes to
        // the game's method.
        if (game.m_sleeping) return SleepRoute.Started;
        // The route was still marked as started while nobody sleeps, so it is cleared before a new
        // vote.
        if (SleepRoute.Started) SleepRoute.Forget();     // the vote ended without a wake-up
        return Settings.NightSkipVote.Value;
    }

    private static void Tick(Game game)
    {
        // Spoken votes older than the vote time are dropped on every tick.
        SleepWord.Forget(UnityEngine.Time.unscaledTime);
        if (game.m_sleeping) { Wake(game); return; }
        if (!CanSkip(game)) { VoteNews.Quiet(); return; }

        // With 4 players, 3 ready skip the night and 2 do not; a lone ready player skips alone.
        Count();
        // At exactly half the vote is still open.
        if (_yes * 2 > _players) Skip(game);
        else VoteNews.Progress(_yes, _players);
    }

    // Ends the sleep once the time skip and any cutscene on the host are over.
    private static void Wake(Game game)
    {
        if (EnvMan.instance.IsTimeSkipping() || CutscenePlaying()) return;
        // Setting the last sleep time makes CanSkip wait SleepGapSeconds, 10 seconds of network
        // time, before another vote.
        game.m_lastSleepTime = ZNet.instance.GetTimeSeconds();
        game.m_sleeping = false;
        SleepRoute.End();
    }

    private static bool CanSkip(Game game)
    {
        // A vote is open only in the afternoon or at night, and not while a time skip is already
        // running.
        if (EnvMan.instance.IsTimeSkipping() || (!EnvMan.IsAfternoon() && !EnvMan.IsNight())) return false;
        return ZNet.instance.GetTimeSeconds() - game.m_lastSleepTime >= SleepGapSeconds;
    }

    private static bool CutscenePlaying() => !ZNet.instance.IsDedicated() && HostCutscene();

    /// <summary>
    /// Kept out of line, so CinematicsManager is only resolved when this is called, which never
    /// happens on a dedicated server.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool HostCutscene()
    {
        return CinematicsManager.IsPlaying();
    }

    private static void Count()
    {
        InBed.Clear();
        _players = 0;
        _yes = 0;
        float now = UnityEngine.Time.unscaledTime;
        ZNet net = ZNet.instance;
        // The host counts through its own session ID; peers count only once ready.
        Add(ZDOMan.GetSessionID(), net.LocalPlayerCharacterID, now);
        foreach (ZNetPeer peer in net.GetPeers())
            if (peer.IsReady()) Add(peer.m_uid, peer.m_characterID, now);
    }

    private static void Add(long uid, ZDOID character, float now)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(character);
        if (zdo == null) return;                        // no character yet
        _players++;
        bool bed = zdo.GetBool(ZDOVars.s_inBed, false);
        if (bed) InBed.Add(uid);
        if (bed || SleepWord.SaidWithin(uid, now)) _yes++;
    }

    private static void Skip(Game game)
    {
        bool allAbed = InBed.Count == _players;
        EnvMan.instance.SkipToMorning();
        game.m_sleeping = true;
        SleepRoute.Begin(InBed);
        // Spoken votes are cleared, so the next night needs new ones.
        SleepWord.Clear();
        VoteNews.Passed(_yes, _players, allAbed);
    }

    private static void Fail(System.Exception e)
    {
        // The route is dropped on every failure, even when only the first one is logged.
        SleepRoute.Forget();
        if (_failed) return;
        _failed = true;
        HighSeat.Log.LogWarning($"night skip vote failed, the game's own rule runs: {e}");
    }
}
