using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HighSeat;

// Who owns the objects near the players while the server run is active. Each turn of an ownership
// round releases the objects near one player as the game does, except that the shared rule deals
// first with creatures, spawners and altars. The host keeps the spawners and altars it took in a
// player's area, so the creatures there are made in one place.
[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
internal static class Ownership
{
    private static readonly List<ZDO> Near = [];
    private static readonly List<ZDO> Distant = [];
    private static readonly HashSet<ZoneSystem.SectorIndex> Visited = [];

    // What the host took in this round, and in the one before.
    private static HashSet<ZDOID> _taken = [];
    private static HashSet<ZDOID> _tookBefore = [];

    // The world whose release failed; the game's own release runs there from then on.
    private static ZDOMan _failedIn;

    // First call of a round, before any turn.
    public static void BeginRound()
    {
        (_taken, _tookBefore) = (_tookBefore, _taken);
        _taken.Clear();
        SharedRule.BeginPass();
    }

    // The ordinary claim for what is not a creature: in the turn's area the host takes it; outside,
    // it keeps what it took this round or the last, so an object on the edge of one player's area
    // and inside another's does not change hands every round. True when dealt with here.
    public static bool Claim(ZDO zdo, long server, bool take)
    {
        if (take)
        {
            if (zdo.GetOwner() != server) Handover.Take(zdo, server);
            _taken.Add(zdo.m_uid);
            return true;
        }
        return zdo.GetOwner() == server && (_taken.Contains(zdo.m_uid) || _tookBefore.Contains(zdo.m_uid));
    }

    // Returning false skips the game's release; after an exception the game's own runs instead.
    private static bool Prefix(ZDOMan __instance, Vector3 refPosition, long uid)
    {
        if (!ServerRun.Active || __instance == _failedIn) return true;
        try
        {
            Release(__instance, refPosition, uid);
            return false;
        }
        catch (System.Exception e)
        {
            _failedIn = __instance;
            Log.LogWarning($"the server run's ownership failed, so the game's own release runs for the rest of this session: {e}");
            return true;
        }
        finally
        {
            Near.Clear();
        }
    }

    // The game's turn: what the player owns outside its near area goes back to nobody, and what
    // nobody near owns inside it becomes the player's.
    private static void Release(ZDOMan man, Vector3 refPosition, long uid)
    {
        Vector2s zone = ZoneSystem.GetZone(refPosition);
        long server = ZDOMan.GetSessionID();
        // The near area and one ring more, as the game looks.
        int reach = ZoneSystem.instance.m_simulationDistance.NearSimulationDistance + 1;
        Distant.Clear();
        Visited.Clear();
        man.FindSectorObjects(zone, new SimulationDistance(reach, reach, true), Near, Distant, Visited);
        foreach (ZDO zdo in Near)
        {
            if (!zdo.Persistent) continue;
            bool inArea = ZNetScene.InActiveArea(zdo.GetPosition(), zone);
            if (SharedRule.Decide(zdo, uid, server, inArea)) continue;
            if (zdo.GetOwner() == uid)
            {
                if (!inArea) zdo.SetOwner(0L);
            }
            else if (inArea && (!zdo.HasOwner() || !man.IsInPeerActiveArea(zdo.GetPosition(), zdo.GetOwner())))
            {
                zdo.SetOwner(uid);
            }
        }
    }
}
