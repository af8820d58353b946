using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HighSeat
{
    /// <summary>
    /// A drop row the game gives once per player is multiplied by the whole
    /// server's player count. On the server, such rows get the number of
    /// players near the dying creature instead.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    static class PerPlayerDrops
    {
        /// <summary>The distance within which a player counts as nearby.</summary>
        private const float Range = 100.0f;

        /// <summary>Upper bound on a row's amount.</summary>
        private const int MaxAmount = 100;

        private static void Postfix(CharacterDrop __instance,
            List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null || __result.Count == 0
                || !Settings.DropsForPlayersNearby.Value)
            {
                return;
            }
            if (ZNet.instance != null && ZNet.instance.IsServer()
                && ZDOMan.instance != null)
            {
                Adjust(__instance, __result);
            }
        }

        private static void Adjust(CharacterDrop drop,
            List<KeyValuePair<GameObject, int>> dropList)
        {
            // Per-player rows are found by value: an amount equal to the capped server player
            // count, whose prefab is on a one-per-player drop row.
            int cappedPlayers = Mathf.Min(ZNet.instance.GetNrOfPlayers(), MaxAmount);
            // -1 means not yet counted, so players are counted at most once per call and only when
            // a row matches.
            int nearby = -1;
            for (int i = 0; i < dropList.Count; ++i)
            {
                if (dropList[i].Value != cappedPlayers
                    || !OncePerPlayer(drop, dropList[i].Key))
                {
                    continue;
                }
                if (nearby < 0)
                {
                    // The count is at least 1, so a kill with nobody in range still drops one of
                    // each per-player row.
                    nearby = Mathf.Clamp(
                        PlayersNear(drop.transform.position),
                        1, MaxAmount);
                }
                dropList[i] = new KeyValuePair<GameObject, int>(dropList[i].Key,
                    nearby);
            }
        }

        /// <summary>
        /// Only rows the game allots per player.
        /// </summary>
        private static bool OncePerPlayer(CharacterDrop drop, GameObject prefab)
        {
            foreach (CharacterDrop.Drop row in drop.m_drops)
            {
                if (row.m_onePerPlayer && row.m_prefab == prefab)
                {
                    return true;
                }
            }
            return false;
        }

        /// <remarks>
        /// The local player and every ready peer whose character is within range.
        /// </remarks>
        private static int PlayersNear(Vector3 at)
        {
            ZNet net = ZNet.instance;
            // The local player is counted when present. A None ID or a missing ZDO counts as not
            // near.
            int count = Near(net.LocalPlayerCharacterID, at) ? 1 : 0;
            foreach (ZNetPeer peer in net.GetPeers())
            {
                if (peer.IsReady() && Near(peer.m_characterID, at))
                {
                    ++count;
                }
            }
            return count;
        }

        private static bool Near(ZDOID character, Vector3 at)
        {
            ZDO zdo = character.IsNone() ? null
                : ZDOMan.instance.GetZDO(character);
            // This compares squared distances, so a range of 100 becomes a bound of 10000.
            return zdo != null
                && (zdo.GetPosition() - at).sqrMagnitude
                    <= Range * Range;
        }
    }
}
