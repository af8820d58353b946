using System.Collections.Generic;
using UnityEngine;

namespace HighSeat
{
    /// <summary>
    /// The ids changed since the last round, each once.  Swap turns the recorded set into the one
    /// handed out, so recording never has to wait for the end of a long backlog.
    /// </summary>
    internal sealed class ChangeSet
    {
        private const int BigBurst = 16384;

        private readonly HashSet<ZDOID> _seen = new HashSet<ZDOID>();
        private List<ZDOID> _recording = new List<ZDOID>();
        private List<ZDOID> _out = new List<ZDOID>();
        private int _at;
        private ZDOID _last = ZDOID.None;

        public bool Left => _at < _out.Count;

        public void Add(ZDOID id)
        {
            // A cheap repeat check before the hash set.
            if (id == _last) return;   // one ZDO often changes more than once in a frame
            _last = id;
            // _seen deduplicates only within the set being recorded. After a swap, an id still in
            // _out can be recorded again.
            if (_seen.Add(id)) _recording.Add(id);
        }

        public void Swap()
        {
            var done = _out;
            // The old handed-out list becomes the new recording list. Anything in it not yet
            // handed out is dropped here.
            done.Clear();
            _out = _recording;
            _recording = done;
            _at = 0;
            Restart();
        }

        public bool Next(out ZDOID id)
        {
            if (_at < _out.Count)
            {
                id = _out[_at++];
                return true;
            }
            // Emptied once drained, so the list is reused from empty.
            if (_out.Count > 0) { _out.Clear(); _at = 0; }   // all handed out
            id = ZDOID.None;
            return false;
        }

        /// <summary>Drops what was recorded but not yet swapped out.</summary>
        public void Forget()
        {
            // An empty _seen means nothing was recorded since the last restart.
            if (_seen.Count == 0) return;
            _recording.Clear();
            Restart();
        }

        public void Clear()
        {
            _recording.Clear();
            Restart();
            _out.Clear();
            _at = 0;
        }

        private void Restart()
        {
            // 16384 seen ids counts as a big burst.
            bool grown = _seen.Count > BigBurst;
            _seen.Clear();
            if (grown) _seen.TrimExcess();   // a big burst would otherwise keep its table size
            _last = ZDOID.None;              // a new set, so the last id is forgotten too
        }
    }
}
