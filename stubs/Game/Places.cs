// Stand-in for what marks the ground of the game's world: EffectArea (an area of a kind, such as a
// player's base or a place no monster spawns), TerrainComp and TerrainModifier (edits to the
// ground), LocationProxy (a location placed in a zone) and DungeonGenerator (a dungeon); and the
// ZDO values an object's scale is kept in.
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type
    {
        None = 0,
        PlayerBase = 1,
        NoMonsters = 2,
    }

    public Type m_type;
}

public class TerrainComp : MonoBehaviour
{
}

public class TerrainModifier : MonoBehaviour
{
}

public class LocationProxy : MonoBehaviour
{
}

public class DungeonGenerator : MonoBehaviour
{
}

public static partial class ZDOVars
{
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
}
