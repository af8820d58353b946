// Stand-in for the game's world: ZoneSystem with its global keys, EnvMan with its environments,
// ZNetScene with its prefabs, Minimap (its mode, its pins, a screen-to-world mapping a run sets,
// a right-click on the large map removing the pin under the pointer), WearNTear building pieces,
// Achievements and Skills.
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
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public enum MapMode { None, Small, Large }
    public MapMode m_mode = MapMode.Small;

    public class PinData
    {
        public string m_name;
        public Vector3 m_pos;
    }

    public readonly List<PinData> m_pins = new List<PinData>();

    /// <summary>The large map's view as a run sets it: the world point at the screen's centre and world units per pixel.</summary>
    public Vector3 m_mapCenter;
    public float m_pixelSize = 1f;

    /// <summary>How near the pointer (in world units) a pin must be to count as under it.</summary>
    public float m_removeRadius = 10f;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // On the large map a right-click removes the pin under the pointer.
    void Update()
    {
        if (m_mode == MapMode.Large && ZInput.GetKeyDown(KeyCode.Mouse1)) RemovePinUnderPointer();
    }

    Vector3 ScreenToWorldPoint(Vector3 mousePos) => new Vector3(
        m_mapCenter.x + (mousePos.x - Screen.width / 2f) * m_pixelSize, 0f,
        m_mapCenter.z + (mousePos.y - Screen.height / 2f) * m_pixelSize);

    PinData GetClosestPinToCursor()
    {
        Vector3 pointer = ScreenToWorldPoint(ZInput.pointerPosition);
        PinData closest = null;
        float best = m_removeRadius;
        foreach (PinData pin in m_pins)
        {
            float distance = Vector3.Distance(pointer, new Vector3(pin.m_pos.x, 0f, pin.m_pos.z));
            if (distance < best) { best = distance; closest = pin; }
        }
        return closest;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RemovePinUnderPointer()
    {
        PinData pin = GetClosestPinToCursor();
        if (pin != null) m_pins.Remove(pin);
    }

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
}
