using System.Collections.Generic;

namespace HighSeat
{
    /// One peer's place in a batch: who, how many bytes it may take this
    /// round, whether it reads deltas, and the list its lane made for it.
    internal sealed class SendSlot
    {
        public PeerSync Peer;
        public int Budget;
        public bool Deltas;

        /// Set by the lane that made ToSend; Recover redoes a slot left unset.
        public bool Prepared;

        /// What the peer is owed this round, in send order.
        public readonly List<ZDO> ToSend = new List<ZDO>();

        /// How many of ToSend the lane listed, before any forced record joins them.
        public int Fresh;
    }
}
