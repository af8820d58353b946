using System;

namespace HighSeat
{
    /// <summary>
    /// Ranks distances, so the nearest ten go every round, those up to the thirtieth every second
    /// round and the rest every fourth.
    /// </summary>
    internal sealed class CrowdRank
    {
        private const int EveryRound = 10;        // up to the tenth: every round
        private const int EverySecondRound = 20;

        private float[] _d2 = new float[256];     // grow and clear, never give back
        private int _count;
        /// <summary>
        /// Infinite limits mean every watcher goes every round, as when there are ten or fewer.
        /// </summary>
        private float _full = float.PositiveInfinity;
        private float _half = float.PositiveInfinity;

        public void Clear() { _count = 0; }

        public void Add(float distance2)
        {
            if (_count == _d2.Length) Array.Resize(ref _d2, _count * 2);
            _d2[_count++] = distance2;
        }

        /// <summary>The nth nearest watcher, for as many n as there are.</summary>
        public void Measure()
        {
            int thirtieth = 30;
            // Select(9, 0) leaves the ten smallest at 0..9. The second search starts at 10 and
            // relies on that, so these calls must stay in this order.
            _full = _count > EveryRound ? Select(EveryRound - 1, 0) : float.PositiveInfinity;
            _half = _count > thirtieth ? Select(thirtieth - 1, EveryRound) : float.PositiveInfinity;
        }

        /// <summary>
        /// Returns 1, 2 or 4 rounds between sends.
        /// </summary>
        public int Every(float distance2) => distance2 <= _full ? 1 : distance2 <= _half ? 2 : 4;

        /// <summary>The kth smallest of positions from..end: quickselect about the middle value.</summary>
        private float Select(int k,int from)
        {
            int left = from, right = _count - 1;
            while (left < right)
            {
                float pivot = _d2[(left + right) / 2];
                int i = left, j = right;
                Partition(pivot, ref i, ref j);
                // Hoare partition: k in the left block narrows right, k in the right block narrows
                // left.
                if (k <= j) right = j;
                else if (k >= i) left = i;
                else break;   // down to the equal middle — pivot is the answer
            }
            return _d2[k];    // equal middle, or two left: settled
        }

        private void Partition(float pivot, ref int i, ref int j)
        {
            while (true)
            {
                while (_d2[i] < pivot) i++;   // terminates: pivot is no smaller than its own self
                while (_d2[j] > pivot) j--;   // ... and no larger, so neither scan runs off the block
                if (i <= j) { (_d2[i], _d2[j]) = (_d2[j], _d2[i]); i++; j--; }
                if (i > j) break;
            }
        }
    }
}
