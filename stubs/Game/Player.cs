// Stand-in for the game's characters and input: Character (with its level), Humanoid and Player
// with the modes the console toggles, its foods and skills, PlayerController, ZInput (key and
// button reads over the engine's Input) and ZCursor.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = string.Empty;
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public int m_level = 1;
    public ZNetView m_nview;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public float GetHealth() => m_health;
    public bool IsDead() => m_health <= 0f;

    // The level is kept on the character's ZDO too, so every game that sees it reads the same.
    public void SetLevel(int level)
    {
        m_level = level;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("level", level);
    }
}

public partial class Humanoid : Character
{
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_debugMode;
    static readonly List<Player> s_players = new List<Player>();

    public class Food
    {
        public string m_name = string.Empty;
    }

    public readonly List<Food> m_foods = new List<Food>();
    Skills m_skills;

    bool m_godMode;
    bool m_ghostMode;
    bool m_debugFly;
    bool m_noPlacementCost;
    readonly Dictionary<string, string> m_uniques = new Dictionary<string, string>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_name;
    public Skills GetSkills() => m_skills;
    public void ClearFood() => m_foods.Clear();

    public bool InGodMode() => m_godMode;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public bool InGhostMode() => m_ghostMode;
    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;
    public bool IsDebugFlying() => m_debugFly;
    public void ToggleDebugFly() => m_debugFly = !m_debugFly;
    public bool NoCostCheat() => m_noPlacementCost;
    public void SetNoPlacementCost(bool value) => m_noPlacementCost = value;
    public void ToggleNoPlacementCost() => m_noPlacementCost = !m_noPlacementCost;

    // Getting up from a bed or a seat.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inBed, false);
    }

    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniques.TryGetValue(key, out value);
    public void AddUniqueKeyValue(string key, string value) => m_uniques[key] = value;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // This moves the transform at once, ignores distantTeleport and always returns true. The
        // game's Player instead starts a teleport that finishes over later frames, and it refuses
        // while a teleport is already running.
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    // The player takes input when no menu or console is in the way.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Console.IsVisible();
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look) => !InInventoryEtc();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InInventoryEtc() => Console.IsVisible();
}

public static class ZInput
{
    /// <summary>Buttons by name and the key each is bound to.</summary>
    public static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Jump", KeyCode.Space }, { "Use", KeyCode.E }, { "Attack", KeyCode.Mouse0 }, { "Inventory", KeyCode.Tab }, { "Map", KeyCode.M },
    };

    /// <summary>The scroll wheel's movement this frame, as a run sets it.</summary>
    public static float m_mouseScrollWheel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => m_mouseScrollWheel;

    public static Vector3 pointerPosition => Input.mousePosition;
}

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => Cursor.lockState = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetVisible(bool state) => Cursor.visible = state;
}
