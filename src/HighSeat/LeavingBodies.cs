using HarmonyLib;

namespace HighSeat;

// While a server run is active, other players' bodies that this side owns are not updated.
[HarmonyPatch(typeof(Player), "LateUpdate")]
internal static class LeavingBodies
{
	private static bool Prefix(Player __instance)
	{
		if (!ServerRun.Active || __instance == Player.m_localPlayer) return true;
		ZNetView nview = __instance.m_nview;
		// Only other players' bodies this side owns skip LateUpdate; missing or invalid views run
		// it.
		return nview == null || !nview.IsValid() || !nview.IsOwner();
	}
}
