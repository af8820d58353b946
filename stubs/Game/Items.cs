// Stand-in for the game's item and piece prefabs (ItemDrop with its shared item data and the drops
// lying in the world, Piece) and Localization, which turns "$token" names into the words a run
// gives it.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    /// <summary>The item drops lying in the world.</summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket,
        }

        public class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
    }

    public ItemData m_itemData = new ItemData();

    void Awake() => s_instances.Add(this);
    void OnDestroy() => s_instances.Remove(this);
}

public class Piece : MonoBehaviour
{
    public string m_name = string.Empty;
    public Sprite m_icon;
    public long m_creator;
    public Splatform.PlatformUserID m_creatorPlatformID;

    // Who built the piece: their player id and platform id.
    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID)
    {
        m_creator = uid;
        m_creatorPlatformID = platformUserID;
    }
}

public class Localization
{
    static Localization s_instance = new Localization();
    public static Localization instance => s_instance;

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    // Every "$token" with a translation is replaced; the rest stay as they are.
    public string Localize(string text) =>
        Regex.Replace(text ?? string.Empty, @"\$[\w]+", m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
}
