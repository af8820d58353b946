using System.Reflection;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace HighSeat
{
    /// <summary>
    /// Raises the Steam lobby's member limit to Max players once the lobby is
    /// created, and again whenever the setting changes. Not in batch mode;
    /// if the call fails, the game's limit stands.
    /// </summary>
    [HarmonyPatch(typeof(ZSteamMatchmaking), "OnLobbyCreated")]
    static class LobbySize
    {
        /// <summary>
        /// The setting is clamped into 1..250 before it is passed to Steam.
        /// </summary>
        private const int SteamMaxMembers = 250;

        private static ZSteamMatchmaking _matchmaking;
        private static bool _listening;

        private static bool Prepare()
        {
            // The patch is skipped when the method is missing, so the add-on still loads without
            // it.
            return !Application.isBatchMode
                && typeof(ZSteamMatchmaking).GetMethod("OnLobbyCreated",
                    BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic) != null;
        }

        private static void Postfix(ZSteamMatchmaking __instance,
            LobbyCreated_t data, bool ioError)
        {
            // A failed creation leaves no lobby to resize.
            if (ioError || data.m_eResult != EResult.k_EResultOK)
            {
                return;
            }
            // The instance is kept so that later setting changes can reach the current lobby.
            _matchmaking = __instance;
            Apply();
            // The handler is subscribed once and serves every later lobby through the stored
            // instance.
            if (!_listening)
            {
                _listening = true;
                Settings.MaxPlayers.SettingChanged +=
                    (object sender, System.EventArgs args) => Apply();
            }
        }

        /// <summary>
        /// Its own containment: a Steamworks failure here must not escape into
        /// the game's creation callback.
        /// </summary>
        private static void Apply()
        {
            try
            {
                SetLimit();
            }
            catch (System.Exception e)
            {
                HighSeat.Log.LogWarning("Steam lobby left at the game's member "
                    + "limit: " + e.Message);
            }
        }

        private static void SetLimit()
        {
            if (_matchmaking == null
                || ZNet.m_onlineBackend != OnlineBackendType.Steamworks)
            {
                return;
            }
            CSteamID lobby = _matchmaking.m_myLobby;
            // With no lobby there is nothing to set.
            if (lobby == CSteamID.Nil)
            {
                return;
            }
            int limit = Mathf.Clamp(Settings.MaxPlayers.Value, 1,
                SteamMaxMembers);
            if (!SteamMatchmaking.SetLobbyMemberLimit(lobby, limit))
            {
                HighSeat.Log.LogWarning("Steam refused a lobby member limit of "
                    + limit + ": the server list shows the game's 10");
            }
        }
    }
}
