// Stand-in for the game's world: ZoneSystem with its global keys, EnvMan with its environments and
// the time and weather forced on it, ZNetScene with its prefabs (and the instances it makes of
// them), Minimap, WearNTear building pieces, Achievements and Skills (a character's levels).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys
{
    WorldLevel, PlayerDamage, EnemyDamage, EnemySpeedSize, EnemyLevelUpRate, EventRate, StaminaRate, StaminaRegenRate,
    MoveStaminaRate, EitrRegen, Adrenaline, FoodDuration, BurdenLimit, Durability, ResourceRate, SkillGainRate,
    SkillReductionRate, KeepOnDeath, DeathKeepEquip, DeathDeleteItems, DeathDeleteUnequipped, DeathSkillsReset,
    NoBuildCost, NoCraftCost, NoWorkbench, AllPiecesUnlocked, AllRecipesUnlocked, DungeonBuild, BuildSupport,
    PassiveMobs, NoMap, NoPortals, NoBossPortals, TeleportAll, PlayerEvents, WorldLevelLockedTools, TrueRandomDrops,
    Fire, NoSnowDamage, SnowDamageTest,
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    /// <summary>Global keys by lower-case name, with the value written after the name ("" for a plain flag).</summary>
    public readonly Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeysValues.ContainsKey(key.ToString().ToLowerInvariant());
    public bool GetGlobalKey(string name) => m_globalKeysValues.ContainsKey(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key, out string value) => m_globalKeysValues.TryGetValue(key.ToString().ToLowerInvariant(), out value);

    // "playerdamage 150" sets playerdamage to 150; a bare name sets a flag.
    public void SetGlobalKey(string name)
    {
        string[] parts = name.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        m_globalKeysValues[parts[0].ToLowerInvariant()] = parts.Length > 1 ? parts[1] : string.Empty;
    }

    public void SetGlobalKey(GlobalKeys key, float value) =>
        SetGlobalKey(key.ToString() + " " + value.ToString(CultureInfo.InvariantCulture));

    public void RemoveGlobalKey(string name) => m_globalKeysValues.Remove(name.ToLowerInvariant());
    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());
}

[Serializable]
public class EnvSetup
{
    public string m_name = string.Empty;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();

    /// <summary>A time of day forced by the console (0 midnight, 0.5 midday), while m_debugTimeOfDay is on.</summary>
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;

    /// <summary>The environment forced by the console; empty for the world's own weather.</summary>
    public string m_debugEnv = string.Empty;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p.name.GetStableHashCode() == hash);

    /// <summary>An instance of the ZDO's prefab, tied to that ZDO, as the scene makes one for each object it shows.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
        go.GetComponent<ZNetView>().SetZDO(zdo);
        return go;
    }

    /// <summary>Destroys an instance and the ZDO behind it.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public enum MapMode { None, Small, Large }
    public MapMode m_mode = MapMode.Small;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RemovePinUnderPointer() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnMapLeftDown() { }
}

public class WearNTear : MonoBehaviour
{
    ZNetView m_nview;
    float m_rainTimer;
    float m_ashTimer;
    public bool m_snowDamageImmune;

    void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaced() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage) => true;
}

public static class Achievements
{
    public static bool m_cheated;

    public static bool IsCheatedAtAll() => m_cheated;
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes,
        WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride, All,
    }

    public readonly Dictionary<SkillType, float> m_skillLevels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skillType) => m_skillLevels.TryGetValue(skillType, out float level) ? level : 0f;

    // Raises the skill so named (case aside), or every skill for "all", up to level 100; false when no skill has that name.
    public bool CheatRaiseSkill(string name, float value)
    {
        bool found = false;
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
        {
            if (type == SkillType.None || type == SkillType.All) continue;
            if (!name.Equals("all", StringComparison.OrdinalIgnoreCase) && !name.Equals(type.ToString(), StringComparison.OrdinalIgnoreCase)) continue;
            m_skillLevels[type] = Mathf.Clamp(GetSkillLevel(type) + value, 0f, 100f);
            found = true;
        }
        return found;
    }
}
