/*
 * Builds one shared package of the world's player history on the server and hands it to connected
 * peers, keeping it under a fixed byte cap. Build first sizes the package with online players sent
 * in full and every other place sent as a fixed seven-byte holder. When that is too large it trims
 * the full entries; otherwise it fills spare room with recently seen and newest players. Keep
 * bumps Version only when the bytes change. HistorySend gives the package to each new peer once,
 * and the SendPlayerList postfix later spreads changed versions with throttling and delay. All
 * state is static and is cleared by Reset at each session start.
 */
using System;
using System.Collections.Generic;

namespace HighSeat
{
    internal static class HistoryOut
    {
        /// <summary>
        /// Hard cap on the package size in bytes: Online, Cut and TryAdd keep their running totals
        /// within it, and Keep throws if the written package still exceeds it.
        /// </summary>
        private const int MaxBytes = 262144;
        /// <summary>
        /// The most players AddRecent adds beyond the online ones, and only when the whole history
        /// fits.
        /// </summary>
        private const int RecentPlayers = 200;

        /// <summary>
        /// Must equal the length of the holder array in MakeHolders, because both the size sums and
        /// the written runs use it.
        /// </summary>
        private const int HolderBytes = 7;
        /// <summary>
        /// Holders per prebuilt run; a longer gap is written as several runs.
        /// </summary>
        private const int HolderRun = 512;
        private static readonly byte[] Holders = MakeHolders();

        /// <summary>
        /// Places sent in full, sorted ascending before Write, which needs that order to count the
        /// holders between them; InFull mirrors it for lookups and for Reaches.
        /// </summary>
        private static readonly List<int> Full = new List<int>();
        private static readonly HashSet<int> InFull = new HashSet<int>();
        /// <summary>
        /// Scratch list that SeenPlayers.Candidates refills on each AddRecent.
        /// </summary>
        private static readonly List<int> Candidates = new List<int>();

        private static readonly ZPackage Pkg = new ZPackage();
        /// <summary>
        /// Copy of the last package; only its first _lastSize bytes matter, and a _lastSize of -1
        /// means nothing has been built this session.
        /// </summary>
        private static byte[] _last = new byte[0];
        private static int _lastSize = -1;
        /// <summary>
        /// Bit mask of the Tell messages already logged this session, one bit per kind.
        /// </summary>
        private static int _told;

        /// <summary>
        /// Bumped only when a build's bytes differ from the previous build, so HistorySend can tell
        /// which peers hold stale data.
        /// </summary>
        public static int Version { get; private set; }

        public static bool Built { get { return _lastSize >= 0; } }

        public static ZPackage Package { get { return Pkg; } }

        /// <summary>
        /// Pkg and _last are left as they are: the next Build clears Pkg, and with _lastSize at -1
        /// Keep copies fresh bytes and bumps Version from 0 to 1.
        /// </summary>
        public static void Reset()
        {
            _lastSize = -1;
            _told = 0;
            Version = 0;
            Full.Clear();
            InFull.Clear();
        }

        public static void Build(ZNet net)
        {
            // Syncs the place index first, because every IndexOf below maps ids to positions in
            // this same list.
            var history = ZNet.m_world.m_playerHistory;
            HistoryIndex.Sync(history);

            // Example: 10,000 places cost 4 + 70,000 bytes as holders, and online entries add
            // their extra size. Only a total over the cap sends the list through Cut; otherwise
            // the end is the whole history.
            long bytes = Online(net, history);
            int end = bytes > MaxBytes ? Cut(history) : history.Count;
            // Recent players are added only when nothing was cut, starting from Online's byte
            // total.
            if (end == history.Count)
            {
                AddRecent(history, bytes);
            }

            // Order matters: Keep reads what Write put in Pkg, and Tell reads the size that Keep
            // recorded.
            Write(history, end);
            Keep();
            Tell(history.Count, end);
        }

