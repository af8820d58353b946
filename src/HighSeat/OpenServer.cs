using HarmonyLib;

namespace HighSeat
{
    /// <summary>
    /// A dedicated server with no network password, when the setting asks for
    /// it. A server without the setting is answered exactly as before.
    /// </summary>
    [HarmonyPatch]
    static class OpenServer
    {
        private static bool Prepare()
        {
            // Both patches apply only in batch mode.
            return UnityEngine.Application.isBatchMode;
        }

        /// <summary>
        /// Drops the server's password before the game applies it.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SetServer))]
        [HarmonyPrefix]
        private static void DropPassword(bool server, ref string password)
        {
            // Only a non-empty password is cleared, so the log line appears only when something
            // changed.
            if (server && Settings.OpenServer.Value
                && !string.IsNullOrEmpty(password))
            {
                password = "";
                HighSeat.Log.LogInfo("Open server: the server's password is "
                    + "not asked for");
            }
        }

        /// <summary>
        /// An empty password counts as valid for a public server.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "IsPublicPasswordValid")]
        [HarmonyPrefix]
        private static bool EmptyPassword(string password, ref bool __result)
        {
            // A non-empty password, or a server without the setting, goes through the game's own
            // check.
            if (!string.IsNullOrEmpty(password) || !Settings.OpenServer.Value)
            {
                return true;
            }
            __result = true;
            HighSeat.Log.LogInfo("public server without a password: anyone "
                + "can join");
            // Returning false skips the game's check, which would otherwise judge the empty
            // password.
            return false;
        }
    }
}
