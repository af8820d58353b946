using System;
using System.Collections.Generic;

namespace BRATAVIK.Highseat
{
    /// <summary>
    /// No Cost for other players. An admin grants or revokes free building by platform id; the
    /// grant travels as a routed call, the same way the map teleport does, and the receiving
    /// game obeys it only when the sender is on its own admin list. A granted player keeps free
    /// building until it is revoked, even across a respawn, because Tick puts it back.
    /// </summary>
    internal static class Grants
    {
        private const string RpcName = "Highseat_NoCost_v1";

        // Sending side: the ids this admin has granted in this world.
        private static readonly HashSet<string> _granted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Receiving side: whether an admin has granted this game free building.
        private static bool _grantedHere;
        private static ZRoutedRpc _registeredOn;

        internal static bool IsGranted(string platformId)
        {
            return !string.IsNullOrEmpty(platformId) && _granted.Contains(platformId);
        }

        internal static void Set(string platformId, bool granted)
        {
            if (string.IsNullOrEmpty(platformId))
            {
                return;
            }
            if (granted) { _granted.Add(platformId); } else { _granted.Remove(platformId); }
            try
            {
                if (ZRoutedRpc.instance == null)
                {
                    return;
                }
                ZPackage pkg = new ZPackage();
                pkg.Write(LocalId() ?? string.Empty);
                pkg.Write(platformId);
                pkg.Write(granted);
                // Sent to everybody; each receiver checks the target id itself.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, pkg);
                HighseatPlugin.Log.LogInfo((granted ? "Granted" : "Revoked") + " No Cost for " + platformId + ".");
            }
            catch (Exception e)
            {
                HighseatPlugin.Log.LogWarning("Could not send the No Cost grant: " + e.Message);
            }
        }

        /// <summary>The local player's platform id, or null before the platform knows it.</summary>
        internal static string LocalId()
        {
            try
            {
                string id = UserInfo.GetLocalUser().UserId.ToString();
                return string.IsNullOrEmpty(id) ? null : id;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Every frame: registers the call once per session, and keeps a received grant on the
        /// local player. Does nothing without a session.
        /// </summary>
        internal static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc != null && rpc != _registeredOn)
            {
                _registeredOn = rpc;
                rpc.Register<ZPackage>(RpcName, Receive);
            }
            Player me = Player.m_localPlayer;
            if (_grantedHere && me != null && !me.NoCostCheat())
            {
                me.SetNoPlacementCost(true);
            }
        }

        /// <summary>Leaving a world ends every grant, given and received.</summary>
        internal static void Reset()
        {
            _granted.Clear();
            _grantedHere = false;
            _registeredOn = null;
        }

        private static void Receive(long sender, ZPackage pkg)
        {
            try
            {
                string senderId = pkg.ReadString();
                string targetId = pkg.ReadString();
                bool granted = pkg.ReadBool();

                string self = LocalId();
                if (string.IsNullOrEmpty(self) || !string.Equals(self, targetId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // Obeyed only when the peer that routed it maps to an id on this game's admin list.
                string routedId = MapTeleport.PlatformIdOf(sender);
                if (!MapTeleport.SenderIsAdmin(routedId))
                {
                    HighseatPlugin.Log.LogWarning("Ignored a No Cost grant from " + (routedId ?? senderId) + ": not an admin here.");
                    return;
                }
                _grantedHere = granted;
                Player me = Player.m_localPlayer;
                if (me != null)
                {
                    me.SetNoPlacementCost(granted);
                }
                HighseatPlugin.Log.LogInfo("No Cost " + (granted ? "granted" : "revoked") + " by " + routedId + ".");
            }
            catch (Exception e)
            {
                HighseatPlugin.Log.LogWarning("Bad No Cost grant: " + e.Message);
            }
        }
    }
}
