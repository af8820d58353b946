using System.Collections.Generic;
using UnityEngine;

namespace HighSeat;

// What the host does about creatures near its players.
//
// A creature with two or more players near it is taken and kept by the host,
// and the sectors around it are held loaded. Once a single player has stood
// alone near it for long enough, it is handed to that player.
internal static class SharedRule
{
    // How long one player must stand alone near a shared creature before the
    // host hands it out.
    public const float AloneSeconds = 10f;

    /// <summary>
    /// This is kept per creature and replaced whenever a different player becomes the one standing
    /// alone.
    /// </summary>
    private struct Alone
    {
        public long Uid;                    // the one player standing near
        public float Since;                 // the first pass they stood alone
        public int Pass;                    // the last pass this was seen
    }

    private static readonly Dictionary<ZDOID, Alone> Timers = [];
    private static readonly List<ZDOID> Expired = [];

    private static readonly List<bool> InCompany = [];  // one per player
    private static int _pass = -1;

    // The time of the current pass.
    private static float _now;

    // First call of a pass, before any object is decided.
    public static void BeginPass()
    {
        // The snapshot must be built before MarkCompany and before any Decide in this pass reads
        // it.
        NearPlayers.Build();
        int lastPass = _pass;
        _pass = OwnershipRounds.Round;
        _now = Time.time;
        // Runs with the previous pass number, so a clock survives only if the previous pass
        // touched it.
        DropTimers(lastPass);
        ForgetShared();
        MarkCompany();
        AlwaysAnimate.Prune();
        LoneSectors.Forget(_now);
    }

    // True when this object was dealt with here, so the caller passes it over.
    public static bool Decide(ZDO zdo, long uid, long server, bool take)
    {
        if (!ServerRun.Is(zdo)) return false;
        // Objects that are not creatures never enter Shared or Timers.
        if (!ServerRun.IsCreature(zdo)) return Spawner(zdo, server, take);

        AlwaysAnimate.Check(zdo);

        int near = NearPlayers.CountAt(zdo.GetPosition(), out long single);
        if (zdo.GetOwner() == server)
        {
            Keep(zdo, near, single, uid);
            return true;
        }
        // Fewer than two players near, or take false, leaves the object to the caller's ordinary
        // handling.
        if (near < 2 || !take) return false;

        // The host takes ownership first, then records the creature as shared and holds the
        // sectors around it.
        Handover.Take(zdo, server);
        Shared.Add(zdo.m_uid);
        Mark(zdo);
        return true;
    }

    // Anything that is not a creature goes to the ordinary claim; altars also
    // hold the sectors around them.
    private static bool Spawner(ZDO zdo, long server, bool take)
    {
        if (ServerRun.IsAltar(zdo)) FullSectors.MarkAround(zdo.GetSector(), 1, _now);
        return Ownership.Claim(zdo, server, take);
    }

    private static void Keep(ZDO zdo, int near, long single, long uid)
    {
        // A fresh spawn is settled by FreshSpawns first.
        if (FreshSpawns.Pending(zdo.m_uid)) return;

        // The host's own player standing alone near the creature is treated like company, so the
        // host keeps it.
        if (near >= 2 || (near == 1 && single == ZDOMan.GetSessionID()))
        {
            Shared.Add(zdo.m_uid);
            Mark(zdo);
        }
        else if (!Shared.Contains(zdo.m_uid))
        {
            // This applies only to creatures never shared, and needs no timer.
            GiveAlone(zdo, near, single, uid);
        }
        else if (near == 1 && AloneLongEnough(zdo.m_uid, single) && single == uid)
        {
            // Only handed to the player who has stood alone near it long enough.
            Timers.Remove(zdo.m_uid);
            Shared.Remove(zdo.m_uid);
            Handover.Give(zdo, uid);
        }
        else
        {
            // With nobody near, the clock is not touched and is dropped at the next pass, so the
            // wait restarts.
            Mark(zdo);
        }
    }

    // A creature the host holds but never shared goes straight to the one
    // player near it.
    private static void GiveAlone(ZDO zdo, int near, long single, long uid)
    {
        // If someone other than uid is near, the creature stays with the host for now.
        if (near == 1 && single == uid) Handover.Give(zdo, uid);
    }

    private static readonly HashSet<ZDOID> Shared = [];
    private static readonly List<ZDOID> Gone = [];

    private static void Mark(ZDO zdo) => FullSectors.MarkAround(zdo.GetSector(), 1, _now);

    // The company: every player close enough to another one. The zones around
    // each member are held loaded.
    private static void MarkCompany()
    {
        FindCompany(FullSectors.CompanyZones(ZNet.instance.GetSyncedSimulationDistance()));

        for (int i = 0; i < NearPlayers.Count; i++)
            if (InCompany[i]) FullSectors.MarkAround(NearPlayers.ZoneOf(i), FullSectors.CompanyReach, _now);
    }

    // A player is in the company when another player stands within `companyZones`
    // zones of them.
    private static void FindCompany(int companyZones)
    {
        InCompany.Clear();
        // One flag per player, in snapshot order.
        for (int i = 0; i < NearPlayers.Count; i++) InCompany.Add(false);

        // Each pair is compared once, and both members join on a match.
        for (int i = 0; i < NearPlayers.Count; i++)
            for (int j = i + 1; j < NearPlayers.Count; j++)
                if (Apart(NearPlayers.ZoneOf(i), NearPlayers.ZoneOf(j)) <= companyZones)
                {
                    InCompany[i] = true;
                    InCompany[j] = true;
                }
    }

    /// <summary>
    /// Chebyshev distance in zones. For example, (0, 0) and (3, -2) are 3 apart.
    /// </summary>
    private static int Apart(Vector2s a, Vector2s b) =>
        Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y));

    // Objects gone or no longer owned by the host are no longer shared.
    private static void ForgetShared()
    {
        long session = ZDOMan.GetSessionID();
        foreach (ZDOID id in Shared)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            // IDs are collected first, since Shared cannot change while it is enumerated.
            if (zdo == null || zdo.GetOwner() != session) Gone.Add(id);
        }
        foreach (ZDOID id in Gone) Shared.Remove(id);
        Gone.Clear();
    }

    // Starts or continues the clock of one player standing alone near an object.
    private static bool AloneLongEnough(ZDOID id, long uid)
    {
        if (Timers.TryGetValue(id, out Alone alone) && alone.Uid == uid)
        {
            alone.Pass = _pass;
            Timers[id] = alone;
            // For example, Since = 100 gives true at the first pass with a time of 110 or more.
            return _now - alone.Since >= AloneSeconds;
        }
        // Starts or restarts the clock for a new player.
        Timers[id] = new Alone { Uid = uid, Since = _now, Pass = _pass };
        return false;
    }

    // Clocks not seen in the last pass are dropped.
    private static void DropTimers(int lastPass)
    {
        foreach (var entry in Timers)
            if (entry.Value.Pass != lastPass) Expired.Add(entry.Key);
        foreach (ZDOID id in Expired) Timers.Remove(id);
        Expired.Clear();
    }
}
