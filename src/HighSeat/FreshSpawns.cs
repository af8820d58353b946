using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HighSeat;

// Creatures the host has just spawned and owns are held for a few frames, then
// settled once: if exactly one player other than the host is near, that player
// is given the creature.
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Update))]
internal static class FreshSpawns
{
    // How many frames a fresh spawn is held before it is settled.
    public const int HoldFrames = 3;

    private struct Fresh
    {
        public ZDOID Id;
        public int Frame;
    }

    private static readonly List<Fresh> Queue = [];

    // The pending half of the queue, by ID, so asking about an object is cheap.
    private static readonly HashSet<ZDOID> Queued = [];

    // True while this object is still waiting to be settled.
    public static bool Pending(ZDOID id) => Queue.Count > 0 && Queued.Contains(id);

    // Queues a creature that the host owns at the moment it is set up.
    public static void Note(BaseAI ai)
    {
        // This gate also applies in Postfix, which empties the queue once ServerRun.Active turns
        // false, so nothing queued here outlives the game world.
        if (!ServerRun.Active || ZNetView.m_useInitZDO || ZNetView.m_ghostInit) return;

        ZDO zdo = ai.m_nview != null ? ai.m_nview.GetZDO() : null;
        // Queued.Add fails for an ID already waiting, so an object noted twice is queued only
        // once.
        if (zdo != null && zdo.IsOwner() && Queued.Add(zdo.m_uid))
            Queue.Add(new Fresh { Id = zdo.m_uid, Frame = Time.frameCount });
    }

    // Runs after ZNetScene.Update.
    private static void Postfix()
    {
        if (Queue.Count == 0) return;
        if (!ServerRun.Active) { Forget(); return; }     // no game world any more

        // With HoldFrames 3, an entry noted at frame 100 is kept while 100 > frameCount - 3 and is
        // settled at frame 103.
        int settled = Time.frameCount - HoldFrames;
        int keep = 0;
        for (int i = 0; i < Queue.Count; i++)
        {
            // Kept entries are compacted forward in order, and the RemoveRange below trims the
            // leftover tail without allocating.
            if (Queue[i].Frame > settled) Queue[keep++] = Queue[i];
            else { Queued.Remove(Queue[i].Id); Settle(Queue[i].Id); }
        }
        Queue.RemoveRange(keep, Queue.Count - keep);
    }

    private static void Forget() { Queue.Clear(); Queued.Clear(); }

    private static void Settle(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        if (zdo == null || !zdo.IsOwner()) return;      // gone, or already handed on

        // Exactly one player near, and not the host: hand it to them.
        long single;
        // With a count of 1, single is that one player.
        if (NearPlayers.CountLive(zdo.GetPosition(), out single) == 1
            && single != ZDOMan.GetSessionID())
            Handover.Give(zdo, single);
    }
}
