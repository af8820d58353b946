/*
 * Decides whether a ZDO's prefab is still, meaning it has none of the listed moving or spawning
 * components. The answer is cached by prefab hash on the first ask. A prefab missing from
 * ZNetScene counts as not still and is cached that way too.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HighSeat;

// Prefabs that neither move nor spawn anything, cached per prefab hash.
internal static class StillKinds
{
	private static readonly Dictionary<int, bool> Kinds = new();

	public static bool Is(ZDO zdo)
	{
		// Without a scene nothing is cached, so the prefab is looked up again once a scene exists.
		if (ZNetScene.instance == null) return false;
		int prefab = zdo.GetPrefab();
		if (!Kinds.TryGetValue(prefab, out bool still))
		{
			GameObject go = ZNetScene.instance.GetPrefab(prefab);
			still = go != null && !Moves(go) && !Spawns(go);
			Kinds[prefab] = still;
		}
		return still;
	}

	/// <summary>
	/// TombStone is listed here, so tombstones are never cached as still objects.
	/// </summary>
	private static bool Moves(GameObject go)
		=> go.GetComponent<ZSyncTransform>() != null
			|| go.GetComponent<Character>() != null
			|| go.GetComponent<BaseAI>() != null
			|| go.GetComponent<ItemDrop>() != null
			|| go.GetComponent<Ship>() != null
			|| go.GetComponent<Vagon>() != null
			|| go.GetComponent<Projectile>() != null
			|| go.GetComponent<Ragdoll>() != null
			|| go.GetComponent<Fish>() != null
			|| go.GetComponent<RandomFlyingBird>() != null
			|| go.GetComponent<Floating>() != null
			|| go.GetComponent<TombStone>() != null
			|| go.GetComponent<TreeLog>() != null
			|| go.GetComponent<Leviathan>() != null;

	private static bool Spawns(GameObject go)
		=> go.GetComponent<SpawnSystem>() != null
			|| go.GetComponent<CreatureSpawner>() != null
			|| go.GetComponent<SpawnArea>() != null
			|| go.GetComponent<TriggerSpawner>() != null
			|| go.GetComponent<OfferingBowl>() != null
			|| go.GetComponent<WispSpawner>() != null
			|| go.GetComponent<CinderSpawner>() != null
			|| go.GetComponent<LootSpawner>() != null;
}
