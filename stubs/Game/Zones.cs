// Stand-in for the game's zone grid: zones of 64 m, each a sector of ZoneSystem's grid with an
// index (0 is off the grid), how far a player's area reaches (SimulationDistance: near zones
// simulated in full, distant ones for distant objects only; a classic area is square, any other
// round) and which zones lie within a radius.
using System;
using UnityEngine;

public struct SimulationDistance : IEquatable<SimulationDistance>
{
    /// <summary>The area a player has unless set otherwise: one ring of near zones, a second of distant ones.</summary>
    public static readonly SimulationDistance Classic = new SimulationDistance(1, 2, true);

    public int NearSimulationDistance;
    public int TotalSimulationDistance;
    public bool IsClassic;

    public SimulationDistance(int near, int total, bool classic)
    {
        NearSimulationDistance = near;
        TotalSimulationDistance = total;
        IsClassic = classic;
    }

    public bool Equals(SimulationDistance o) =>
        o.NearSimulationDistance == NearSimulationDistance && o.TotalSimulationDistance == TotalSimulationDistance && o.IsClassic == IsClassic;
    public override bool Equals(object o) => o is SimulationDistance s && Equals(s);
    public override int GetHashCode() => NearSimulationDistance * 31 + TotalSimulationDistance * 7 + (IsClassic ? 1 : 0);
}

public partial class ZoneSystem
{
    public const float c_ZoneSize = 64f;
    // The grid: 256 by 256 zones around the world's centre, numbered from 1 row by row.
    const int c_GridWidth = 256;
    const int c_GridHalf = c_GridWidth / 2;
    public const int c_SectorCount = c_GridWidth * c_GridWidth + 1;

    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public uint Sector;
        public SectorIndex(uint sector) { Sector = sector; }
        public bool Equals(SectorIndex o) => o.Sector == Sector;
        public override bool Equals(object o) => o is SectorIndex s && Equals(s);
        public override int GetHashCode() => (int)Sector;
        public static bool operator ==(SectorIndex a, SectorIndex b) => a.Sector == b.Sector;
        public static bool operator !=(SectorIndex a, SectorIndex b) => a.Sector != b.Sector;
    }

    public SimulationDistance m_simulationDistance = SimulationDistance.Classic;

    /// <summary>The zone a point lies in: zone (0, 0) spans -32 m to 32 m.</summary>
    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((int)Math.Floor(point.x / c_ZoneSize + 0.5f), (int)Math.Floor(point.z / c_ZoneSize + 0.5f));

    public static SectorIndex SectorToIndex(Vector2s zone) => SectorToIndex(zone.x, zone.y);

    public static SectorIndex SectorToIndex(int x, int y)
    {
        if (x < -c_GridHalf || x >= c_GridHalf || y < -c_GridHalf || y >= c_GridHalf) return new SectorIndex(0u);
        return new SectorIndex((uint)((y + c_GridHalf) * c_GridWidth + x + c_GridHalf + 1));
    }

    /// <summary>The zone of a sector index; index 0, off the grid, gives a zone just outside it.</summary>
    public static Vector2s IndexToSector(uint index)
    {
        if (index == 0u || index >= c_SectorCount) return new Vector2s(-c_GridHalf - 1, -c_GridHalf - 1);
        int at = (int)index - 1;
        return new Vector2s(at % c_GridWidth - c_GridHalf, at / c_GridWidth - c_GridHalf);
    }

    /// <summary>Whether a zone lies within a round radius of a centre; a ghost zone counts half a zone further.</summary>
    public bool ZonesWithinRadius(Vector2s centre, Vector2s zone, int radius, bool ghostZone)
    {
        float reach = ghostZone ? radius + 0.5f : radius;
        int dx = zone.x - centre.x, dy = zone.y - centre.y;
        return dx * dx + dy * dy <= reach * reach;
    }
}

public partial class ZNetPeer
{
    public SimulationDistance m_simulationDistance = SimulationDistance.Classic;
}
