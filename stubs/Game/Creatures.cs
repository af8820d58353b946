// Stand-in for the game's creatures and what makes them: BaseAI (the mind a creature's prefab
// carries), SpawnSystem (a zone's wild spawns), CreatureSpawner (a spawn point), SpawnArea (a nest)
// and OfferingBowl (an altar that calls up a boss).
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
}

public partial class SpawnSystem : MonoBehaviour
{
}

public partial class CreatureSpawner : MonoBehaviour
{
}

public partial class SpawnArea : MonoBehaviour
{
}

public partial class OfferingBowl : MonoBehaviour
{
}
