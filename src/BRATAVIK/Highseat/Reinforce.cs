using HarmonyLib;
using UnityEngine;

namespace BRATAVIK.Highseat
{
    // Pieces placed while Reinforce is active ignore stability and take no
    // damage.
    //
    // The mark is a ZDO flag rather than an in-memory set: it survives
    // log-out and relogging, and it syncs to every instance that sees the
    // piece.
    //
    // m_nview is read through a cached FieldRef; if the field cannot be
    // found, the component is looked up instead.
    internal static class Reinforce
    {
        private const string ZdoKey = "hs_reinforced";

        internal static bool Active;

        internal static void Toggle()
        {
            Active = !Active;
            HighseatPlugin.Log.LogInfo("Reinforce " + (Active ? "ON" : "OFF") + ": new pieces "
                + (Active ? "will" : "will not") + " ignore stability and damage.");
        }

        /// <summary>
        /// Built once when the class is first used; null means every later lookup uses
        /// GetComponent.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, ZNetView> NviewRef = BuildNviewRef();

        private static AccessTools.FieldRef<WearNTear, ZNetView> BuildNviewRef()
        {
            try
            {
                return AccessTools.FieldRefAccess<WearNTear, ZNetView>("m_nview");
            }
            catch
            {
                HighseatPlugin.Log.LogWarning("WearNTear.m_nview not found; Reinforce will fall back to GetComponent.");
                return null;
            }
        }

        private static ZNetView Nview(WearNTear wnt)
        {
            // The GetComponent fallback is slower but gets the same ZNetView when the field is
            // missing.
            return NviewRef == null ? wnt.GetComponent<ZNetView>() : NviewRef(wnt);
        }

        internal static bool IsReinforced(WearNTear wnt)
        {
            if (wnt == null)
            {
                return false;
            }
            try
            {
                ZNetView nview = Nview(wnt);
                if (nview == null || !nview.IsValid())
                {
                    return false;
                }
                ZDO zdo = nview.GetZDO();
                // The flag is read from the ZDO, so a piece counts as reinforced on any client
                // that holds the ZDO, whoever placed it.
                return zdo != null && zdo.GetBool(ZdoKey, false);
            }
            catch
            {
                return false;
            }
        }

        internal static bool Mark(WearNTear wnt)
        {
            try
            {
                ZNetView nview = Nview(wnt);
                if (nview == null || !nview.IsValid())
                {
                    return false;
                }
                ZDO zdo = nview.GetZDO();
                if (zdo == null)
                {
                    return false;
                }
                // Mark returns false without throwing when the view or ZDO is not there yet; the
                // piece then stays unreinforced.
                zdo.Set(ZdoKey, true);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    // Marks each piece as it is placed while Reinforce is active.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.OnPlaced))]
    internal static class WearNTear_OnPlaced_Patch
    {
        private static void Postfix(WearNTear __instance)
        {
            // Pieces are marked only at placement; toggling Reinforce later does not change pieces
            // already built.
            if (!Reinforce.Active || !HighseatPlugin.Enabled.Value)
            {
                return;
            }
            Reinforce.Mark(__instance);
        }
    }

    // Reinforced pieces skip UpdateWear entirely. With NoWeatherDamage on,
    // weather wear is held off for the call and restored afterwards.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
    internal static class WearNTear_UpdateWear_Patch
    {
        private static bool Prefix(WearNTear __instance, float time, out bool __state)
        {
            // The immunity flag is saved before any early return, so the postfix always gets a
            // value to restore, even when the prefix skips the original.
            __state = __instance != null && __instance.m_snowDamageImmune;
            if (!HighseatPlugin.Enabled.Value)
            {
                return true;
            }
            if (Reinforce.IsReinforced(__instance))
            {
                // Skipping UpdateWear also skips its support checks, so reinforced pieces do not
                // collapse.
                return false;
            }
            if (HighseatPlugin.NoWeatherDamage.Value)
            {
                __state = WeatherWear.HoldOff(__instance, time);
            }
            return true;
        }

        private static void Postfix(WearNTear __instance, bool __state)
        {
            // Postfixes still run when the prefix returns false; restoring the saved flag here
            // puts back the value read before the call.
            WeatherWear.Restore(__instance, __state);
        }
    }

    // Reinforced pieces refuse all damage.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
    internal static class WearNTear_ApplyDamage_Patch
    {
        private static bool Prefix(WearNTear __instance, ref bool __result)
        {
            if (!HighseatPlugin.Enabled.Value || !Reinforce.IsReinforced(__instance))
            {
                return true;
            }
            // Returning false with a false result tells callers that no damage was applied.
            __result = false;
            return false;
        }
    }

}
