/*
 * Precomputes, for each simulation distance, a square grid of zone offsets marked Out, Distant or
 * Near, so a zone's reach is one array read. For caches shapes in a list searched linearly and
 * builds a new one on first sight; Decide fills every cell once in the constructor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HighSeat
{
    /// <summary>Which zones a distance covers, precomputed once per distance.</summary>
    internal sealed class AreaShape
    {
        /// <summary>
        /// The values are ordered Out &lt; Distant &lt; Near, and callers compare them to tell
        /// whether a zone's reach rose.
        /// </summary>
        public const byte Out = 0;
        public const byte Distant = 1;
        public const byte Near = 2;

        private static readonly List<AreaShape> Known = new List<AreaShape>();

        public readonly SimulationDistance Sim;
        public readonly int Radius;
        private readonly int _width;
        private readonly byte[] _levels;

        private AreaShape(SimulationDistance sim)
        {
            Sim = sim;
            // Radius is the larger of the two distances and never negative; near 2 and total 4
            // give a 9 by 9 grid.
            Radius = Math.Max(0, Math.Max(sim.NearSimulationDistance, sim.TotalSimulationDistance));
            _width = 2 * Radius + 1;
            _levels = new byte[_width * _width];
            for (int dy = -Radius; dy <= Radius; dy++)
                for (int dx = -Radius; dx <= Radius; dx++)
                    _levels[(dy + Radius) * _width + dx + Radius] = Decide(sim, dx, dy);
        }

        public static AreaShape For(SimulationDistance sim)
        {
            foreach (AreaShape shape in Known)
                if (shape.Sim.Equals(sim)) return shape;
            var made = new AreaShape(sim);
            Known.Add(made);
            return made;   // one per simulation distance ever seen
        }

        public byte At(int dx,int dy)
        {
            if (dx < -Radius || dx > Radius || dy < -Radius || dy > Radius) return Out;
            return _levels[(dy + Radius) * _width + dx + Radius];
        }

        private static byte Decide(SimulationDistance sim,int dx,int dy)
        {
            // Distance is the square ring around the centre, so offset (3, -1) lies on ring 3.
            int dist = Math.Max(Math.Abs(dx), Math.Abs(dy));
            int near = sim.NearSimulationDistance;
            int total = sim.TotalSimulationDistance;

            // The centre zone is always Near; classic shapes use the ring alone, the others also
            // ask the zone system.
            if (dist == 0 || (dist <= near && (sim.IsClassic || Within(dx, dy, near, false))))
                return Near;

            // Classic distant reach starts past the near ring, so near 2 and total 4 make rings 3
            // and 4 Distant; otherwise any ring from 1 qualifies once the Near test failed.
            int start = sim.IsClassic ? near + 1 : 1;
            if (dist >= start && dist <= total && (sim.IsClassic || Within(dx, dy, total, true)))
                return Distant;

            return Out;
        }

        private static bool Within(int dx,int dy,int radius,bool ghostZone) =>
            ZoneSystem.instance.ZonesWithinRadius(new Vector2s(0, 0), new Vector2s(dx, dy), radius, ghostZone);
    }
}
