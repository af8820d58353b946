using HarmonyLib;

namespace HighSeat;

// Awake runs on both machines, so it is the one place that catches every creature.
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Awake))]
internal static class CreatureWake {
    private static void Postfix(BaseAI __instance) {
        // Creatures that awake while ServerRun is inactive are never recorded here.
        if (!ServerRun.Active) return;
        AlwaysAnimate.OnWake(__instance);
        FreshSpawns.Note(__instance);
    }
}
