using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace HighSeat
{
    /// One peer's turn: read its zone, pack a package for it and send it.
    internal static class PeerSend
    {
        /// What each ZDOData may amount to, so one report of one player does
        /// not stand in front of the rest for its whole send buffer: for most
        /// sockets, then for crossplay sockets.
        private const int RoundBytes = 25600;
        private const int CrossplayBytes = 10240;
        /// What the server sends in a second across all peers.
        private const int ServerBytesPerSecond = 64 << 20;
        /// Below this there is no use running: the peer keeps its place.
        private const int MinBytes = 2 << 10;
        /// The most peers one batch takes.
        private const int MaxBatch = 32;

        private static int _count;
        private static int _share = RoundBytes;
        private static readonly SendSlot[] Slots = MakeSlots();

        /// The share of one round's server-wide allowance each peer gets,
        /// from what is connected now: one round's worth of bytes if there is
        /// no peer, otherwise the allowance divided among them.
        public static void Share(int players)
        {
            // At 20 rounds a second: 67108864 / 20 = 3355443 bytes a round, so 10 players get
            // 335544 each. Budget takes the smaller of this and the socket's buffer, so the share
            // only binds from 132 players on (3355443 / 132 = 25420).
            _share = players > 0 ? ServerBytesPerSecond / 20 / players : RoundBytes;
        }

        /// Prepares and sends the next peers batch by batch, until the order
        /// runs out or the time is spent. Returns the place for the next round,
        /// and always runs at least one batch: when a clock reading puts one
        /// batch past the frame's budget, the peers after it would otherwise
        /// never come up.
        public static int Serve(ZDOMan man, List<PeerSync> order, int next, Stopwatch clock, long until)
        {
            bool first = true;
            while (next < order.Count)
            {
                int want = BatchCost.Players(until - clock.ElapsedTicks, PrepPool.Lanes, MaxBatch);
                // A want of zero ends the round only after the first batch.
                if (want == 0 && !first) break;
                // Never less than one peer, so a batch always takes someone.
                next = Fill(order, next, Math.Max(want, 1));
                first = false;
                // Fill may find no peer with work or room, and then there is nothing to run.
                if (_count > 0) Run(man, clock);
            }
            return next;
        }

        public static void Clear()
        {
            // Every slot is wiped, not only those of the last batch.
            _count = Slots.Length;
            ClearBatch();
            PrepPool.Clear();
        }

        private static void ClearBatch()
        {
            // While the pool is hung a worker may not have left its batch, so its slots and the
            // records made ahead are left untouched.
            for (int i = 0; i < _count && !PrepPool.Hung; i++)
            {
                Slots[i].ToSend.Clear();
                Slots[i].Peer = null;
            }
            _count = 0;
            if (!PrepPool.Hung) Premade.Clear();
        }

        /// The buffers are used again at the next frame, so they are made once.
        private static SendSlot[] MakeSlots()
        {
            SendSlot[] slots = new SendSlot[MaxBatch];
            for (int i = 0; i < slots.Length; i++) slots[i] = new SendSlot();
            return slots;
        }

        /// Takes on up to the wanted number of peers with something to send and
        /// room in their socket buffers, each with the share it may fill, and
        /// returns the place after the last one looked at.
        private static int Fill(List<PeerSync> order, int next, int want)
        {
            _count = 0;
            while (next < order.Count && _count < want)
            {
                PeerSync ps = order[next++];
                if (ps.Gone || !ps.HasWork) continue;
                int budget = Budget(ps.Peer.m_peer.m_socket);
                // A peer whose socket already holds nearly its whole share is passed over for this
                // round.
                if (budget < MinBytes) continue;
                SendSlot slot = Slots[_count++];
                slot.Peer = ps;
                slot.Budget = budget;
                slot.Deltas = DeltaPeers.Of(ps.Peer.m_peer) != null;
                slot.Prepared = false;
            }
            return next;
        }

        /// What this peer may take this round: its round buffer's share, less
        /// what is already queued on its socket.
        private static int Budget(ISocket socket)
        {
            int buffer = socket is ZPlayFabSocket ? CrossplayBytes : RoundBytes;
            // Negative when more is queued than the buffer allows; Fill drops such a peer by
            // MinBytes.
            return Mathf.Min(buffer, _share) - socket.GetSendQueueSize();
        }

        private static void Run(ZDOMan man, Stopwatch clock)
        {
            try
            {
                long start = clock.ElapsedTicks;
                // Taken before Prepare so the cost is measured against the lanes this batch used.
                int lanes = PrepPool.LanesFor(_count);
                PrepPool.Prepare(man, Slots, _count, Time.time);
                long prepared = clock.ElapsedTicks;
                for (int i = 0; i < _count; i++) Send(man, Slots[i]);
                long sent = clock.ElapsedTicks;
                BatchCost.Measured(_count, lanes, prepared - start, sent - prepared);
            }
            finally
            {
                ClearBatch();
            }
        }

        private static void Send(ZDOMan man, SendSlot slot)
        {
            // The peer may have left between preparing and sending.
            if (slot.Peer.Gone) return;
            // The forced records go into the list first, so this package carries them.
            man.AddForceSendZdos(slot.Peer.Peer, slot.ToSend);
            Package.Send(man, slot.Peer, slot.ToSend, slot.Budget);
        }
    }
}
