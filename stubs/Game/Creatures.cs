// Stand-in for the game's creatures and what makes them: BaseAI (the mind a creature's prefab
// carries, with its body, its tameness and its view), Tameable with its saddle (Sadle), FootStep
// (how far its steps are heard), a boss among characters, SpawnSystem (a zone's wild spawns: a spot
// is good away from every player), CreatureSpawner (a spawn point), SpawnArea (a nest: its spots
// round it at its spawn radius, in turn) and OfferingBowl (an altar that calls up a boss); Fish.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
}

public partial class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
        /// <summary>How far from every player a creature of this kind appears.</summary>
        public float m_spawnDistance = 10f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        foreach (Player player in Player.GetAllPlayers())
            if (Vector3.Distance(player.transform.position, spawnPoint) < spawn.m_spawnDistance) return false;
        return true;
    }
}

public partial class CreatureSpawner : MonoBehaviour
{
}

public partial class SpawnArea : MonoBehaviour
{
    /// <summary>Whether its creatures appear on the ground only.</summary>
    public bool m_onGroundOnly;
    public float m_spawnRadius = 2f;
    int m_nextSpot;

    // Each call the next of eight spots round the area at its spawn radius; there is ground everywhere.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindSpawnPoint(GameObject prefab, out Vector3 point)
    {
        double angle = m_nextSpot++ % 8 * System.Math.PI / 4;
        point = transform.position + new Vector3((float)System.Math.Cos(angle), 0f, (float)System.Math.Sin(angle)) * m_spawnRadius;
        return true;
    }
}

public partial class OfferingBowl : MonoBehaviour
{
}

public partial class BaseAI
{
    public ZNetView m_nview;
    public Character m_character;
    public Tameable m_tamable;
}

public partial class Tameable : MonoBehaviour
{
    public Sadle m_saddle;
}

public partial class Sadle : MonoBehaviour
{
}

public class FootStep : MonoBehaviour
{
    public float m_footstepCullDistance = 20f;
}

public partial class Character
{
    public bool m_boss;

    public bool IsBoss() => m_boss;
}

/// <summary>A fish: it swims, and is not a creature with a mind.</summary>
public class Fish : MonoBehaviour
{
}
