// Stand-in for the game's small helpers (Utils).
using UnityEngine;

public static partial class Utils
{
    public static float DistanceSqr(Vector3 v0, Vector3 v1) => (v0 - v1).sqrMagnitude;
}
