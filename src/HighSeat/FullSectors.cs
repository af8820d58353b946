using UnityEngine;

namespace HighSeat;

// Sectors held as loaded: those marked around players in a company and around
// shared creatures, for a while after each mark, and sectors that were held
// moments ago, which are let go only a few per tick.
internal static class FullSectors
{
    // How long a mark keeps a sector held.
    public const float HoldSeconds = 20f;

    // How many recently held sectors may be let go per tick.
    public const int DropsPerTick = 1;

    // How many zones around each player in a company are marked.
    public const int CompanyReach = 2;

    // How recently a sector must have been held to still be let go gradually.
    private const float StillLoadedSeconds = 0.5f;

    private const int Width = 512;                      // sectors per axis

    /// <summary>
    /// Both arrays are indexed directly by sector index and have 512 × 512 = 262,144 slots.
    /// </summary>
    private static readonly float[] Until = new float[Width * Width];
    private static readonly float[] LoadedAt = new float[Width * Width];
    private static int _drops;                          // this tick's drop budget

    /// <summary>
    /// This is 2 or 3 zones, depending on the simulation distance.
    /// </summary>
    public static int CompanyZones(SimulationDistance sim) =>
        NearPlayers.Reach(sim) + 1;

    // One call per tick, before any object is decided.
    public static void NewTick() => _drops = DropsPerTick;

    public static void MarkAround(Vector2s zone, int radius, float now)
    {
        // A mark made at now = 100 holds the sector until 120, and a later mark extends it.
        float until = now + HoldSeconds;
        for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                uint sector = ZoneSystem.SectorToIndex(zone.x + dx, zone.y + dy).Sector;
                if (sector != 0) Until[sector] = until;
            }
    }

    // True while the sector is marked, or was held moments ago and this tick's
    // drop budget is already spent.
    public static bool IsFull(uint index, float now)
    {
        // Refreshing LoadedAt while held means the sector counts as just loaded once its mark
        // lapses.
        if (Until[index] > now) { LoadedAt[index] = now; return true; }
        if (now - LoadedAt[index] > StillLoadedSeconds) return false;  // settled and empty
        // With DropsPerTick 1, at most one recently held sector is released per tick. The others
        // keep holding and wait for later ticks.
        if (_drops <= 0) { LoadedAt[index] = now; return true; }       // no budget left: hold
        _drops--;
        // MinValue puts the sector past StillLoadedSeconds, so later calls return false above
        // without spending budget.
        LoadedAt[index] = float.MinValue;                              // let go from now on
        return false;
    }
}
