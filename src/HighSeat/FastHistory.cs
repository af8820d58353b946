/*
 * Prefix does the update itself when ListGate allows, and hands the call back to the game's method
 * if anything throws. Each update brings HistoryIndex and the Met set up to date with their lists,
 * then walks the connected players. New, non-local players join m_recentPlayers and go to the
 * matchmaking provider in one batch. Each player's history entry is appended or replaced through
 * HistoryIndex, so the index keeps pace without a rebuild.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Splatform;

namespace HighSeat
{
    /// <summary>
    /// <see cref="ZNet.UpdatePlayerHistory"/> with its lookups replaced: the
    /// recent players are mirrored in a set, and the world save's history is
    /// found through <see cref="HistoryIndex"/>.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.UpdatePlayerHistory))]
    static class FastHistory
    {
        // The players already counted, mirroring ZNet.m_recentPlayers.
        private static readonly HashSet<PlatformUserID> Met =
            new HashSet<PlatformUserID>(IdKeys.Comparer);
        // The reused scratch for each update's new arrivals.
        private static readonly List<PlatformUserID> NewlyMet =
            new List<PlatformUserID>();
        /// <summary>
        /// The list object and version Met was last built from; SyncMet rebuilds when either
        /// differs.
        /// </summary>
        private static List<PlatformUserID> _metList;
        private static int _metVersion;

        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(ZNet __instance, bool __runOriginal)
        {
            // A false __runOriginal means an earlier prefix already skipped the original, so this
            // one stays out of the way.
            if (!__runOriginal || !ListGate.Active(ListGate.Part.History, __instance))
            {
                return true;
            }
            try
            {
                Update(__instance);
                return false;
            }
            catch (Exception e)
            {
                ListGate.Fail(ListGate.Part.History, e);
                // After a failure the game's own method runs for this call.
                return true;
            }
        }

        private static void Update(ZNet net)
        {
            List<ZNet.CrossNetworkUserInfo> history = ZNet.m_world.m_playerHistory;
            // Must come before IndexOf, which reads the index for this exact list.
            HistoryIndex.Sync(history);
            SyncMet(net.m_recentPlayers);
            PlatformUserID local = LocalIds.Id();
            // The provider may be missing; the list and the set stay updated
            // either way.
            IMatchmakingProvider matchmaking =
                PlatformManager.DistributionPlatform?.MatchmakingProvider;
            NewlyMet.Clear();
            foreach (ZNet.PlayerInfo info in net.m_players)
            {
                PlatformUserID id = info.m_userInfo.m_id;
                if (!Met.Contains(id) && id != local)
                {
                    NewlyMet.Add(id);
                    net.m_recentPlayers.Add(id);
                    Met.Add(id);
                    // Records the version after this mod's own Add, so the next SyncMet does not
                    // take it for an outside change and rebuild the whole set.
                    _metVersion = ListVersion<PlatformUserID>.Of(net.m_recentPlayers);
                }
                ZNet.CrossNetworkUserInfo user = info.m_userInfo;
                int position = HistoryIndex.IndexOf(user.m_id);
                if (position < 0)
                {
                    history.Add(user);
                    HistoryIndex.Appended();
                    net.m_historicalPlayerListUpdated = true;
                    continue;
                }
                ZNet.CrossNetworkUserInfo stored = history[position];
                // Only a changed entry is written and flagged; passing the old display name lets
                // HistoryIndex move the position between name chains.
                if (stored != user)
                {
                    history[position] = user;
                    HistoryIndex.Replaced(position, stored.m_displayName);
                    net.m_historicalPlayerListUpdated = true;
                }
            }
            if (matchmaking != null && NewlyMet.Count > 0)
            {
                // ToArray hands over a copy, since NewlyMet is cleared and reused on the next
                // update.
                matchmaking.AddRecentPlayers(NewlyMet.ToArray());
            }
        }

        /// <summary>
        /// Rebuilds the mirror when the list's identity or recorded version
        /// moved.
        /// </summary>
        private static void SyncMet(List<PlatformUserID> list)
        {
            int version = ListVersion<PlatformUserID>.Of(list);
            if (ReferenceEquals(list, _metList) && version == _metVersion)
            {
                return;
            }
            Met.Clear();
            foreach (PlatformUserID id in list)
            {
                Met.Add(id);
            }
            _metList = list;
            _metVersion = version;
        }
    }
}
