// Stand-in for the game's world: ZoneSystem with its global keys, EnvMan with its environments, the
// clock's day and the time and weather forced on it, ZNetScene with its prefabs (and the instances
// it makes of them), Minimap (its mode, its pins, a screen-to-world mapping a run sets, a
// right-click on the large map removing the pin under the pointer), WearNTear building pieces,
// Achievements and Skills (a character's levels).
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

public partial class ZoneSystem : MonoBehaviour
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
    /// <summary>The weather this environment brings: rain, ash and heavy snow.</summary>
    public bool m_rain;
    public bool m_ash;
    public bool m_snow;
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public long m_dayLengthSec = 1800;
    bool m_skipTime;
    double m_skipTarget;

    // The time of day as a fraction: 0 midnight, 0.25 dawn, 0.5 midday, 0.75 dusk.
    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        double t = ZNet.instance == null ? 0.0 : ZNet.instance.GetTimeSeconds();
        return (float)(t % m_dayLengthSec / m_dayLengthSec);
    }

    public static bool IsNight() { float f = instance.GetDayFraction(); return f < 0.25f || f > 0.75f; }
    public static bool IsAfternoon() { float f = instance.GetDayFraction(); return f >= 0.5f && f <= 0.75f; }
    public bool IsTimeSkipping() => m_skipTime;

    // The clock moves on to the next dawn; the skip is over on the next frame.
    public void SkipToMorning()
    {
        double t = ZNet.instance.GetTimeSeconds();
        double day = System.Math.Floor(t / m_dayLengthSec);
        m_skipTarget = (GetDayFraction() < 0.25f ? day : day + 1) * m_dayLengthSec + m_dayLengthSec * 0.25;
        m_skipTime = true;
    }

    void Update()
    {
        if (!m_skipTime || ZNet.instance == null) return;
        ZNet.instance.m_netTime = m_skipTarget;
        m_skipTime = false;
    }

    /// <summary>The environment now over the world, null for clear weather.</summary>
    public EnvSetup m_currentEnv;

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

public partial class ZNetScene : MonoBehaviour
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
        GameObject go;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        try { go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), Quaternion.identity); }
        finally { ZNetView.m_useInitZDO = false; ZNetView.m_initZDO = null; }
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

// A building piece: its health kept in its ZDO, worn by the weather and brought down when nothing
// holds it up.
public class WearNTear : MonoBehaviour
{
    const float WearPerSecond = 1f;
    ZNetView m_nview;
    float m_rainTimer;
    float m_ashTimer;
    float m_updateTimer;
    public bool m_snowDamageImmune;
    public float m_health = 100f;
    /// <summary>What holds the piece up; with none left it collapses on its next wear update.</summary>
    public float m_support = 1f;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_rainTimer = m_ashTimer = Time.time;
    }

    // The game updates every piece's wear once a second.
    void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 1f) return;
        m_updateTimer = 0f;
        UpdateWear(Time.time);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaced()
    {
        if (m_nview.IsValid()) m_nview.GetZDO().Set("health", m_health);
    }

    // Rain and ash wear the piece for the time since their timers, snow for one update unless the
    // piece is immune to it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (!m_nview.IsValid()) return;
        if (m_support <= 0f)
        {
            Remove();
            return;
        }
        EnvSetup env = EnvMan.instance != null ? EnvMan.instance.m_currentEnv : null;
        float wear = 0f;
        if (env != null && env.m_rain) wear += (time - m_rainTimer) * WearPerSecond;
        if (env != null && env.m_ash) wear += (time - m_ashTimer) * WearPerSecond;
        if (env != null && env.m_snow && !m_snowDamageImmune) wear += WearPerSecond;
        m_rainTimer = m_ashTimer = time;
        if (wear > 0f) ApplyDamage(wear);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage)
    {
        if (!m_nview.IsValid()) return false;
        float health = m_nview.GetZDO().GetFloat("health", m_health) - damage;
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f) Remove();
        return true;
    }

    void Remove()
    {
        ZDOMan.instance.DestroyZDO(m_nview.GetZDO());
        m_nview.SetZDO(null);
        Destroy(gameObject);
    }
}

public static class Achievements
{
    public static bool m_cheated;

    [MethodImpl(MethodImplOptions.NoInlining)]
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
