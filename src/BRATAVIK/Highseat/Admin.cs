/*
 * Admin reports whether the local player is an admin and, if not, a message naming which setup
 * problem applies. ZNet_OnNewConnection_Patch is a Harmony postfix that runs on clients after
 * ZNet.OnNewConnection. For each new peer it registers an "AdminList" RPC handler that passes the
 * package to ZNet's private RPC_AdminList through a delegate bound by reflection. The two classes
 * share no fields: Admin only reads ZNet.GetAdminList. Setup failures share one flag, so only the
 * first is logged per process, while the arrival message is logged once per connection.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BRATAVIK.Highseat
{
    /// Tells the user, in their own words, why they are not an admin.
    ///
    /// ZNet.LocalPlayerIsAdminOrHost checks the admin list the server sends.
    /// The result is cached and refreshed at most once a second.
    internal static class Admin
    {
        /// <summary>
        /// Starts at -999 so the first Refresh always runs: realtimeSinceStartup is at least 0, so
        /// now - (-999) is at least 999, well over the one-second gap.
        /// </summary>
        static float _lastCheck = -999f;
        /// <summary>
        /// Null both when the player is admin and when no ZNet exists, so a null Diagnosis alone
        /// does not tell those two cases apart.
        /// </summary>
        static string _cachedDiagnosis;
        static bool _cachedIsAdmin;

        public static bool IsAdmin
        {
            get { Refresh(); return _cachedIsAdmin; }
        }

        public static string Diagnosis
        {
            get { Refresh(); return _cachedDiagnosis; }
        }

        static void Refresh()
        {
            float now = Time.realtimeSinceStartup;
            // Calls inside the window return the last values; e.g. a check at 10.2 s followed by
            // one at 10.9 s returns early, and one at 11.3 s refreshes.
            if (now - _lastCheck < 1f) return;
            _lastCheck = now;

            var znet = ZNet.instance;
            // With no ZNet instance the player counts as non-admin, and no diagnosis is built.
            if (znet == null) { _cachedIsAdmin = false; _cachedDiagnosis = null; return; }
            try
            {
                _cachedIsAdmin = znet.LocalPlayerIsAdminOrHost();
            }
            catch
            {
                // Any exception from the check is treated as "not admin", which then leads to a
                // diagnosis below.
                _cachedIsAdmin = false;
            }
            // Diagnose, which builds strings and may scan the list, runs only for non-admins and
            // no more often than the throttle allows.
            _cachedDiagnosis = _cachedIsAdmin ? null : Diagnose(znet);
        }

        /// <summary>
        /// Tests the causes in a fixed order and returns the first that fits: no user id, an empty
        /// or missing list, the id stored without its prefix, and otherwise plain absence. Any
        /// exception becomes a message, so the property getters never throw from here.
        /// </summary>
        static string Diagnose(ZNet znet)
        {
            try
            {
                // An exception from the user lookup is caught below and returned as text.
                string id = UserInfo.GetLocalUser().UserId.ToString();
                if (string.IsNullOrEmpty(id))
                    return "Your platform user id is not available yet. Still connecting?";

                var admins = znet.GetAdminList();
                if (admins == null || admins.Count == 0)
                    return "No admin list arrived from the server. Either adminlist.txt is " +
                           "empty, in which case add this line and restart the server:\n    " +
                           id + "\nor the list was sent and lost in transit. Highseat logs " +
                           "\"admin list received early\" when it arrives, so check the log " +
                           "before editing anything.";

                // Spot an entry written without its platform prefix.
                int underscore = id.LastIndexOf('_');
                // The bare form is everything after the last underscore; e.g. an id "X_123" gives
                // "123", and an id with no underscore is compared whole.
                string bare = underscore >= 0 ? id.Substring(underscore + 1) : id;
                foreach (var entry in admins)
                {
                    // Entries are trimmed but compared case-sensitively. Null entries are skipped.
                    if (entry != null && entry.Trim() == bare)
                        return "adminlist.txt has your id WITHOUT its platform prefix, which Valheim " +
                               "will never match. Replace \"" + bare + "\" with:\n    " + id +
                               "\nthen restart the server.";
                }
                // Reached when the list has entries but none equals the bare id.
                return "You are not in the server's admin list. Add this line to adminlist.txt " +
                       "and restart the server:\n    " + id;
            }
            catch (Exception e)
            {
                return "Could not determine admin status: " + e.Message;
            }
        }
    }

    /// Registers the AdminList handler on each new peer as soon as it connects,
    /// so the list the server sends is not dropped. The handler forwards to
    /// ZNet.RPC_AdminList, bound to the current ZNet instance.
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class ZNet_OnNewConnection_Patch
    {
        /// <summary>
        /// Instance-bound delegate to RPC_AdminList; it calls into _boundTo, so it must be rebuilt
        /// whenever ZNet.instance changes.
        /// </summary>
        static Action<ZRpc, ZPackage> _forward;
        static ZNet _boundTo;
        /// <summary>
        /// Set by either Postfix or Bind, so only the first setup failure of any kind is logged for
        /// the life of the process.
        /// </summary>
        static bool _reportedFailure;
        /// <summary>
        /// Cleared on every new connection, so each connection logs its first list arrival once.
        /// </summary>
        static bool _reportedArrival;

        static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            try
            {
                if (__instance == null || peer == null || peer.m_rpc == null) return;
                // The server owns the list; only clients need the early handler.
                if (__instance.IsServer()) return;
                // If the private method cannot be found or bound, the handler is not registered
                // and ZNet's own handling stays as it is.
                if (!Bind(__instance)) return;

                _reportedArrival = false;
                // Registered when the connection is created, so a list that arrives early on this
                // peer already has a handler to receive it.
                peer.m_rpc.Register<ZPackage>("AdminList", EarlyAdminList);
            }
            catch (Exception e)
            {
                if (!_reportedFailure)
                {
                    _reportedFailure = true;
                    HighseatPlugin.Log.LogWarning("Could not pre-register the AdminList handler: " + e.Message);
                }
            }
        }

        static bool Bind(ZNet znet)
        {
            // Reuses the delegate while ZNet is the same object; a new ZNet instance gets a fresh
            // binding, so calls never go to a previous instance.
            if (_forward != null && _boundTo == znet) return true;

            var method = AccessTools.Method(typeof(ZNet), "RPC_AdminList");
            if (method == null)
            {
                if (!_reportedFailure)
                {
                    _reportedFailure = true;
                    HighseatPlugin.Log.LogWarning("ZNet.RPC_AdminList is gone. Admin status may not arrive if a ServerSync mod is installed on the server.");
                }
                return false;
            }
            // Throws if the method's signature does not match Action<ZRpc, ZPackage>; that
            // exception is caught in Postfix.
            _forward = (Action<ZRpc, ZPackage>)Delegate.CreateDelegate(
                typeof(Action<ZRpc, ZPackage>), znet, method);
            _boundTo = znet;
            return true;
        }

        static void EarlyAdminList(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                // Forwards first, so ZNet has handled the package before the entry count below is
                // read.
                _forward(rpc, pkg);
                if (_reportedArrival) return;
                _reportedArrival = true;
                var znet = ZNet.instance;
                // The count is 0 when there is no ZNet instance or it returns a null list.
                int count = znet == null || znet.GetAdminList() == null ? 0 : znet.GetAdminList().Count;
                HighseatPlugin.Log.LogInfo("admin list received early (" + count + " entries). " +
                    "A ServerSync mod on the server would otherwise have dropped it.");
            }
            catch (Exception e)
            {
                // Unlike setup failures, every handler failure is logged.
                HighseatPlugin.Log.LogWarning("AdminList handler failed: " + e.Message);
            }
        }
    }
}
