using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;

namespace HighSeat
{
    /// <summary>
    /// Replaces the game's per-frame ownership release pass while the server
    /// run is active. Every couple of seconds a round starts: the server's own
    /// turn first, then one turn per peer, each releasing the objects near
    /// that turn's reference position. The turns are spread over frames and
    /// taken within a per-frame time budget.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseZDOS))]
    static class OwnershipRounds
    {
        private const float RoundSeconds = 2f;
        private const double BudgetMs = 2.0;
        /// <summary>
        /// Upper number of frames a round is spread over.
        /// </summary>
        private const int FramesPerRound = 60;
        private static readonly double TicksPerMs =
            Stopwatch.Frequency / 1000.0;

        public static int Round { get; private set; }

        /// <summary>
        /// The round's remaining turns, held between frames.
        /// </summary>
        private static readonly List<ZDOMan.ZDOPeer> Turns =
            new List<ZDOMan.ZDOPeer>();
        private static bool _serverTurn;
        private static int _next;
        private static float _timer;

        /// <returns>whether the original release runs</returns>
        private static bool Prefix(ZDOMan __instance, float dt)
        {
            if (!ServerRun.Active)
            {
                return true;
            }
            // The timer restarts only when a round starts, so it keeps running during a long round
            // and the next round can begin as soon as that one ends.
            _timer += dt;
            if (!Running() && _timer > RoundSeconds)
            {
                Start(__instance);
            }
            Take(__instance);
            // Returning false skips the game's release on every frame while the run is active,
            // including the frames between rounds.
            return false;
        }

        private static bool Running()
        {
            return _serverTurn || _next < Turns.Count;
        }

        private static void Start(ZDOMan man)
        {
            _timer = 0f;
            Round++;
            Turns.Clear();
            // The peers are copied when the round starts, so a peer that joins mid-round waits for
            // the next round.
            Turns.AddRange(man.m_peers);
            _next = 0;
            _serverTurn = true;
            Ownership.BeginRound();
        }

        /// <summary>
        /// Whole turns until the frame's budget is reached. A minimum share of
        /// the round's turns always runs, so the round fits its frames.
        /// </summary>
        private static void Take(ZDOMan man)
        {
            long start = Stopwatch.GetTimestamp();
            // At least one turn per frame, and enough that a round ends within sixty frames: 59
            // turns give 1 per frame, 60 give 2 and 120 give 3.
            int minTurns = (Turns.Count + FramesPerRound)
                / FramesPerRound;
            int taken = 0;
            // The minimum share runs even past the budget. Further turns run only while under two
            // milliseconds, and a turn is never cut short.
            while (Running() && (taken < minTurns
                || (Stopwatch.GetTimestamp() - start) / TicksPerMs < BudgetMs))
            {
                One(man);
                taken++;
            }
            if (!Running())
            {
                // Clearing drops the peer references once the round is done.
                Turns.Clear();
                _next = 0;
            }
        }

        /// <summary>
        /// One turn: the server's own release around its reference position,
        /// or the next peer's around that peer's, if the peer is still there.
        /// </summary>
        private static void One(ZDOMan man)
        {
            if (_serverTurn)
            {
                _serverTurn = false;
                man.ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(),
                    ZDOMan.GetSessionID());
                return;
            }
            // _next moves on before the check, so a peer that left still uses up its turn.
            ZDOMan.ZDOPeer peer = Turns[_next++];
            if (!man.m_peers.Contains(peer))
            {
                return;
            }
            man.ReleaseNearbyZDOS(peer.m_peer.m_refPos, peer.m_peer.m_uid);
        }
    }
}
