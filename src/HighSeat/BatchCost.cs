using System;
using System.Diagnostics;
using UnityEngine;

namespace HighSeat
{
    /// <summary>Times the batch, and how many players it can prepare without getting in the way.</summary>
    internal static class BatchCost
    {
        private const double PrepGuessMs = 0.16;   // used before any measurement
        private const double SendGuessMs = 0.16;   // used before any measurement
        /// <summary>
        /// Each measurement moves the estimate a fifth of the way. For example, an estimate of 100
        /// ticks and a measurement of 200 gives 120.
        /// </summary>
        private const double Smoothing = 0.2;

        private static readonly double TicksPerMs = Stopwatch.Frequency / 1000.0;
        private static double _prep = PrepGuessMs * TicksPerMs;       // time per prepare batch
        private static double _send = SendGuessMs * TicksPerMs;       // time per player sent, all lanes together

        /// <summary>How many players prepare in one frame's <paramref name="ticks"/> of budget, across <paramref name="lanes"/>.</summary>
        public static int Players(long ticks, int lanes, int most)
        {
            if (ticks <= 0) return 0;
            // A first guess from the per-player rate, then stepped down, since Cost rounds prepare
            // waves up.
            int count = (int)Math.Min(most, ticks / (_send + _prep / lanes));
            for (; count > 0 && Cost(count, lanes) > ticks; count--) { }
            return count;
        }

        /// <summary>Update the estimate with what one batch, of <paramref name="players"/>, just took.</summary>
        public static void Measured(int players, int lanes, long prepTicks, long sendTicks)
        {
            if (players <= 0) return;
            // Waves round up. For example, 5 players on 2 lanes make 3 waves.
            int waves = (players + lanes - 1) / lanes;
            _prep += (prepTicks / (double)waves - _prep) * Smoothing;
            _send += (sendTicks / (double)players - _send) * Smoothing;
        }

        /// <summary>
        /// Prepare cost is per wave of lanes, send cost per player. For example, 5 players on 2
        /// lanes cost 3 × prep + 5 × send.
        /// </summary>
        private static double Cost(int players, int lanes) => (players + lanes - 1) / lanes * _prep + players * _send;
    }
}
