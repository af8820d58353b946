using System.Collections.Generic;

namespace HighSeat
{
    /// <summary>Rounds a record sits out after it was sent.</summary>
    internal sealed class Holds
    {
        private const int Strays = 64;   // stray holds allowed before all are cleared

        private readonly Dictionary<ZDOID, Hold> _held = new Dictionary<ZDOID, Hold>();

        public struct Hold
        {
            public int Sent;           // round it was sent
            public int Every;          // rounds sat out
            public float Distance2;    // distance when it was sent

            /// <summary>
            /// For example, sent in round 10 with Every 4, it waits through round 13 and is free in
            /// 14.
            /// </summary>
            public int From => Sent + Every;
        }

        /// <summary>It rests until its round; past it, the hold is spent and the entry is removed.</summary>
        public bool Waiting(ZDOID id, int round, out Hold hold)
        {
            // The count check skips the lookup when nothing is held.
            if (_held.Count == 0 || !_held.TryGetValue(id, out hold)) { hold = default; return false; }
            if (hold.From > round) return true;
            // An expired hold is removed when it is looked at.
            _held.Remove(id);
            return false;
        }

        public void Add(ZDOID id, Hold hold) => _held[id] = hold;

        public void Release(ZDOID id)
        {
            if (_held.Count > 0) _held.Remove(id);
        }

        /// <summary>The round's end: too many holds beyond the live ones clears them all.</summary>
        public void Prune(int live)
        {
            // For example, 100 held with 30 live leaves 70, over 64, so all are cleared.
            if (_held.Count - live > Strays) _held.Clear();
        }

        public void Clear()
        {
            if (_held.Count > 0) _held.Clear();
        }
    }
}
