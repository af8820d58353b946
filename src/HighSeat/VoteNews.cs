using System;
using UnityEngine;

namespace HighSeat
{
    /// <summary>
    /// Keeps the people who are not in bed posted on the sleep vote, as its
    /// numbers change and no more often than every few seconds.
    /// </summary>
    static class VoteNews
    {
        private const float MinGapSeconds = 5f;

        private static int _told = 0;
        private static float _toldAt = float.NegativeInfinity;

        /// <summary>The vote is running: this many of that many are in agreement.</summary>
        public static void Progress(int yes, int players)
        {
            // A zero count resets the last announced number, so the first vote after a lapse is
            // announced even if it repeats the old count.
            if (yes == 0)
            {
                _told = 0;
                return;
            }
            float now = Time.unscaledTime;
            // A message goes out only for a changed count and at least five seconds after the last
            // one; an unchanged count stays silent even after the gap.
            if (yes == _told || now - _toldAt < MinGapSeconds)
            {
                return;
            }
            _told = yes;
            _toldAt = now;

            // A strict majority: 10 players need 6, 9 players need 5.
            int needed = (players / 2) + 1;
            Tell(string.Format("Skip the night: {0} of {1} votes ({2} needed). Lie in bed or say {3}.",
                yes, players, needed, SleepWord.Word));
        }

        /// <summary>The night passes, in bed or on the vote.</summary>
        public static void Passed(int yes, int players, bool everyoneInBed)
        {
            _told = 0;
            if (!everyoneInBed)
            {
                Tell(string.Format("The night is skipped ({0} of {1} voted).", yes, players));
            }
        }

        public static void Quiet()
        {
            _told = 0;
        }

        private static void Tell(string text)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ShowMessage", (int)MessageHud.MessageType.TopLeft, text);
        }
    }
}
