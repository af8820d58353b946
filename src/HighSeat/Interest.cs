/*
 * Keeps a list per sector of which players watch it and whether at Near reach, so a change in a
 * sector reaches only its watchers. Update compares a player's zone and simulation distance with
 * the stamps kept on PeerSync. On a change, Leave re-levels or drops the old area's sectors, Enter
 * adds newly covered ones and queues a FullCheck walk where the reach rose, and only then are the
 * stamps replaced. Reset must size the grid before use, and emptied lists are pooled in Spare for
 * reuse.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HighSeat
{
    /// <summary>Which watchers' zones each sector lies in, and at what reach.</summary>
    internal static class Interest
    {
        /// <summary>
        /// Near is true for Near reach and false for Distant; Out sectors have no entry.
        /// </summary>
        public struct Watch { public PeerSync Peer; public bool Near; }

        /// <summary>A list per sector anyone watches, null where nobody does.</summary>
        private static List<Watch>[] _bySector = new List<Watch>[0];
        /// <summary>
        /// Lists emptied by Unwatch, reused by AddWatch so sector lists are not reallocated as
        /// players move.
        /// </summary>
        private static readonly Stack<List<Watch>> Spare = new Stack<List<Watch>>();

        /// <summary>Sizes the grid to the world's sectors.</summary>
        public static void Reset(ZDOMan man)
        {
            // Sized to the manager's sector array; any Set outside it is ignored.
            _bySector = new List<Watch>[man.m_objectsBySector.Length];
            Spare.Clear();
        }

        public static void Clear()
        {
            // An empty grid makes every At return null and every Set do nothing.
            _bySector = new List<Watch>[0];
            Spare.Clear();
        }

        /// <summary>
        /// Out-of-range sectors have no watchers.
        /// </summary>
        public static List<Watch> At(uint sector) => sector >= _bySector.Length ? null : _bySector[sector];

        /// <summary>Keep a player's zone stamps and the watch lists in step with their area.</summary>
        public static void Update(ZDOMan man,PeerSync ps)
        {
            var peer = ps.Peer.m_peer;
            Vector2s zone = ZoneSystem.GetZone(peer.GetRefPos());
            SimulationDistance sim = peer.m_simulationDistance;
            // Nothing changes while the zone and simulation distance still match the stamps.
            if (ps.HasArea && zone == ps.Zone && sim.Equals(ps.Shape.Sim)) return;

            AreaShape shape = AreaShape.For(sim);
            // Leave and Enter both read the old ps.Zone and ps.Shape, so the stamps are replaced
            // only after both have run.
            if (ps.HasArea) Leave(ps, zone, shape);
            Enter(man, ps, zone, shape);
            ps.Zone = zone;
            ps.Shape = shape;
            ps.HasArea = true;
        }

        public static void Remove(PeerSync ps)
        {
            if (!ps.HasArea) return;
            int radius = ps.Shape.Radius;
            for (int dy = -radius; dy <= radius; dy++)
                for (int dx = -radius; dx <= radius; dx++)
                    if (ps.Shape.At(dx, dy) != AreaShape.Out) Set(ps.Zone.x + dx, ps.Zone.y + dy, ps, AreaShape.Out);
            ps.HasArea = false;
        }

        /// <summary>Update or drop the old area's sectors whose level changed.</summary>
        private static void Leave(PeerSync ps,Vector2s zone,AreaShape shape)
        {
            int radius = ps.Shape.Radius;
            for (int dy = -radius; dy <= radius; dy++)
                for (int dx = -radius; dx <= radius; dx++)
                {
                    byte old = ps.Shape.At(dx, dy);
                    int x = ps.Zone.x + dx;
                    int y = ps.Zone.y + dy;
                    // now is the old sector's level seen from the new centre; moving one zone east
                    // with radius 4, old offset dx = -4 becomes -5, which is Out, so that watch is
                    // removed.
                    byte now = shape.At(x - zone.x, y - zone.y);
                    if (old != AreaShape.Out && now != old) Set(x, y, ps, now);
                }
        }

        private static void Enter(ZDOMan man,PeerSync ps,Vector2s zone,AreaShape shape)
        {
            int radius = shape.Radius;
            for (int dy = -radius; dy <= radius; dy++)
                for (int dx = -radius; dx <= radius; dx++)
                {
                    byte now = shape.At(dx, dy);
                    int x = zone.x + dx;
                    int y = zone.y + dy;
                    // Sectors covered before keep the entry Leave gave them; only those that were
                    // Out get a new one.
                    byte old = ps.HasArea ? ps.Shape.At(x - ps.Zone.x, y - ps.Zone.y) : AreaShape.Out;
                    if (now != AreaShape.Out && old == AreaShape.Out) Set(x, y, ps, now);
                    // Raising relies on Near > Distant > Out, so a sector going from Distant to
                    // Near also queues a near walk.
                    if (now > old && OnGrid(x, y)) FullCheck.Sector(ps, x, y, now == AreaShape.Near);   // raised sectors queue a walk
                }
        }

        /// <summary>
        /// Uses the same bounds as Set, so walks are queued only for sectors that can hold
        /// watchers.
        /// </summary>
        private static bool OnGrid(int x,int y)
        {
            uint sector = ZoneSystem.SectorToIndex(x, y).Sector;
            return sector != 0 && sector < _bySector.Length;
        }

        private static void Set(int x,int y,PeerSync ps,byte level)
        {
            uint sector = ZoneSystem.SectorToIndex(x, y).Sector;
            // Sector 0 and indexes beyond the grid are treated as off-grid and skipped.
            if (sector == 0 || sector >= _bySector.Length) return;
            var watchers = _bySector[sector];
            int at = watchers == null ? -1 : IndexOf(watchers, ps);

            if (level == AreaShape.Out) { Unwatch(sector, watchers, at); return; }

            var watch = new Watch { Peer = ps, Near = level == AreaShape.Near };
            // A watcher already listed has its reach overwritten in place, keeping one entry per
            // player.
            if (at >= 0) { watchers[at] = watch; return; }
            AddWatch(sector, watch);
        }

        /// <summary>Put a watcher into a sector's list, whose peer is confirmed absent by the IndexOf in Set.</summary>
        private static void AddWatch(uint sector,Watch watch)
        {
            var watchers = _bySector[sector];
            if (watchers == null)
            {
                watchers = Spare.Count > 0 ? Spare.Pop() : new List<Watch>();
                _bySector[sector] = watchers;
            }
            watchers.Add(watch);
        }

        private static void Unwatch(uint sector,List<Watch> list,int at)
        {
            if (at < 0) return;
            // Swaps the last entry into the gap before removing it, so removal is constant time
            // and list order is not kept.
            int last = list.Count - 1;
            list[at] = list[last];      // a sector holds few watchers
            list.RemoveAt(last);
            // An emptied list goes back to Spare and its slot becomes null, so At reports no
            // watchers there.
            if (list.Count == 0) { _bySector[sector] = null; Spare.Push(list); }
        }

        private static int IndexOf(List<Watch> list,PeerSync ps)
        {
            for (int k = 0; k < list.Count; k++)
                if (ReferenceEquals(list[k].Peer, ps)) return k;
            return -1;
        }
    }
}
