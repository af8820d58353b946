using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HighSeat
{
    /// The game's ZDOData send: the same message with the same wire format,
    /// read by the game's client handler.
    internal static class Package
    {
        /// <summary>
        /// The hash the game's handler is registered under, so a client reads this package as its
        /// own ZDOData.
        /// </summary>
        private static readonly int MethodHash = Method.GetStableHashCode();
        private static readonly ZPackage Pkg = new ZPackage();
        private const string Method = "ZDOData";

        /// <summary>
        /// Filled only while records are forced, so a record listed twice goes into one package
        /// once.
        /// </summary>
        private static readonly HashSet<ZDOID> InPackage = new HashSet<ZDOID>();

        /// The records just packed for a peer, and what each of them said, so
        /// what was sent can be checked against what is known and told once it
        /// has been delivered.
        private static readonly List<ZDO> Written = new List<ZDO>();

        /// <summary>
        /// Kept in step with Written: entry i is what was told of record i.
        /// </summary>
        private static readonly List<Records.Span> Sent = new List<Records.Span>();

        private static int _lengthAt;

        /// Builds this peer's package and sends it: the drops, then as many
        /// records as the buffer holds. What was written is remembered as
        /// told, and what is left over is taken up again on the next frame.
        public static void Send(ZDOMan man, PeerSync ps, List<ZDO> toSend, int budget)
        {
            try
            {
                bool deltas = DeltaPeers.Of(ps.Peer.m_peer) != null;
                // Start is the offset just past the length field, and the budget is counted from
                // there, not from the package's first byte.
                int start = Begin(deltas);

                WriteDrops(ps.Peer.m_invalidSector);
                WriteObjects(ps.Peer, toSend, start + budget, deltas);
                WriteEnd(deltas);

                // With no drops and no records there is nothing to tell, so nothing is sent and
                // nothing is settled.
                if ((Written.Count > 0 || ps.Peer.m_invalidSector.Count > 0) &&
                    Deliver(ps.Peer.m_peer.m_rpc, start))
                {
                    Settle(man, ps);
                }
            }
            finally
            {
                // Cleared even when writing throws, so the next peer never starts with this one's
                // records.
                Written.Clear();
                Sent.Clear();
                InPackage.Clear();
            }
        }

        private static int Begin(bool deltas)
        {
            Pkg.Clear();
            Pkg.Write(deltas ? DeltaFormat.DataHash : MethodHash);
            if (ZRpc.m_DEBUG) Pkg.Write(deltas ? DeltaFormat.DataRpc : Method);
            // The place of the length field, written as zero now and filled in by Deliver once the
            // size is known.
            _lengthAt = Pkg.Size();
            Pkg.Write(0);
            int start = Pkg.Size();
            if (deltas) Pkg.Write((byte)1);
            return start;
        }

        private static void WriteEnd(bool deltas)
        {
            if (deltas) Pkg.Write(DeltaFormat.End);
            else Pkg.Write(ZDOID.None);
        }

        /// The length in place and the package handed to the socket, with the
        /// accounting the game keeps. False when the peer has gone.
        private static bool Deliver(ZRpc rpc, int start)
        {
            if (!rpc.IsConnected()) return false;

            int bytes = Pkg.Size();
            Pkg.m_stream.Position = _lengthAt;
            // The length counts only what follows the field: a 5000-byte package with start 30
            // gets 4970.
            Pkg.m_writer.Write(bytes - start);
            Pkg.m_writer.Flush();
            // Back at the end, so the whole package is sent and not only up to the length field.
            Pkg.m_stream.Position = bytes;
            rpc.m_sentPackages++;
            rpc.m_sentData += bytes;
            rpc.m_socket.Send(Pkg);
            return true;
        }

        private static void WriteDrops(HashSet<ZDOID> drops)
        {
            Pkg.Write(drops.Count);
            foreach (ZDOID id in drops) Pkg.Write(id);
        }

        /// Records go in while the buffer has room, one at a time: the first is
        /// always sent, so a record bigger than the buffer still goes on its own
        /// instead of holding the queue forever.
        private static void WriteObjects(ZDOMan.ZDOPeer peer, List<ZDO> toSend, int limit, bool deltas)
        {
            bool force = peer.m_forceSend.Count > 0;
            foreach (ZDO zdo in toSend)
            {
                // Checked before each record, so the last one written may run past the limit by
                // its own size.
                if (Pkg.Size() > limit) return;
                // While records are forced, one listed twice goes in once.
                if (force && !InPackage.Add(zdo.m_uid)) continue;
                Sent.Add(deltas ? DeltaWriter.Write(Pkg, zdo, peer) : Records.Write(Pkg, zdo, peer));
                Written.Add(zdo);
            }
        }

        /// What was told is what is known, so the peer is not told again of a
        /// record that has not changed since, and is still asked for a forced
        /// one until its revisions have been told in full.
        private static void Settle(ZDOMan man, PeerSync ps)
        {
            ZDOMan.ZDOPeer peer = ps.Peer;
            peer.m_invalidSector.Clear();
            float now = Time.time;
            bool forced = peer.m_forceSend.Count > 0;
            for (int i = 0; i < Written.Count; i++)
            {
                ZDO zdo = Written[i];
                Records.Span told = Sent[i];
                // What was told is stored, not what the record holds now, so a record changed
                // while it was written is sent again.
                peer.m_zdos[zdo.m_uid] = new ZDOMan.ZDOPeer.PeerZDOInfo(told.DataRevision, told.OwnerRevision, now);
                // A record changed since it was written stays pending and forced.
                if (told.DataRevision != zdo.DataRevision || told.OwnerRevision != zdo.OwnerRevision) continue;
                if (forced) peer.m_forceSend.Remove(zdo.m_uid);
                ps.Pending.Remove(zdo.m_uid);
            }
            man.m_zdosSent += Written.Count;
        }
    }
}
