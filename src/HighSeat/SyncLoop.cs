using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace HighSeat
{
    /// The plug-in's ZDO send, in place of the game's on a server with Big
    /// server sync on. Twenty rounds a second, each within a slice of the
    /// frame: changes are handed to the peers that watch them, zones that
    /// came into a peer's area are walked, then peers are prepared and sent
    /// batch by batch, taking up where the last round stopped.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SendZDOToPeers))]
    internal static class SyncLoop
    {
        private const float RoundSeconds = 0.05f;
        private const double RoundMs = 5.0;

        private static readonly Stopwatch Clock = new Stopwatch();
        private static readonly long RoundTicks = (long)(RoundMs * Stopwatch.Frequency / 1000.0);

        private static ZDOMan _session;
        private static bool _running;
        private static bool _failed;
        private static bool _hungSaid;
        private static float _timer;
        private static int _next;

        /// The rounds run this session; holds count in them.
        public static int Round { get; private set; }

        private static bool Prefix(ZDOMan __instance, float dt)
        {
            // A new ZDOMan is a new session, and a new chance after a failure.
            if (!ReferenceEquals(__instance, _session))
            {
                Stop();
                _session = __instance;
                _failed = false;
            }
            if (_failed || ZNet.instance == null || !ZNet.instance.IsServer() || !Settings.BigServerSync.Value)
            {
                Stop();
                return true;
            }
            try
            {
                if (!_running) Start(__instance);
                _timer += dt;
                if (_timer < RoundSeconds) return false;
                _timer = 0f;
                Run(__instance);
                return false;
            }
            catch (Exception e)
            {
                Fail(e);
                return true;
            }
        }

        /// Hands sending back to the game's own code for the rest of this
        /// session, and says so once.
        public static void Fail(Exception e)
        {
            if (_failed) return;
            _failed = true;
            try { Stop(); }
            catch (Exception) { }
            Log.LogError("the ZDO send loop failed, so the game's own code sends for the rest of this session: " + e);
        }

        private static void Start(ZDOMan man)
        {
            Interest.Reset(man);
            FullCheck.Clear();
            Changes.Reset();
            SyncPeers.Clear();
            Records.Clear();
            PrepPool.Begin();
            Premade.Begin();
            RecordChecks.Begin();
            Round = 0;
            _timer = 0f;
            _next = 0;
            _running = true;
        }

        /// Ends every peer's state and everything kept between rounds.
        private static void Stop()
        {
            if (!_running) return;
            _running = false;
            SyncPeers.Clear();
            Interest.Clear();
            FullCheck.Clear();
            Changes.Reset();
            PeerSend.Clear();
            Records.Clear();
        }

        private static void Run(ZDOMan man)
        {
            Clock.Restart();
            Round++;
            float now = Time.time;
            RecordChecks.Frame(Time.unscaledTime);
            SyncPeers.Sync(man, Round);
            List<PeerSync> peers = SyncPeers.All;
            Changes.Watch(peers.Count > 0);
            foreach (PeerSync ps in peers) Interest.Update(man, ps);
            // What was recorded is handed out only once the last round's changes are all out.
            if (!Changes.HandingOut) Changes.Swap();
            Changes.HandOut(man, Clock, RoundTicks);
            FullCheck.SafetyNet(peers, now);
            FullCheck.Run(man, Clock, RoundTicks);
            PeerSend.Share(peers.Count);
            try
            {
                _next = PeerSend.Serve(man, peers, _next, Clock, RoundTicks);
            }
            catch (TimeoutException e) when (PrepPool.Hung)
            {
                // The batch's peers go in a later round, prepared on the main thread.
                if (!_hungSaid) Log.LogWarning("a send thread hung, so the main thread prepares alone from now on: " + e.Message);
                _hungSaid = true;
            }
            if (_next >= peers.Count) _next = 0;
            Records.Clear();
        }
    }
}
