using UnityEngine;

namespace HighSeat;

// Kept places pause while frames are busy. The pause doubles, up to ten minutes, when
// frames get busy again soon after work resumed, and falls back to its start otherwise.
internal static class KeptCalm
{
	private const float CalmSeconds = 30f;
	private const float MaxCalmSeconds = 600f;
	private const float ForgiveSeconds = 600f;

	private static float _calm = CalmSeconds;
	private static float _busyAt = float.NegativeInfinity;
	private static float _resumedAt = float.NegativeInfinity;
	private static bool _working = true;

	public static void Reset()
	{
		_calm = CalmSeconds;
		_busyAt = float.NegativeInfinity;
		_resumedAt = float.NegativeInfinity;
		_working = true;
	}

	public static bool Working()
	{
		float now = Time.unscaledTime;
		if (FrameGuard.Busy)
		{
			// The pause grows only when work stops. Busy frames during a pause just move _busyAt
			// on.
			if (_working)
				_calm = now - _resumedAt < ForgiveSeconds
					? Mathf.Min(_calm * 2f, MaxCalmSeconds)
					: CalmSeconds;
			_busyAt = now;
		}
		// The pause runs from the last busy frame. With the setting off, nothing works and no
		// doubling happens.
		bool working = Settings.KeptPlaces.Value && now - _busyAt >= _calm;
		if (working && !_working) _resumedAt = now;
		_working = working;
		return working;
	}
}
