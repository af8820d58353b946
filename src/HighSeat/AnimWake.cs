/*
 * Wakes a creature's animation the moment it starts an attack or takes damage, instead of waiting
 * for the timed sweep to reach it.
 */
using HarmonyLib;
using UnityEngine;

namespace HighSeat;

// A creature takes up to CheckSeconds noticing a fight.
internal static class AnimWake {
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class AttackBegins {
        private static void Prefix(Humanoid __instance) => AlwaysAnimate.Wake(__instance);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    private static class DamageTaken {
        private static void Postfix(Character __instance) => AlwaysAnimate.Wake(__instance);
    }
}
