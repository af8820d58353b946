using System.Collections.Generic;

namespace HighSeat
{
    /// One PeerSync for each peer in the game's list, in the order they
    /// joined: a new peer starts clean, and a peer that left ends its state.
    internal static class SyncPeers
    {
        private static readonly List<PeerSync> Peers = new List<PeerSync>();
        private static readonly Dictionary<ZDOMan.ZDOPeer, PeerSync> ByPeer = new Dictionary<ZDOMan.ZDOPeer, PeerSync>();

        public static List<PeerSync> All
        {
            get { return Peers; }
        }

        /// Follows the game's list of peers for this round: each one there is
        /// seen, and any not seen has left without RemovePeer telling.
        public static void Sync(ZDOMan man, int round)
        {
            foreach (ZDOMan.ZDOPeer peer in man.m_peers)
            {
                if (!ByPeer.TryGetValue(peer, out PeerSync ps))
                {
                    ps = new PeerSync(peer);
                    ByPeer[peer] = ps;
                    Peers.Add(ps);
                }
                ps.Seen = round;
            }
            for (int i = Peers.Count - 1; i >= 0; i--)
                if (Peers[i].Seen != round) End(i);
        }

        public static void Left(ZNetPeer netPeer)
        {
            for (int i = Peers.Count - 1; i >= 0; i--)
                if (Peers[i].Peer.m_peer == netPeer) End(i);
        }

        /// Every peer's state ends, as when the loop stops.
        public static void Clear()
        {
            foreach (PeerSync ps in Peers) ps.Gone = true;
            Peers.Clear();
            ByPeer.Clear();
        }

        private static void End(int i)
        {
            PeerSync ps = Peers[i];
            // Gone first: a queued walk or a batch still holding the peer passes it over.
            ps.Gone = true;
            Interest.Remove(ps);
            ps.Forget();
            ByPeer.Remove(ps.Peer);
            Peers.RemoveAt(i);
        }
    }
}
