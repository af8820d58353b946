using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace HighSeat
{
    /// <summary>
    /// Queued walks of zones that entered a player's area, finding the objects to send there.
    /// </summary>
    internal static class FullCheck
    {
        private const float NetSeconds = 8f;   // full check of one player, for absences the edge stream missed

        private struct Look { public PeerSync Peer; public int X; public int Y; public bool Near; }

        /// <summary>
        /// One queue shared by all players, walked first in, first out.
        /// </summary>
        private static readonly Queue<Look> Queued = new Queue<Look>();
        private static readonly List<ZDO> Objects = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();

        public static void Clear()
        {
            Queued.Clear();
            Objects.Clear();
            Visited.Clear();
        }

        /// <summary>Queue a zone to walk for a player.</summary>
        public static void Sector(PeerSync ps,int x,int y,bool near)
        {
            Queued.Enqueue(new Look { Peer = ps, X = x, Y = y, Near = near });
        }

        /// <summary>Walks queued zones until <paramref name="until"/> ticks are spent.</summary>
        public static void Run(ZDOMan man,Stopwatch clock,long until)
        {
            // The clock is checked before each walk, so a single walk may run past until.
            while (Queued.Count > 0 && clock.ElapsedTicks < until)
            {
                var look = Queued.Dequeue();
                if (!look.Peer.Gone) Walk(man, look);   // a player may have left before the turn came
            }
        }

        /// <summary>Finds the zone's objects the way the game does and queues those new to the player.</summary>
        private static void Walk(ZDOMan man,Look look)
        {
            Objects.Clear();
            // Cleared per walk so each walk sees the whole zone.
            Visited.Clear();
            var at = new Vector2s(look.X, look.Y);
            // Near zones use the game's near search, others its distant one.
            if (look.Near) man.FindObjects(at, Objects, Visited);
            else man.FindDistantObjects(at, Objects, Visited);
            foreach (var zdo in Objects)
                if (look.Peer.Peer.ShouldSend(zdo)) look.Peer.Pending.Add(zdo.m_uid);   // exactly what is new to this player
            Objects.Clear();
        }

        /// <summary>
        /// The safety net: players with area entered but not fully walked redo their whole area
        /// once every few seconds, for absences the edge stream missed.
        /// </summary>
        public static void SafetyNet(List<PeerSync> peers, float now)
        {
            // one peer per call, rotating
            for (int k = 0; k < peers.Count; k++)
            {
                // _cursor persists, so each call resumes after the last peer checked. With no
                // peers the loop does not run, so there is no modulo by zero.
                _cursor = (_cursor + 1) % peers.Count;
                var ps = peers[_cursor];
                // Skips players with no area, one checked within the last 8 seconds, or one still
                // draining a backlog.
                if (!ps.HasArea || now - ps.LastFullCheck < NetSeconds || Backlog.Left(ps) > 0) continue;
                ps.LastFullCheck = now;
                QueueArea(ps);
                return;
            }
        }

        private static int _cursor;   // last peer in the rotation

        /// <summary>Everything in a peer's area, keeping each level's reach.</summary>
        private static void QueueArea(PeerSync ps)
        {
            int radius = ps.Shape.Radius;
            for (int dy = -radius; dy <= radius; dy++)
                for (int dx = -radius; dx <= radius; dx++)
                {
                    byte level = ps.Shape.At(dx, dy);
                    // Each zone keeps its own level, so distant zones are walked with the distant
                    // search.
                    if (level != AreaShape.Out) Sector(ps, ps.Zone.x + dx, ps.Zone.y + dy, level == AreaShape.Near);
                }
        }
    }
}
