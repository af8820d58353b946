using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace HighSeat
{
    /// <summary>
    /// Two change sets. Urgent ones release holds and are always drained before ordinary ones are
    /// given out.
    /// </summary>
    internal static class Changes
    {
        /// <summary>
        /// The clock is read only every 256 work units, so a call can run up to that much past
        /// until.
        /// </summary>
        private const int ClockWork = 256;   // hook steps per clock look

        private static readonly ChangeSet Changed = new ChangeSet();   // changes given out to the watchers' pending queues
        private static readonly ChangeSet Urgent = new ChangeSet();    // owner and sector changes, handled ahead of the rest

        public static bool Recording;
        public static bool HandingOut => Urgent.Left || Changed.Left;

        public static void Record(ZDOID id) => Changed.Add(id);
        public static void RecordUrgent(ZDOID id) => Urgent.Add(id);

        /// <summary>Called each update; records changes only while players are on.</summary>
        public static void Watch(bool playersOn)
        {
            // Without players, only what was recorded but not yet swapped is dropped. Sets already
            // swapped out still hand out.
            if (!playersOn) { Changed.Forget(); Urgent.Forget(); }
            Recording = playersOn;
        }

        /// <summary>Called on stop and change of world.</summary>
        public static void Reset()
        {
            Recording = false;
            Changed.Clear();
            Urgent.Clear();
        }

        public static void Swap()
        {
            Urgent.Swap();
            Changed.Swap();
        }

        /// <summary>
        /// Releases holds for urgent changes and gives out the rest, until <paramref name="until"/> ticks are
        /// spent.  False when time ran out first.
        /// </summary>
        public static bool HandOut(ZDOMan man, Stopwatch clock, long until)
        {
            int work = 0;

            // Returning false leaves each set's cursor in place, so the next call resumes where
            // this one stopped.
            while (Urgent.Next(out var id))
                if (Spent(ref work, Release(man, id), clock, until)) return false;

            while (Changed.Next(out var id))
                if (Spent(ref work, Give(man, id), clock, until)) return false;

            return true;
        }

        private static bool Spent(ref int work,int done,Stopwatch clock,long until)
        {
            work += done;
            if (work < ClockWork) return false;
            work = 0;
            return clock.ElapsedTicks >= until;
        }

        /// <summary>Release the hold on a record in every watcher's holds.</summary>
        private static int Release(ZDOMan man,ZDOID id)
        {
            var watchers = WatchersOf(man, id);
            if (watchers == null) return 1;
            foreach (var watch in watchers) watch.Peer.Holds.Release(id);
            // Work counts the id plus one per watcher.
            return 1 + watchers.Count;
        }

        /// <summary>Queue a changed id for the watchers of its sector: near watchers always, the others for distant objects.</summary>
        private static int Give(ZDOMan man,ZDOID id)
        {
            var zdo = man.GetZDO(id);
            var watchers = zdo == null ? null : Interest.At(zdo.GetSectorIndex().Sector);
            if (watchers == null) return 1;
            bool distant = zdo.Distant;
            foreach (var watch in watchers)
                if (watch.Near || distant) watch.Peer.Pending.Add(id);
            return 1 + watchers.Count;
        }

        private static List<Interest.Watch> WatchersOf(ZDOMan man, ZDOID id)
        {
            var zdo = man.GetZDO(id);
            return zdo == null ? null : Interest.At(zdo.GetSectorIndex().Sector);
        }
    }
}
