using UnityEngine;

namespace HighSeat
{
    /// Where a record stands in one peer's send order: lower goes first.
    internal static class SendOrder
    {
        /// A record the peer was sent within this many seconds waits, so one
        /// that changes every round cannot keep the rest of the area waiting.
        private const float RecentSeconds = 1f;

        /// How far back, in metres, a record sent just now is put.
        private const double RecentMetres = 32;

        /// What the peer owns it changed itself, so it comes after the rest
        /// of its area and still below the 1e8 the distant zones start at.
        private const double OwnAfter = 1e7;

        /// The distance in metres from the peer, put back while the peer was
        /// sent the record recently, and after the rest when the peer owns it.
        public static double Key(long uid, ZDO zdo, Vector3 refPos, float time, bool known, float syncTime)
        {
            double key = Vector3.Distance(zdo.GetPosition(), refPos);
            // A record last sent 0.25 s ago goes as if 24 m further away.
            if (known && time - syncTime < RecentSeconds) key += (RecentSeconds - (time - syncTime)) * RecentMetres;
            if (zdo.GetOwner() == uid) key += OwnAfter;
            return key;
        }
    }
}