        /// <summary>
        /// True only when the peer's own place is sent in full, so a peer gets the package only if
        /// its own entry is in it.
        /// </summary>
        public static bool Reaches(ZNet net, ZNetPeer peer)
        {
            int place = HistoryIndex.IndexOf(PeerIds.Of(net, peer));
            return place >= 0 && InFull.Contains(place);
        }

        private static long Online(ZNet net, List<ZNet.CrossNetworkUserInfo> history)
        {
            Full.Clear();
            InFull.Clear();
            // Four bytes for the leading count plus every place as a holder; each online player's
            // holder is then swapped for its full entry.
            long bytes = 4 + (long)HolderBytes * history.Count;
            foreach (var player in net.m_players)
            {
                int place = HistoryIndex.IndexOf(player.m_userInfo.m_id);
                // Players with no place, and a second row with the same place, are skipped so that
                // each entry is counted once.
                if (place < 0 || !InFull.Add(place))
                {
                    continue;
                }
                Full.Add(place);
                bytes += Size(history[place]) - HolderBytes;
            }
            Full.Sort();
            return bytes;
        }

        /// <summary>
        /// Keeps the longest prefix of Full, in place order, whose entries plus the holders before
        /// them fit the cap. It drops the rest from Full and InFull and returns how many places to
        /// send. Each step pays (place - next) holders for the gap plus the entry's size.
        /// </summary>
        private static int Cut(List<ZNet.CrossNetworkUserInfo> history)
        {
            long bytes = 4;
            int next = 0;
            int i = 0;
            while (i < Full.Count)
            {
                int place = Full[i];
                long spent = bytes + (place - next) * (long)HolderBytes;
                long entry = Size(history[place]);
                if (spent + entry > MaxBytes)
                {
                    break;
                }
                bytes = spent + entry;
                next = place + 1;
                i++;
            }
            // The first dropped place bounds the end, so a player whose entry did not fit is not
            // even sent as a holder and Reaches is false for them; when nothing was dropped, the
            // bound is the history length.
            int rest = i < Full.Count ? Full[i] : history.Count;
            for (int later = i; later < Full.Count; later++)
            {
                InFull.Remove(Full[later]);
            }
            Full.RemoveRange(i, Full.Count - i);
            // Leftover bytes buy holders after the last kept entry. Example: 262,000 bytes spent
            // with next at 100 leaves 144 bytes, room for 20 holders, so the end is 120 unless the
            // first dropped place comes earlier.
            return (int)Math.Min(next + (MaxBytes - bytes) / HolderBytes, rest);
        }

        private static void AddRecent(List<ZNet.CrossNetworkUserInfo> history, long bytes)
        {
            // Asks for recently seen places first, then for enough newest places that up to
            // RecentPlayers can still be added after skipping those already in Full.
            SeenPlayers.Candidates(history, Candidates, RecentPlayers + Full.Count);
            // A candidate that is a duplicate or too big is skipped without ending the loop, so a
            // smaller later entry can still fit.
            for (int added = 0, i = 0; i < Candidates.Count && added < RecentPlayers; i++)
            {
                if (TryAdd(history, Candidates[i], ref bytes))
                {
                    added++;
                }
            }
            // Restores the ascending order Write depends on, because added places arrive in
            // candidate order.
            Full.Sort();
        }

        private static bool TryAdd(List<ZNet.CrossNetworkUserInfo> history, int place, ref long bytes)
        {
            if (InFull.Contains(place))
            {
                return false;
            }
            // Swapping a holder for an entry costs the entry's full size minus the holder it
            // replaces.
            long extra = Size(history[place]) - HolderBytes;
            if (bytes + extra > MaxBytes)
            {
                return false;
            }
            InFull.Add(place);
            Full.Add(place);
            bytes += extra;
            return true;
        }

