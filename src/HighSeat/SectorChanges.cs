using HarmonyLib;

namespace HighSeat;

// Marks a sector's cached split dirty whenever an object joins or leaves it.
[HarmonyPatch]
internal static class SectorChanges
{
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddToSector))]
    [HarmonyPostfix]
    private static void Added(ZoneSystem.SectorIndex sectorIndex)
    {
        // The cached split for this sector is rebuilt on its next use, reflecting the new
        // membership.
        LoneSectors.MarkDirty(sectorIndex.Sector);
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RemoveFromSector))]
    [HarmonyPostfix]
    private static void Removed(ZoneSystem.SectorIndex sectorIndex)
    {
        // This is the same for a removal: the sector's split is rebuilt when next used.
        LoneSectors.MarkDirty(sectorIndex.Sector);
    }
}
