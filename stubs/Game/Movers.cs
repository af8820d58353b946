// Stand-in for the parts of the game's prefabs that move or make things: what syncs its transform
// (ZSyncTransform), ships, carts (Vagon), projectiles, ragdolls, birds, floaters, tree logs, the
// leviathan, and the spawners of triggers, wisps, cinders and loot. Each only marks its prefab.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class Projectile : MonoBehaviour { }
public class Ragdoll : MonoBehaviour { }
public class RandomFlyingBird : MonoBehaviour { }
public class Floating : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class Leviathan : MonoBehaviour { }
public class TriggerSpawner : MonoBehaviour { }
public class WispSpawner : MonoBehaviour { }
public class CinderSpawner : MonoBehaviour { }
public class LootSpawner : MonoBehaviour { }
