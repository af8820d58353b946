using System.Collections.Generic;

namespace HighSeat
{
    /// What is remembered about one connected peer between syncs.
    internal sealed class PeerSync
    {
        public readonly ZDOMan.ZDOPeer Peer;

        /// What is taken from the backlog each round, oldest first.
        public readonly HashSet<ZDOID> Pending = new HashSet<ZDOID>();
        public readonly List<ZDOID> Backlog = new List<ZDOID>();
        /// <summary>
        /// Index into Backlog: what lies before it has already been taken.
        /// </summary>
        public int BacklogAt;

        /// The zone the baseline was last made for, and the shape that was used.
        public bool HasArea;
        public Vector2s Zone;
        public AreaShape Shape;

        /// When the whole of the area was last looked for again, to catch what
        /// changed while it was walked in pieces.
        public float LastFullCheck;

        /// Whether the peer has gone, the holds the peer asked for, and the
        /// load this second.
        public bool Gone;
        public readonly Holds Holds = new Holds();
        public int Seen;
        public int BytesThisSecond;

        public PeerSync(ZDOMan.ZDOPeer peer)
        {
            Peer = peer;
        }

        public bool HasWork
        {
            get
            {
                // Drops alone are work: a package with no records is still sent to carry them.
                return Pending.Count > 0
                       || BacklogAt < Backlog.Count
                       || Peer.m_forceSend.Count > 0
                       || Peer.m_invalidSector.Count > 0;
            }
        }

        /// The level of a record's sector, and the distant flag on it, for
        /// telling how far it is from the zone. The zone is taken from the
        /// record's sector.
        public byte LevelOf(ZDO zdo)
        {
            uint sector = zdo.GetSectorIndex().Sector;
            // A record at sector index 0 is out without looking at the shape.
            if (sector == 0) return AreaShape.Out;
            Vector2s zone = ZoneSystem.IndexToSector(sector);
            // The shape is looked up by the sector's offset from the peer's zone, not by its
            // absolute place.
            byte level = Shape.At(zone.x - this.Zone.x, zone.y - this.Zone.y);
            // Distant is kept only for distant records; any other record there counts as out.
            return level == AreaShape.Distant && !zdo.Distant ? AreaShape.Out : level;
        }

        /// What is remembered about this peer's view between syncs is no
        /// longer true when the game's list of that view is dropped.
        public void Forget()
        {
            Pending.Clear();
            Backlog.Clear();
            BacklogAt = 0;
            Holds.Clear();
        }
    }
}
