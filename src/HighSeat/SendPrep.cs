using System;
using System.Collections.Generic;
using UnityEngine;

namespace HighSeat
{
    /// Makes one peer's list for a round on a send lane: what it is owed,
    /// nearest first and distant zones last, less what sits out a hold. A
    /// lane touches only its own slot's peer and reads the rest, so any
    /// number of lanes can run at once.
    internal sealed class SendPrep
    {
        /// Distant keys go after near ones, which SendOrder keeps below this.
        private const double DistantAfter = 1e8;

        /// Up to this many watchers a record goes to all of them every round,
        /// and no ranking is needed.
        private const int Crowd = 10;

        private readonly Backlog _backlog = new Backlog();
        private readonly CrowdRank _rank = new CrowdRank();
        private readonly List<ZDOID> _drop = new List<ZDOID>();
        private double[] _keys = new double[256];
        private ZDO[] _zdos = new ZDO[256];
        private int _count;

        public void Run(ZDOMan man, SendSlot slot, float time)
        {
            PeerSync ps = slot.Peer;
            ZDOMan.ZDOPeer peer = ps.Peer;
            Vector3 refPos = peer.m_peer.GetRefPos();
            int round = SyncLoop.Round;
            int live = 0;
            // A slot a hung pool left is not cleared by the batch, so it starts empty here.
            slot.ToSend.Clear();
            _backlog.Prepare(man, ps, refPos, time);
            foreach (ZDOID id in ps.Pending)
            {
                byte level = man.m_objectsByID.TryGetValue(id, out ZDO zdo) ? ps.LevelOf(zdo) : AreaShape.Out;
                bool known = peer.m_zdos.TryGetValue(id, out ZDOMan.ZDOPeer.PeerZDOInfo info);
                // Gone, out of the area, or held as it stands: nothing to send, so it leaves the queue.
                if (level == AreaShape.Out || known && zdo.OwnerRevision <= info.m_ownerRevision &&
                    zdo.DataRevision <= info.m_dataRevision)
                {
                    _drop.Add(id);
                    continue;
                }
                // A held record stays pending until its round comes.
                if (ps.Holds.Waiting(id, round, out _))
                {
                    live++;
                    continue;
                }
                double key = SendOrder.Key(peer.m_peer.m_uid, zdo, refPos, time, known, info.m_syncTime);
                Add(level == AreaShape.Distant ? key + DistantAfter : key, zdo);
            }
            foreach (ZDOID id in _drop) ps.Pending.Remove(id);
            _drop.Clear();
            Array.Sort(_keys, _zdos, 0, _count);
            for (int k = 0; k < _count; k++)
            {
                ZDO zdo = _zdos[k];
                slot.ToSend.Add(zdo);
                // Only a record sent again can sit out rounds: a new one always goes.
                if (peer.m_zdos.ContainsKey(zdo.m_uid)) Hold(ps, zdo, refPos, round);
            }
            slot.Fresh = _count;
            ps.Holds.Prune(live);
            Array.Clear(_zdos, 0, _count);
            _count = 0;
        }

        public void Clear()
        {
            Array.Clear(_zdos, 0, _count);
            _count = 0;
            _drop.Clear();
            _rank.Clear();
        }

        private void Add(double key, ZDO zdo)
        {
            if (_count == _keys.Length)
            {
                Array.Resize(ref _keys, _count * 2);
                Array.Resize(ref _zdos, _count * 2);
            }
            _keys[_count] = key;
            _zdos[_count++] = zdo;
        }

        /// In a crowd, a record goes every round only to its ten nearest
        /// watchers; the rest sit out one or three rounds after each send.
        private void Hold(PeerSync ps, ZDO zdo, Vector3 refPos, int round)
        {
            List<Interest.Watch> watchers = Interest.At(zdo.GetSectorIndex().Sector);
            if (watchers == null || watchers.Count <= Crowd) return;
            Vector3 at = zdo.GetPosition();
            _rank.Clear();
            foreach (Interest.Watch watch in watchers) _rank.Add((watch.Peer.Peer.m_peer.GetRefPos() - at).sqrMagnitude);
            _rank.Measure();
            float distance2 = (refPos - at).sqrMagnitude;
            int every = _rank.Every(distance2);
            if (every > 1) ps.Holds.Add(zdo.m_uid, new Holds.Hold { Sent = round, Every = every, Distance2 = distance2 });
        }
    }
}
