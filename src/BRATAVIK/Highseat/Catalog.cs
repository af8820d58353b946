/*
 * Builds a one-time, sorted list of spawnable entries from the scene's networked prefabs and
 * filters it for display. EnsureBuilt must succeed before Filter returns anything. It runs each
 * prefab through Describe, which picks a category and kind, resolves a readable name through
 * Localize, and precomputes the label, tooltip and search key. The built list is held in a static
 * field until Reset clears it, so the next call to EnsureBuilt reads the prefabs again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BRATAVIK.Highseat
{
    /// <summary>
    /// The declared order drives the catalog sort: Item, then Creature, Piece and Other. All is
    /// only a filter value; Describe never assigns it.
    /// </summary>
    internal enum CatalogCategory { All, Item, Creature, Piece, Other }

    /// <summary>
    /// All is only a filter value. Describe gives every non-item entry Other.
    /// </summary>
    internal enum ItemKind
    {
        All,
        Weapon,
        Armor,
        Tool,
        Ammo,
        Food,
        Material,
        Trophy,
        Other
    }
}

namespace BRATAVIK.Highseat
{
    /// <summary>
    /// Everything the Spawn tab can spawn, read once per world from the game's own prefab list:
    /// items, creatures, build pieces and the other networked objects.
    /// </summary>
    internal static class Catalog
    {
        /// <summary>
        /// Labels longer than this become the first 23 characters plus an ellipsis, so they are
        /// exactly 24 characters long; a 24-character name is kept whole.
        /// </summary>
        private const int LabelMax = 24;

        /// <summary>
        /// Stays null until prefabs exist, which is also the signal EnsureBuilt and Filter check.
        /// </summary>
        private static List<CatalogEntry> _entries;

        /// <summary>
        /// False until the world's prefabs are loaded; cheap to call again every frame until then.
        /// </summary>
        internal static bool EnsureBuilt()
        {
            // Once built, the list is reused until Reset, even if the scene's prefabs change.
            if (_entries != null)
            {
                return true;
            }
            ZNetScene scene = ZNetScene.instance;
            // With no prefabs yet, nothing is cached, so a later call tries again.
            if (scene == null || scene.m_prefabs == null || scene.m_prefabs.Count == 0)
            {
                return false;
            }

            var entries = new List<CatalogEntry>();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                CatalogEntry entry = Describe(prefab);
                if (entry != null)
                {
                    entries.Add(entry);
                }
            }
            // By category, then by the name a player reads.
            entries.Sort(delegate (CatalogEntry a, CatalogEntry b)
            {
                int byCategory = a.Category.CompareTo(b.Category);
                // Names are compared case-insensitively: "axe" and "Bronze" sort as a, b.
                return byCategory != 0 ? byCategory : StringComparer.OrdinalIgnoreCase.Compare(a.Display, b.Display);
            });
            _entries = entries;
            HighseatPlugin.Log.LogInfo("Spawn catalog built: " + entries.Count + " entries.");
            return true;
        }

        /// <summary>Forgets the entries, so the next world builds its own.</summary>
        internal static void Reset()
        {
            _entries = null;
        }

        /// <summary>
        /// Fills <paramref name="into"/> with the entries that match. All means no filter; the kind
        /// only narrows the Items category.
        /// </summary>
        internal static void Filter(string search, CatalogCategory category, ItemKind kind, List<CatalogEntry> into)
        {
            into.Clear();
            if (_entries == null)
            {
                return;
            }
            string query = Normalise(search);
            foreach (CatalogEntry entry in _entries)
            {
                if (category != CatalogCategory.All && entry.Category != category)
                {
                    continue;
                }
                // The kind is ignored when category is All, so an Items-only kind never hides
                // creatures or pieces.
                if (category == CatalogCategory.Item && kind != ItemKind.All && entry.Kind != kind)
                {
                    continue;
                }
                // Both sides are already lower case, so an ordinal match is enough. Query "axe"
                // matches the key "bronze axe axebronze".
                if (query.Length > 0 && entry.SearchKey.IndexOf(query, StringComparison.Ordinal) < 0)
                {
                    continue;
                }
                into.Add(entry);
            }
        }

        // Trimmed, lower case, inner runs of spaces as one.
        private static string Normalise(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            // Only spaces are split, so "  Iron   Sword " becomes "iron sword", but tabs stay as
            // they are.
            return string.Join(" ", text.Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static CatalogEntry Describe(GameObject prefab)
        {
            // Only prefabs with a ZNetView are listed; a null or unnamed prefab is skipped.
            if (prefab == null || string.IsNullOrEmpty(prefab.name) || prefab.GetComponent<ZNetView>() == null)
            {
                return null;
            }
            var entry = new CatalogEntry { Name = prefab.name, Category = CatalogCategory.Other, Kind = ItemKind.Other };
            string token = null;

            ItemDrop item = prefab.GetComponent<ItemDrop>();
            Character creature = prefab.GetComponent<Character>();
            Piece piece = prefab.GetComponent<Piece>();
            // An item component wins over creature and piece components. An item with no shared
            // data falls through to the next checks.
            if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null)
            {
                ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
                entry.Category = CatalogCategory.Item;
                entry.Kind = KindOf(shared.m_itemType);
                token = shared.m_name;
                entry.Icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
            }
            else if (creature != null)
            {
                // The player prefab is a character too, but not something to spawn.
                if (creature is Player)
                {
                    return null;
                }
                entry.Category = CatalogCategory.Creature;
                token = creature.m_name;
            }
            else if (piece != null)
            {
                entry.Category = CatalogCategory.Piece;
                token = piece.m_name;
                entry.Icon = piece.m_icon;
            }

            // With no token, or an untranslated one, the prefab name is used as the display name.
            string display = Localize(token);
            entry.Display = string.IsNullOrEmpty(display) ? prefab.name : display;
            entry.Label = entry.Display.Length > LabelMax ? entry.Display.Substring(0, LabelMax - 1) + "…" : entry.Display;
            // The prefab name is appended only when it differs, as in "Bronze axe (AxeBronze)".
            entry.Tip = entry.Display == prefab.name ? prefab.name : entry.Display + " (" + prefab.name + ")";
            // Joining both names lets a search hit either the shown name or the prefab name.
            entry.SearchKey = Normalise(entry.Display + " " + prefab.name);
            return entry;
        }

        // A name the game has not translated stays as the prefab name, not a $token.
        private static string Localize(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            string text = Localization.instance != null ? Localization.instance.Localize(token) : token;
            // A result that still starts with "$" counts as untranslated and returns null.
            return string.IsNullOrEmpty(text) || text.StartsWith("$") ? null : text;
        }

        /// <summary>
        /// Folds the game's item types into the tab's coarser kinds. Any type not listed becomes
        /// Other.
        /// </summary>
        private static ItemKind KindOf(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                    return ItemKind.Weapon;
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return ItemKind.Armor;
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch:
                    return ItemKind.Tool;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return ItemKind.Ammo;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return ItemKind.Food;
                case ItemDrop.ItemData.ItemType.Material:
                    return ItemKind.Material;
                case ItemDrop.ItemData.ItemType.Trophy:
                    return ItemKind.Trophy;
                default:
                    return ItemKind.Other;
            }
        }
    }
}
