using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Splatform;

namespace HighSeat
{
    /// <summary>
    /// <see cref="ZNet.GetUniqueDisplayName"/> with the history scan replaced
    /// by <see cref="HistoryIndex"/>'s per-name chains, and the suffixed
    /// names built once per name and position.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.GetUniqueDisplayName))]
    static class FastNames
    {
        // The suffixed strings per name, by position.
        private static readonly Dictionary<string, List<string>> Numbered =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // The null name's list.
        private static readonly List<string> NumberedNull = new List<string>();

        /// <summary>
        /// At the lowest priority this runs after other prefixes and leaves alone a call that
        /// another prefix has already taken over.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(ZNet __instance, ZNet.CrossNetworkUserInfo userInfo,
            ref string __result, bool __runOriginal)
        {
            if (!__runOriginal || !ListGate.Active(ListGate.Part.Names, __instance))
            {
                return true;
            }
            try
            {
                __result = Unique(__instance, userInfo);
                return false;
            }
            catch (Exception e)
            {
                ListGate.Fail(ListGate.Part.Names, e);
                return true;
            }
        }

        /// <summary>
        /// Counts the history entries under the user's name and the user's
        /// position among them, falling back to the connected players.
        /// </summary>
        private static string Unique(ZNet net, ZNet.CrossNetworkUserInfo user)
        {
            List<ZNet.CrossNetworkUserInfo> history = ZNet.m_world.m_playerHistory;
            HistoryIndex.Sync(history);
            // Position starts at 1, so the first holder of a name is #1.
            Tally tally = new Tally { Position = 1 };
            // The chain visits the history entries with this exact name, in list order.
            for (int i = HistoryIndex.FirstNamed(user.m_displayName); i >= 0;
                i = HistoryIndex.NextNamed(i))
            {
                tally.Count(history[i].m_id, user.m_id);
            }
            if (!tally.Found)
            {
                // The count carries on from the history entries already counted, so Matching
                // includes both.
                Online(net, user, ref tally);
            }
            if (!tally.Found)
            {
                ZLog.LogError("Couldn't find matching ID to user " + user
                    + " in player history!");
            }
            // A name held by only one entry is returned bare; the suffix appears only when two or
            // more entries share it.
            if (tally.Matching <= 1)
            {
                return user.m_displayName;
            }
            // For example, the third "Ann" in history order becomes "Ann#3".
            return Number(user.m_displayName, tally.Position);
        }

        /// <summary>
        /// The connected players under the same display name.
        /// </summary>
        private static void Online(ZNet net, ZNet.CrossNetworkUserInfo user, ref Tally tally)
        {
            foreach (ZNet.PlayerInfo player in net.m_players)
            {
                ZNet.CrossNetworkUserInfo listed = player.m_userInfo;
                if (listed.m_displayName == user.m_displayName)
                {
                    tally.Count(listed.m_id, user.m_id);
                }
            }
        }

        private struct Tally
        {
            public bool Found;
            public int Position;
            public int Matching;

            public void Count(PlatformUserID candidate, PlatformUserID id)
            {
                // Every entry with the name adds to Matching, even after the user is found.
                // Position stops at the user's own place.
                ++Matching;
                if (Found)
                {
                    return;
                }
                if (candidate == id)
                {
                    Found = true;
                    return;
                }
                ++Position;
            }
        }

        /// <summary>
        /// The name with its position suffix, built the first time a
        /// position is asked for.
        /// </summary>
        private static string Number(string name, int position)
        {
            // A null name has its own list because Dictionary keys cannot be null. Its result is
            // "#" and the position, since concatenating null adds nothing.
            List<string> atPosition = NumberedNull;
            if (name != null && !Numbered.TryGetValue(name, out atPosition))
            {
                atPosition = new List<string>();
                Numbered.Add(name, atPosition);
            }
            // Slots below the position stay null until they are asked for; slot 0 is never filled
            // because positions start at 1.
            while (atPosition.Count <= position)
            {
                atPosition.Add(null);
            }
            // The cached string is returned on repeat calls, without building it again.
            return atPosition[position] ?? (atPosition[position] =
                name + "#" + position.ToString(CultureInfo.InvariantCulture));
        }
    }
}
