using UnityEngine;

namespace HighSeat;

// Tells when frames run slow, so work that can wait does.
internal static class FrameGuard
{
	// A frame longer than 50 ms, under 20 frames a second, is busy.
	private const float BusySeconds = 0.05f;

	public static bool Busy => Time.unscaledDeltaTime > BusySeconds;
}
