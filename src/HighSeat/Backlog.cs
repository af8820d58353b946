/*
 * Keeps a peer's pending set bounded: once it holds more than 4096 ids, every id still to send,
 * from pending and from the unfed backlog, is keyed by SendOrder, with distant-zone ids pushed
 * after near ones, then sorted and stored as the peer's backlog. Each Prepare then tops pending
 * back up to 1280 ids from the backlog cursor, and the backlog is emptied once fully fed. Setting
 * aside also clears pending and the peer's holds.
 */
using System;
using UnityEngine;

namespace HighSeat
{
    /// <summary>Sets a large pending queue aside in send order and feeds it back in batches, near zones first.</summary>

    internal sealed class Backlog
    {
        private const int BigSet = 4096;
        private const int Feed = 1280;
        private const double DistantAfter = 1e8;

        private double[] _keys = new double[BigSet];
        private ZDOID[] _ids = new ZDOID[BigSet];
        private int _count;

        /// <summary>Once pending grows big, sets the queue aside to shed by zone and feeds back a batch.</summary>
        public void Prepare(ZDOMan man, PeerSync ps, Vector3 refPos, float time)
        {
            if (ps.Pending.Count > BigSet) SetAside(man, ps, refPos, time);
            FeedPending(ps);
        }

        public static int Left(PeerSync ps) => ps.Backlog.Count - ps.BacklogAt;

        private void SetAside(ZDOMan man, PeerSync ps, Vector3 refPos, float time)
        {
            _count = 0;
            foreach (ZDOID id in ps.Pending) AddKeyed(man, ps, id, refPos, time);
            // Only backlog entries past the cursor are still unfed, and those also in pending are
            // skipped so each id is keyed once.
            for (int k = ps.BacklogAt; k < ps.Backlog.Count; k++)
                if (!ps.Pending.Contains(ps.Backlog[k])) AddKeyed(man, ps, ps.Backlog[k], refPos, time);
            Array.Sort(_keys, _ids, 0, _count);   // send order, distant zones after the near ones
            Store(ps);
        }

        private void Store(PeerSync ps)
        {
            ps.Backlog.Clear();
            for (int k = 0; k < _count; k++) ps.Backlog.Add(_ids[k]);
            ps.BacklogAt = 0;
            // Pending is emptied and trimmed and holds cleared, so only the sorted backlog feeds
            // pending from here and nothing in it sits out rounds.
            ps.Pending.Clear();
            ps.Pending.TrimExcess();
            ps.Holds.Clear();
        }

        private void AddKeyed(ZDOMan man, PeerSync ps, ZDOID id, Vector3 refPos, float time)
        {
            byte level = man.m_objectsByID.TryGetValue(id, out ZDO zdo) ? ps.LevelOf(zdo) : AreaShape.Out;
            // An id whose ZDO is gone or lies outside the peer's area is dropped, which also
            // guarantees zdo is set below.
            if (level == AreaShape.Out) return;
            bool known = ps.Peer.m_zdos.TryGetValue(id, out ZDOMan.ZDOPeer.PeerZDOInfo info);
            // A peer already holding the current revisions gets nothing.
            if (known && !Newer(zdo, info)) return;
            Grow();
            double key = SendOrder.Key(ps.Peer.m_peer.m_uid, zdo, refPos, time, known, info.m_syncTime);
            _keys[_count] = level == AreaShape.Distant ? key + DistantAfter : key;   // distant zones sort after the near ones
            _ids[_count] = id;
            _count++;
        }

        private static bool Newer(ZDO zdo,ZDOMan.ZDOPeer.PeerZDOInfo info) =>
            zdo.OwnerRevision > info.m_ownerRevision || zdo.DataRevision > info.m_dataRevision;

        private void Grow()
        {
            if (_count == _keys.Length)
            {
                // Doubling keeps appends cheap over time; the arrays start at 4096 entries.
                Array.Resize(ref _keys, _count * 2);
                Array.Resize(ref _ids, _count * 2);
            }
        }

        private static void FeedPending(PeerSync ps)
        {
            var backlog = ps.Backlog;
            // With pending at 1000, this takes 280 ids from the backlog and advances BacklogAt by
            // 280.
            while (ps.Pending.Count < Feed && ps.BacklogAt < backlog.Count)
                ps.Pending.Add(backlog[ps.BacklogAt++]);
            // A fully fed backlog is cleared and trimmed so its memory is released.
            if (backlog.Count > 0 && ps.BacklogAt >= backlog.Count)
            {
                backlog.Clear();
                backlog.TrimExcess();
                ps.BacklogAt = 0;
            }
        }
    }
}
