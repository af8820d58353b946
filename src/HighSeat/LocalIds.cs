/*
 * Caches the local player's platform id once the platform reports a valid one. Until then each
 * call asks again and may return an invalid id, or the default when there is no local user. Reset
 * clears the cache at each session start.
 */
using Splatform;

namespace HighSeat
{
    internal static class LocalIds
    {
        private static PlatformUserID _id;
        private static bool _have;

        public static void Reset()
        {
            _have = false;
        }

        /// <summary>The platform's id for this player, kept once the platform gives a valid one.</summary>
        public static PlatformUserID Id()
        {
            if (_have)
            {
                return _id;
            }
            var user = PlatformManager.DistributionPlatform?.LocalUser;
            if (user == null)
            {
                return default(PlatformUserID);
            }
            var id = user.PlatformUserID;
            if (id.IsValid)
            {
                _id = id;
                _have = true;
            }
            return id;
        }
    }
}
