/*
 * Harmony patches that report ZDO changes to Changes while it is recording: dirty sectors,
 * received data and owner sets go to the normal set, while owner changes on ZDOs with data and
 * sector invalidations go to the urgent one.
 */
using HarmonyLib;

namespace HighSeat
{
    /// <summary>Everywhere the game changes a ZDO, noted for the watching players.</summary>
    internal static class ChangeHooks
    {
        [HarmonyPatch(typeof(ZDOMan), "SetDirtySector")]
        private static class ChangedHere
        {
            private static void Postfix(ZDO zdo) { if (Changes.Recording) Changes.Record(zdo.m_uid); }
        }

        [HarmonyPatch(typeof(ZDO), "Deserialize")]   // data arriving from outside
        private static class Received
        {
            private static void Postfix(ZDO __instance) { if (Changes.Recording) Changes.Record(__instance.m_uid); }
        }

        /// <summary>
        /// The prefix runs before the owner is set, so uid differing from GetOwner is a real
        /// change; ZDOs at data revision 0 are not reported urgent.
        /// </summary>
        [HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
        private static class OwnerSet
        {
            // a change of owner releases the holds at once
            private static void Prefix(ZDO __instance, long uid)
            { if (Changes.Recording && __instance.DataRevision > 0 && uid != __instance.GetOwner()) Changes.RecordUrgent(__instance.m_uid); }

            /// <summary>
            /// The postfix records every owner set in the normal set, whether or not the owner
            /// changed.
            /// </summary>
            private static void Postfix(ZDO __instance) { if (Changes.Recording) Changes.Record(__instance.m_uid); }
        }

        [HarmonyPatch(typeof(ZDOMan), "ZDOSectorInvalidated")]
        private static class SectorChanged
        {
            private static void Postfix(ZDO zdo) { if (Changes.Recording) Changes.RecordUrgent(zdo.m_uid); }
        }
    }
}
