/*
 * Holds the names, text, icon, category and kind of one catalog item.
 */
using HarmonyLib;
using BRATAVIK.Shared;
using UnityEngine;

namespace BRATAVIK.Highseat
{
    /// One row of the item catalog.
    internal sealed class CatalogEntry
    {
        public string Name;
        public string Display;
        public string Label;
        public string Tip;
        public string SearchKey;
        public Sprite Icon;
        public CatalogCategory Category;
        public ItemKind Kind;
    }
}
