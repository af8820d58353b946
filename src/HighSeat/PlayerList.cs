/*
 * Rebuilds the server's player rows in place of the game's UpdatePlayerList and holds the checks
 * and helpers the player list parts share. PlayerRows fills the rows from the host and ready
 * peers, gives each a unique name, then updates the history. PeerIds turns a peer's socket into a
 * platform id and caches host names when the HostNames part is on. ListChecks lets a part run only
 * if its game methods exist, list change counts can be read, and nothing outside these patch
 * classes patches the same methods. SeenPlayers records when each player was last in the rows and
 * orders history places by it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Splatform;

namespace HighSeat
{
    /// <summary>
    /// Equal ids are those that == calls equal; the hash combines the platform name and the user
    /// id, and every invalid id hashes to 0.
    /// </summary>
    internal sealed class IdKeys : IEqualityComparer<PlatformUserID>
    {
        public static readonly IdKeys Comparer = new IdKeys();

        public bool Equals(PlatformUserID a, PlatformUserID b) { return a == b; }

        public int GetHashCode(PlatformUserID id)
        {
            if (!id.IsValid)
            {
                return 0;
            }
            return id.m_platform.ToString().GetHashCode() * 31 + id.m_userID.GetHashCode();
        }
    }

    internal static class PeerIds
    {
        /// <summary>
        /// Host name for each Steam id, filled on first lookup.
        /// </summary>
        private static readonly Dictionary<ulong, string> SteamNames = new Dictionary<ulong, string>();
        /// <summary>
        /// Id built from the host name, keyed by the socket's platform player id.
        /// </summary>
        private static readonly Dictionary<PlatformUserID, PlatformUserID> PlayFabIds =
            new Dictionary<PlatformUserID, PlatformUserID>(IdKeys.Comparer);

        /// <summary>
        /// A Steam peer gets the Steam platform with its host name as the user id, a PlayFab peer
        /// gets an id built from its host name, and any other backend gives None.
        /// </summary>
        public static PlatformUserID Of(ZNet net, ZNetPeer peer)
        {
            switch (ZNet.m_onlineBackend)
            {
                case OnlineBackendType.Steamworks:
                    return new PlatformUserID(net.m_steamPlatform, SteamName(net, peer.m_socket));
                case OnlineBackendType.PlayFab:
                    return PlayFab(net, peer.m_socket);
                default:
                    return PlatformUserID.None;
            }
        }

        private static string SteamName(ZNet net, ISocket socket)
        {
            var steam = socket as ZSteamSocket;
            // Only the exact socket type, and only with HostNames on, uses the cache; subclasses,
            // and the case where the part is off, ask the socket each time.
            if (steam == null || steam.GetType() != typeof(ZSteamSocket) ||
                !ListGate.Active(ListGate.Part.HostNames, net))
            {
                return socket.GetHostName();
            }
            ulong id = steam.m_peerID.GetSteamID().m_SteamID;
            string name;
            if (!SteamNames.TryGetValue(id, out name))
            {
                name = steam.GetHostName();
                SteamNames[id] = name;
            }
            return name;
        }

        private static PlatformUserID PlayFab(ZNet net, ISocket socket)
        {
            var playFab = socket as ZPlayFabSocket;
            if (playFab == null || playFab.GetType() != typeof(ZPlayFabSocket) ||
                !ListGate.Active(ListGate.Part.HostNames, net))
            {
                return new PlatformUserID(socket.GetHostName());
            }
            var raw = playFab.m_platformPlayerId;
            PlatformUserID id;
            // Invalid raw ids are not cached, so such a peer builds a fresh id on each call.
            if (raw.IsValid && PlayFabIds.TryGetValue(raw, out id))
            {
                return id;
            }
            id = new PlatformUserID(socket.GetHostName());
            if (raw.IsValid)
            {
                PlayFabIds[raw] = id;
            }
            return id;
        }
    }

    /// <summary>
    /// Replaces the game's UpdatePlayerList while the Rows part is on; after a throw the part is
    /// switched off and the game's method runs.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZNet), "UpdatePlayerList")]
    internal static class PlayerRows
    {
        private const string DisplayNameKey = "platformDisplayName";

        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static bool Prefix(ZNet __instance, bool __runOriginal)
        {
            if (!__runOriginal || !ListGate.Active(ListGate.Part.Rows, __instance))
            {
                return true;
            }
            try
            {
                // Rows come first, then unique names across all of them, then the history update
                // once the rows are complete.
                Build(__instance);
                Name(__instance);
                __instance.UpdatePlayerHistory();
                return false;
            }
            catch (Exception e)
            {
                ListGate.Fail(ListGate.Part.Rows, e);
                return true;
            }
        }

        private static void Build(ZNet net)
        {
            net.m_players.Clear();
            // A Null graphics device means there is no local screen, as in batch mode, so no host
            // row is added.
            if (UnityEngine.SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                net.m_players.Add(Host(net));
            }
            foreach (var peer in net.m_peers)
            {
                // Peers that are not ready yet get no row.
                if (peer.IsReady())
                {
                    net.m_players.Add(Row(net, peer));
                }
            }
        }

        private static ZNet.PlayerInfo Host(ZNet net)
        {
            var local = new ZNet.PlayerInfo
            {
                m_name = Game.instance.GetPlayerProfile().GetName(),
                m_characterID = net.m_characterID,
                m_publicPosition = net.m_publicReferencePosition
            };
            local.m_userInfo.m_id = LocalIds.Id();
            local.m_userInfo.m_displayName = PlatformManager.DistributionPlatform.LocalUser.DisplayName;
            // Empty rather than null when PlayFab is not running.
            local.m_userInfo.m_playfabId = (PlayFabManager.instance != null)
                ? PlayFabManager.instance.PlayFabUniqueId : string.Empty;
            // Position is set only for players who share it; otherwise it keeps its default.
            if (local.m_publicPosition)
            {
                local.m_position = net.m_referencePosition;
            }
            return local;
        }

        private static ZNet.PlayerInfo Row(ZNet net, ZNetPeer peer)
        {
            var row = new ZNet.PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID };
            row.m_userInfo.m_id = PeerIds.Of(net, peer);
            string displayName;
            // The display name comes from the peer's synced data and is empty when the peer never
            // sent one.
            row.m_userInfo.m_displayName = peer.m_serverSyncedPlayerData.TryGetValue(DisplayNameKey, out displayName)
                ? displayName : "";
            row.m_userInfo.m_playfabId = peer.m_playfabId;
            row.m_publicPosition = peer.m_publicRefPos;
            if (row.m_publicPosition)
            {
                row.m_position = peer.m_refPos;
            }
            return row;
        }

        private static void Name(ZNet net)
        {
            var players = net.m_players;
            // Each entry is read, changed and stored back. For a struct element the list indexer
            // returns a copy, so the store is what keeps the name.
            for (int i = 0; i < players.Count; i++)
            {
                var entry = players[i];
                entry.m_userInfo.m_serverAssignedDisplayName = net.GetUniqueDisplayName(entry.m_userInfo);
                players[i] = entry;
            }
        }
    }

    internal static class ListChecks
    {
        /// <summary>
        /// Reason used for every part until Check has run to the end.
        /// </summary>
        private const string NoCode = "its game code was not checked";

        /// <summary>
        /// Patch classes whose patches are not counted as another patcher by Other.
        /// </summary>
        private static readonly System.Type[] Mine = new[]
        {
            typeof(PlayerRows), typeof(FastNames), typeof(FastHistory), typeof(HistorySend),
        };

        /// <summary>
        /// Fixed reasons for each part, set once: a missing method, the game code verdict,
        /// unreadable list versions or a missing event. A null entry lets Patched decide on each
        /// check.
        /// </summary>
        private static readonly string[] Fixed = new string[5]
        {
            NoCode, NoCode, NoCode, NoCode, NoCode,
        };

        private static MethodBase _rows;
        private static MethodBase _steamHost;
        private static MethodBase _playFabHost;
        private static MethodBase _names;
        private static MethodBase _matches;
        private static MethodBase _history;
        private static MethodBase _send;
        private static MethodBase _receive;
        private static MethodBase _creator;
        private static MethodBase _parse;
        private static bool _checked;

        /// <summary>
        /// Returns null when the part may run, otherwise a reason that ListGate logs.
        /// </summary>
        public static string Verdict(ListGate.Part part)
        {
            Check();
            return Fixed[(int)part] ?? Patched(part);
        }

        private static string Patched(ListGate.Part part)
        {
            switch (part)
            {
                case ListGate.Part.Rows:
                    // Rows allows postfixes from others, because its prefix skips only the
                    // original method and Harmony still runs postfixes after that.
                    return Other(_rows, true);
                case ListGate.Part.HostNames:
                    return Other(_steamHost, false) ?? Other(_playFabHost, false);
                case ListGate.Part.Names:
                    return Other(_names, false) ?? Other(_matches, false);
                case ListGate.Part.History:
                    return Other(_history, false);
                default:
                    return Other(_send, false);
            }
        }

        private static void Check()
        {
            if (_checked)
            {
                return;
            }
            // Set first so a failing check is not retried; whatever it left in Fixed keeps those
            // parts off.
            _checked = true;

            Find();
            // Each part takes the first reason found in this order: missing methods, then the game
            // code verdict, then the list change counts it needs.
            string code = CheckedGame.Verdict();
            string rows = ListVersion<ZNet.CrossNetworkUserInfo>.Ready
                ? null : "the runtime's lists keep no change count";
            string ids = ListVersion<PlatformUserID>.Ready
                ? null : "the runtime's lists keep no change count";
            Fixed[(int)ListGate.Part.Rows] = Missing(_rows) ?? code;
            Fixed[(int)ListGate.Part.HostNames] = Missing(_steamHost, _playFabHost) ?? code;
            Fixed[(int)ListGate.Part.Names] = Missing(_names, _matches) ?? code ?? rows;
            Fixed[(int)ListGate.Part.History] = Missing(_history) ?? code ?? rows ?? ids;
            // Send also needs the receive, creator and parse methods to exist and the game's sent
            // event to be found.
            Fixed[(int)ListGate.Part.Send] = Missing(_send, _receive, _history, _creator, _parse) ?? code ?? rows ??
                (HistorySend.EventFound ? null : "the game's HistoricalPlayerListSent event was not found");
        }

        private static void Find()
        {
            System.Type net = typeof(ZNet);
            // Methods are matched by exact parameter list, so an overload with another signature
            // counts as missing.
            _rows = HarmonyLib.AccessTools.Method(net, "UpdatePlayerList",
                System.Type.EmptyTypes, null);
            _steamHost = HarmonyLib.AccessTools.Method(typeof(ZSteamSocket), "GetHostName",
                System.Type.EmptyTypes, null);
            _playFabHost = HarmonyLib.AccessTools.Method(typeof(ZPlayFabSocket), "GetHostName",
                System.Type.EmptyTypes, null);
            _names = HarmonyLib.AccessTools.Method(net, "GetUniqueDisplayName",
                new[] { typeof(ZNet.CrossNetworkUserInfo) }, null);
            _matches = HarmonyLib.AccessTools.Method(net, "CheckForMatches",
                new[] { typeof(ZNet.CrossNetworkUserInfo), typeof(System.Collections.Generic.IEnumerable<(PlatformUserID, string)>),
                        typeof(bool).MakeByRefType(), typeof(int).MakeByRefType(), typeof(int).MakeByRefType() }, null);
            _history = HarmonyLib.AccessTools.Method(net, "UpdatePlayerHistory",
                System.Type.EmptyTypes, null);
            _send = HarmonyLib.AccessTools.Method(net, "SendHistoricalPlayerList",
                System.Type.EmptyTypes, null);
            _receive = HarmonyLib.AccessTools.Method(net, "RPC_HistoricalPlayerList",
                new[] { typeof(ZRpc), typeof(ZPackage) }, null);
            _creator = HarmonyLib.AccessTools.Method(typeof(Piece), "SetCreator",
                new[] { typeof(long), typeof(PlatformUserID) }, null);
            _parse = HarmonyLib.AccessTools.Method(typeof(PlatformUserID), "TryParse",
                new[] { typeof(string), typeof(PlatformUserID).MakeByRefType() }, null);
        }

        private static string Missing(params MethodBase[] methods)
        {
            return System.Array.IndexOf(methods, null) >= 0
                ? "a game method it relies on is missing" : null;
        }

        private static string Other(MethodBase method, bool allowPostfixes)
        {
            // No patch info means nothing patches the method.
            var patches = HarmonyLib.Harmony.GetPatchInfo(method);
            if (patches == null)
            {
                return null;
            }
            // Postfixes from others are ignored only when allowPostfixes is set; a patch of any
            // other kind from outside Mine blocks the part.
            string owner = Other(patches.Prefixes)
                ?? (allowPostfixes ? null : Other(patches.Postfixes))
                ?? Other(patches.Transpilers)
                ?? Other(patches.Finalizers)
                ?? Other(patches.InnerPrefixes) ?? Other(patches.InnerPostfixes);
            return owner == null ? null : owner + " also patches " + Name(method);
        }

        private static string Other(IEnumerable<HarmonyLib.Patch> patches)
        {
            foreach (var patch in patches)
            {
                // A patch method with no declaring type also counts as foreign.
                var from = patch.PatchMethod?.DeclaringType;
                if (System.Array.IndexOf(Mine, from) < 0)
                {
                    return patch.owner + " (" + from?.FullName + ")";
                }
            }
            return null;
        }

        private static string Name(MethodBase method)
        {
            return method.DeclaringType?.Name + "." + method.Name;
        }
    }

    /// <summary>
    /// Reads List&lt;T&gt;'s private _version change counter through a Harmony field reference.
    /// When the runtime's List&lt;T&gt; has no such field, the reference is null and Ready is
    /// false.
    /// </summary>
    internal static class ListVersion<T>
    {
        private static readonly HarmonyLib.AccessTools.FieldRef<System.Collections.Generic.List<T>, int> Field = Make();

        public static bool Ready { get { return Field != null; } }

        public static int Of(System.Collections.Generic.List<T> list)
        {
            // Valid only when Ready is true, so callers must check it first.
            return Field(list);
        }

        private static HarmonyLib.AccessTools.FieldRef<System.Collections.Generic.List<T>, int> Make()
        {
            try
            {
                return HarmonyLib.AccessTools.FieldRefAccess<System.Collections.Generic.List<T>, int>("_version");
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    internal static class SeenPlayers
    {
        /// <summary>
        /// The last time, in unscaled seconds, each id appeared in the rows; cleared each session.
        /// </summary>
        private static readonly Dictionary<PlatformUserID, float> LastSeen =
            new Dictionary<PlatformUserID, float>(IdKeys.Comparer);
        private static readonly Latest ByLatest = new Latest();
        /// <summary>
        /// Buffer reused by Order and grown as needed.
        /// </summary>
        private static Seen[] _order = new Seen[64];

        /// <summary>Latest first; at the same time the later place comes first.</summary>
        private sealed class Latest : IComparer<Seen>
        {
            public int Compare(Seen a, Seen b)
            {
                return a.At == b.At ? b.Place.CompareTo(a.Place) : b.At.CompareTo(a.At);
            }
        }

        private struct Seen
        {
            public int Place;
            public float At;
        }

        public static void Reset()
        {
            LastSeen.Clear();
        }

        /// <summary>Marks every player in the rows as seen now.</summary>
        public static void Touch(System.Collections.Generic.List<ZNet.PlayerInfo> players)
        {
            float now = UnityEngine.Time.unscaledTime;
            foreach (var player in players)
            {
                LastSeen[player.m_userInfo.m_id] = now;
            }
        }

        /// <summary>The places of the players seen most recently, then up to newest places
        /// counting back from the last one.</summary>
        public static void Candidates(
            System.Collections.Generic.List<ZNet.CrossNetworkUserInfo> history,
            System.Collections.Generic.List<int> into, int newest)
        {
            into.Clear();
            int seen = Order();
            for (int i = 0; i < seen; i++)
            {
                into.Add(_order[i].Place);
            }
            // Adds up to newest more places, counting back from the end of the history. These can
            // repeat seen places, which TryAdd skips. Example: 3 seen places and newest 205 give
            // at most 208 places.
            for (int place = history.Count - 1; place >= 0 && into.Count < seen + newest; place--)
            {
                into.Add(place);
            }
        }

        private static int Order()
        {
            // Grows to fit every seen id, at least doubling each time.
            if (_order.Length < LastSeen.Count)
            {
                _order = new Seen[Math.Max(LastSeen.Count, _order.Length * 2)];
            }
            int count = 0;
            foreach (var entry in LastSeen)
            {
                int place = HistoryIndex.IndexOf(entry.Key);
                // Ids no longer in the history are left out.
                if (place >= 0)
                {
                    _order[count++] = new Seen { Place = place, At = entry.Value };
                }
            }
            Array.Sort(_order, 0, count, ByLatest);
            return count;
        }
    }
}
