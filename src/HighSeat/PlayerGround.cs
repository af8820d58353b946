using System;
using System.Collections.Generic;
using HarmonyLib;

namespace HighSeat
{
    /// <summary>
    /// Keeps the ground under the players loaded on the server: the zones
    /// within the near simulation distance of each ready peer's zone.
    /// </summary>
    static class PlayerGround
    {
        private static readonly List<Vector2s> Centres =
            new List<Vector2s>();
        private static readonly HashSet<Vector2s> CentreSet =
            new HashSet<Vector2s>();
        private static readonly HashSet<Vector2s> Seen = new HashSet<Vector2s>();
        private static ZoneSystem _zones;

        /// <summary>
        /// Loads the player ground ring by ring around every centre, each
        /// zone once per call.
        /// </summary>
        public static void Keep(ZoneSystem zones)
        {
            _zones = zones;
            // The centres are rebuilt on every call, so a peer that left stops holding its zones.
            Gather();
            // Seen spans all centres, so overlapping squares load each zone once per call.
            Seen.Clear();
            int reach = zones.m_simulationDistance.NearSimulationDistance;
            // Going ring by ring across every centre loads the zones nearest each player first, so
            // the terrain allowance is spent close to players before farther out.
            for (int ring = 0; ring <= reach; ring++)
            {
                foreach (Vector2s centre in Centres)
                {
                    Ring(centre, ring, reach);
                }
            }
        }

        private static void Gather()
        {
            Centres.Clear();
            CentreSet.Clear();
            // One centre per distinct zone of a ready peer.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Players in the same zone share one centre; Centres keeps the order in which they
                // were first seen.
                Vector2s centre = ZoneSystem.GetZone(peer.GetRefPos());
                if (peer.IsReady() && CentreSet.Add(centre))
                {
                    Centres.Add(centre);
                }
            }
        }

        private static void Ring(Vector2s centre, int ring, int reach)
        {
            for (int dz = -ring; dz <= ring; dz++)
            {
                for (int dx = -ring; dx <= ring; dx++)
                {
                    // Only the square's border is kept: ring 0 is the centre alone and ring 2 has
                    // 16 zones.
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring)
                    {
                        continue;
                    }
                    Vector2s zone = new Vector2s(centre.x + dx,
                        centre.y + dz);
                    // The whole square for the classic distance, otherwise
                    // only the zones within the reach of the centre.
                    if (_zones.m_simulationDistance.IsClassic
                        || _zones.ZonesWithinRadius(centre, zone, reach,
                            false))
                    {
                        Keep(zone);
                    }
                }
            }
        }

        private static void Keep(Vector2s zone)
        {
            if (!Seen.Add(zone))
            {
                return;
            }
            if (_zones.m_zones.TryGetValue(zone, out ZoneSystem.ZoneData data))
            {
                // Setting m_ttl to 0 restarts the time-to-live of a zone that is already loaded.
                data.m_ttl = 0f;
                return;
            }
            // Creation is bounded by the terrain allowance, and charged only
            // when the zone was actually created.
            if (TerrainAsks.MayMake(zone) && _zones.PokeLocalZone(zone))
            {
                TerrainAsks.Made();
            }
        }
    }
}