        private static void Write(List<ZNet.CrossNetworkUserInfo> history, int end)
        {
            // The leading int is the number of places, held or full, that follow.
            Pkg.Clear();
            Pkg.Write(end);

            int next = 0;
            // Example: Full {2, 5} with end 8 writes 2 holders, entry 2, 2 holders, entry 5, then
            // 2 holders.
            foreach (int place in Full)
            {
                WriteHolders(place - next);
                WriteEntry(history[place]);
                next = place + 1;
            }
            WriteHolders(end - next);
        }

        private static void WriteEntry(ZNet.CrossNetworkUserInfo entry)
        {
            // Size counts these same four fields, so the two methods must change together; a null
            // name goes out as an empty string.
            Pkg.Write(entry.m_id.ToString());
            Pkg.Write(entry.m_displayName ?? string.Empty);
            Pkg.Write(entry.m_serverAssignedDisplayName ?? string.Empty);
            Pkg.Write(entry.m_playfabId ?? string.Empty);
        }

        private static void WriteHolders(int count)
        {
            // Writes whole runs of the prebuilt buffer, so 1,200 holders go out as 512, 512 and
            // 176; a zero or negative count writes nothing.
            for (; count > 0; count -= HolderRun)
            {
                Pkg.m_writer.Write(Holders, 0, Math.Min(count, HolderRun) * HolderBytes);
            }
        }

        private static void Keep()
        {
            // Flushing first makes the stream length cover everything written.
            Pkg.m_writer.Flush();
            int size = (int)Pkg.m_stream.Length;
            ArraySegment<byte> bytes;
            // A package over the cap, or an unreachable buffer, makes the build throw;
            // HistorySend's prefix catches it and hands the send back to the game.
            if (size > MaxBytes || !Pkg.m_stream.TryGetBuffer(out bytes))
            {
                throw new InvalidOperationException(
                    "the player history came to " + size + " bytes, more than " + MaxBytes);
            }
            // An identical rebuild keeps Version, so peers that already hold this version are not
            // sent it again.
            if (size == _lastSize && Same(bytes, size))
            {
                return;
            }
            if (_last.Length < size)
            {
                // Grows to at least double the old size, so small repeated growth does not
                // reallocate on every build.
                _last = new byte[Math.Max(size, _last.Length * 2)];
            }
            Buffer.BlockCopy(bytes.Array, bytes.Offset, _last, 0, size);
            _lastSize = size;
            Version++;
        }

