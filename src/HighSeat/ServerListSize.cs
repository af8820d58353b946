using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace HighSeat
{
    /// <summary>
    /// Once the server registers with Steam, its maximum player count is set
    /// to Max players, and again whenever the setting changes. Dedicated
    /// servers only; if the call fails, the list keeps showing the game's
    /// limit.
    /// </summary>
    [HarmonyPatch(typeof(ZSteamMatchmaking), "RegisterServer")]
    static class ServerListSize
    {
        private static bool _listening;

        private static bool Prepare()
        {
            return Application.isBatchMode;
        }

        private static void Postfix()
        {
            Apply();
            // One handler serves the whole process, however often the server registers.
            if (!_listening)
            {
                _listening = true;
                Settings.MaxPlayers.SettingChanged +=
                    (object sender, System.EventArgs args) => Apply();
            }
        }

        /// <summary>
        /// Its own containment: a Steamworks failure must not escape into the
        /// game's server startup.
        /// </summary>
        private static void Apply()
        {
            // Other backends have no Steam game server to update.
            if (ZNet.m_onlineBackend != OnlineBackendType.Steamworks)
            {
                return;
            }
            try
            {
                // The setting is clamped to 1..1000, so zero or a negative value still sends 1.
                SteamGameServer.SetMaxPlayerCount(Mathf.Clamp(
                    Settings.MaxPlayers.Value, 1, 1000));
            }
            catch (System.Exception e)
            {
                HighSeat.Log.LogWarning("the server list shows the game's 10 "
                    + "players: " + e.Message);
            }
        }
    }
}
