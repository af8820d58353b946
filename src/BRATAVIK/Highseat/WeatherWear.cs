using HarmonyLib;

namespace BRATAVIK.Highseat
{
    /// <summary>
    /// Keeps heavy rain and Ashlands cinders from wearing pieces down by holding the
    /// piece's rain and ash timers at the current time, and makes the piece immune to
    /// snow damage while it is held off.
    /// </summary>
    internal static class WeatherWear
    {
        /// <summary>
        /// Set once a warning has been logged, so it is logged only once.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// A missing or renamed field gives null instead of an exception, so HoldOff can still run
        /// with only one timer.
        /// </summary>
        private static AccessTools.FieldRef<WearNTear, float> BuildRef(string field)
        {
            try
            {
                return AccessTools.FieldRefAccess<WearNTear, float>(field);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Holds both weather timers at <paramref name="time"/> and makes the piece
        /// immune to snow damage. Returns the piece's own snow flag so the caller can
        /// restore it.
        /// </summary>
        internal static bool HoldOff(WearNTear wnt, float time)
        {
            if (wnt == null)
                return false;
            // Saved before any change, so the caller can restore the piece's own flag even if
            // something later throws.
            bool wasSnowImmune = wnt.m_snowDamageImmune;
            try
            {
                // Each timer is written on its own, so a missing field only turns off that part of
                // the protection.
                if (RainTimerRef != null)
                    RainTimerRef(wnt) = time;
                if (AshTimerRef != null)
                    AshTimerRef(wnt) = time;
                // Snow immunity is set even when neither timer field was found.
                wnt.m_snowDamageImmune = true;
                // Checked on every call, but _warned makes sure it is logged only once, not once
                // per piece.
                if (RainTimerRef == null || AshTimerRef == null)
                {
                    if (!_warned)
                    {
                        _warned = true;
                        HighseatPlugin.Log.LogWarning(
                            "A WearNTear weather timer field was not found; No Weather Damage is only partly in effect.");
                    }
                }
            }
            catch (System.Exception e)
            {
                // This shares the flag with the missing-field warning, so whichever happens first
                // is the only one logged.
                if (!_warned)
                {
                    _warned = true;
                    HighseatPlugin.Log.LogWarning("No Weather Damage could not run: " + e.Message);
                }
            }
            return wasSnowImmune;
        }

        internal static void Restore(WearNTear wnt, bool wasSnowImmune)
        {
            if (wnt == null)
                return;
            try
            {
                // Only the snow flag is put back; the timers keep their held values.
                wnt.m_snowDamageImmune = wasSnowImmune;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Static readonly fields are initialised in the order they are written, after _warned.
        /// Nothing in their setup depends on it.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, float> RainTimerRef = BuildRef("m_rainTimer");
        private static readonly AccessTools.FieldRef<WearNTear, float> AshTimerRef = BuildRef("m_ashTimer");
    }
}