        /// <summary>
        /// Compares the new package byte by byte with the kept copy; the caller has already matched
        /// the sizes.
        /// </summary>
        private static bool Same(ArraySegment<byte> bytes, int size)
        {
            byte[] array = bytes.Array;
            int start = bytes.Offset;
            for (int i = 0; i < size; i++)
            {
                if (array[start + i] != _last[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static void Tell(int players, int end)
        {
            // 2 means places were cut off the end, 1 means some places go only as holders, and 0
            // means every place goes in full. Example: 500 players, end 500 and 260 sent in full
            // gives 1.
            int mix = end < players ? 2 : Full.Count < players ? 1 : 0;
            // Each kind is logged once per session, so a build that changes kind logs the new kind
            // once.
            if ((_told & (1 << mix)) != 0)
            {
                return;
            }
            _told |= 1 << mix;
            if (mix == 2)
            {
                HighSeat.Log.LogWarning(
                    "the player history (" + players + " players) is too big to send whole even as places: " +
                    "the first " + end + " places go out, and a player whose own place is further on gets no history " +
                    "(pieces they build record no author)");
                return;
            }
            HighSeat.Log.LogInfo(mix == 1
                ? "player history: " + players + " players, " + Full.Count +
                  " sent in full and the rest as places (" + _lastSize + " bytes)"
                : "player history: " + players + " players, all sent in full (" + _lastSize + " bytes)");
        }

        /// <summary>
        /// Predicted written size of an entry: each of the four strings plus its length prefix,
        /// matching what WriteEntry writes.
        /// </summary>
        private static long Size(ZNet.CrossNetworkUserInfo entry)
        {
            return Text(IdBytes(entry.m_id)) +
                Text(Utf8(entry.m_displayName)) +
                Text(Utf8(entry.m_serverAssignedDisplayName)) +
                Text(Utf8(entry.m_playfabId));
        }

        private static int IdBytes(Splatform.PlatformUserID id)
        {
            // Counts the platform name, one extra byte, and the user id; an invalid id counts as
            // empty.
            return id.IsValid ? Utf8(id.m_platform.ToString()) + 1 + Utf8(id.m_userID) : 0;
        }

        private static int Utf8(string text)
        {
            return text == null ? 0 : System.Text.Encoding.UTF8.GetByteCount(text);
        }

        private static long Text(int bytes)
        {
            // Adds the size of a 7-bit-encoded length prefix: one byte below 128, two below
            // 16,384, and so on up to five. Example: a 200-byte string costs 202.
            return bytes + (bytes < 128 ? 1 : bytes < 16384 ? 2 :
                bytes < 2097152 ? 3 : bytes < 268435456 ? 4 : 5);
        }

        private static byte[] MakeHolders()
        {
            byte[] holder = { 3, 72, 95, 48, 0, 0, 0 }; // "H_0" plus two empty strings
            // One run of HolderRun copies of the holder, shared by every WriteHolders call.
            var run = new byte[HolderRun * HolderBytes];
            for (int i = 0; i < HolderRun; i++)
            {
                Buffer.BlockCopy(holder, 0, run, i * HolderBytes, HolderBytes);
            }
            return run;
        }
    }

    /// <summary>
    /// Takes over the game's history send while the Send part is on. The package goes once to each
    /// reachable, ready peer, and later versions are pushed by Spread.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.SendHistoricalPlayerList))]
    internal static class HistorySend
    {
        /// <summary>
        /// The least time between two spreads that actually sent something.
        /// </summary>
        private const float SpreadSeconds = 10f;
        /// <summary>
        /// How long Spread holds a new version while the game's history-updated flag stays set.
        /// </summary>
        private const float WaitSeconds = 30f;
        private const string Rpc = "HistoricalPlayerList";

        /// <summary>
        /// The game's static HistoricalPlayerListSent event, read by reflection so that Send can
        /// still raise it after skipping the game's method.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SentEvent =
            HarmonyLib.AccessTools.Field(typeof(ZNet), "HistoricalPlayerListSent");
        /// <summary>
        /// Version last given to each peer; a peer missing from it has not been given the package
        /// this session.
        /// </summary>
        private static readonly Dictionary<ZNetPeer, int> Held = new Dictionary<ZNetPeer, int>();
        private static readonly Dictionary<ZNetPeer, int> Kept = new Dictionary<ZNetPeer, int>();
        private static float _lastSpread = float.NegativeInfinity;
        /// <summary>
        /// Infinity while no version is waiting; otherwise the time Send first saw a version that
        /// Spread has not yet sent.
        /// </summary>
        private static float _waitingSince = float.PositiveInfinity;
        /// <summary>
        /// The version most recently spread, compared against HistoryOut.Version by both Send and
        /// Spread.
        /// </summary>
        private static int _spreadVersion;

        public static bool EventFound { get { return SentEvent != null && SentEvent.IsStatic; } }

        public static void Reset()
        {
            Held.Clear();
            _lastSpread = float.NegativeInfinity;
            _waitingSince = float.PositiveInfinity;
            _spreadVersion = 0;
            HistoryOut.Reset();
        }

        /// <summary>
        /// Runs last among prefixes and leaves the call alone when an earlier prefix has already
        /// skipped the original.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static bool Prefix(ZNet __instance, bool __runOriginal)
        {
            if (!__runOriginal || !ListGate.Active(ListGate.Part.Send, __instance))
            {
                return true;
            }
            try
            {
                Send(__instance);
                // Returning false skips the game's own send. After a throw the part is off for the
                // session, and the game's send runs for this call.
                return false;
            }
            catch (Exception e)
            {
                ListGate.Fail(ListGate.Part.Send, e);
                return true;
            }
        }

        private static void Send(ZNet net)
        {
            // Brings the history up to date before the package is built from it.
            net.UpdatePlayerHistory();
            if (net.m_peers.Count > 0)
            {
                HistoryOut.Build(net);
                // Starts the wait clock when a not-yet-spread version first appears; later builds
                // leave the clock alone, so the wait counts from the first change.
                if (HistoryOut.Version != _spreadVersion &&
                    float.IsPositiveInfinity(_waitingSince))
                {
                    _waitingSince = UnityEngine.Time.unscaledTime;
                }
                foreach (var peer in net.m_peers)
                {
                    // Only peers never given the package are sent it here; peers holding an older
                    // version wait for Spread.
                    if (peer.IsReady() && !Held.ContainsKey(peer) && HistoryOut.Reaches(net, peer))
                    {
                        Give(peer);
                    }
                }
            }
            // The event gets the whole history, not the trimmed package, and it is raised even
            // when there are no peers.
            var sent = SentEvent.GetValue(null) as Action<IReadOnlyList<ZNet.CrossNetworkUserInfo>>;
            if (sent != null)
            {
                sent(ZNet.m_world.m_playerHistory);
            }
        }

        /// <summary>
        /// Runs after each player list send. It gives the current version to ready, reachable peers
        /// that hold an older one, at most once per SpreadSeconds.
        /// </summary>
        public static void Spread(ZNet net, float now)
        {
            if (!HistoryOut.Built || HistoryOut.Version == _spreadVersion)
            {
                return;
            }
            if (now - _lastSpread < SpreadSeconds)
            {
                return;
            }
            // While the game's flag is set, the send is held for up to WaitSeconds after the
            // change was first seen, so a run of changes goes out once.
            if (net.m_historicalPlayerListUpdated && now - _waitingSince < WaitSeconds)
            {
                return;
            }
            foreach (var peer in net.m_peers)
            {
                int version;
                if (peer.IsReady() && Held.TryGetValue(peer, out version) &&
                    version != HistoryOut.Version && HistoryOut.Reaches(net, peer))
                {
                    Give(peer);
                    // Only an actual send restarts the throttle.
                    _lastSpread = now;
                }
            }
            // The version counts as spread even if no peer needed it, so the checks above stop
            // passing until a new version appears.
            _spreadVersion = HistoryOut.Version;
            _waitingSince = float.PositiveInfinity;
            Prune(net);
        }

        private static void Give(ZNetPeer peer)
        {
            peer.m_rpc.Invoke(Rpc, new object[] { HistoryOut.Package });
            Held[peer] = HistoryOut.Version;
        }

        /// <summary>
        /// Drops entries for peers that have left. It runs only when Held has more entries than
        /// there are peers, and copies the kept entries through Kept.
        /// </summary>
        private static void Prune(ZNet net)
        {
            if (Held.Count <= net.m_peers.Count)
            {
                return;
            }
            Kept.Clear();
            foreach (var peer in net.m_peers)
            {
                int version;
                if (Held.TryGetValue(peer, out version))
                {
                    Kept[peer] = version;
                }
            }
            Held.Clear();
            foreach (var kept in Kept)
            {
                Held[kept.Key] = kept.Value;
            }
        }
    }

    /// <summary>
    /// Marks this pass's players as seen, then lets HistorySend push any waiting version; a throw
    /// turns the Send part off.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.SendPlayerList))]
    internal static class HistoryTick
    {
        private static void Postfix(ZNet __instance)
        {
            if (!ListGate.Active(ListGate.Part.Send, __instance))
            {
                return;
            }
            try
            {
                SeenPlayers.Touch(__instance.m_players);
                HistorySend.Spread(__instance, UnityEngine.Time.unscaledTime);
            }
            catch (Exception e)
            {
                ListGate.Fail(ListGate.Part.Send, e);
            }
        }
    }
}
