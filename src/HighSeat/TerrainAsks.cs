using UnityEngine;

namespace HighSeat;

// The terrain allowance: how many zones the server run may make ground for in one frame. Making a
// zone is the heaviest single piece of a frame's work, so a hosted server makes one a frame and a
// dedicated one, which draws nothing, two. Every zone costs the same.
internal static class TerrainAsks
{
    private const int PerFrameHosted = 1;
    private const int PerFrameDedicated = 2;

    private static int _frame = -1;
    private static int _made;

    public static bool MayMake(Vector2s zone)
    {
        NewFrame();
        return _made < (ZNet.instance.IsDedicated() ? PerFrameDedicated : PerFrameHosted);
    }

    // Charged only for a zone that was made.
    public static void Made()
    {
        NewFrame();
        _made++;
    }

    private static void NewFrame()
    {
        if (_frame == Time.frameCount) return;
        _frame = Time.frameCount;
        _made = 0;
    }
}
