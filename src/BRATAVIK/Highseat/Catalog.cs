using UnityEngine;

namespace BRATAVIK.Highseat
{
    /// <summary>
    /// Category filter for the catalog; All means no filter, the other values pick one kind of
    /// entry.
    /// </summary>
    internal enum CatalogCategory { All, Item, Creature, Piece, Other }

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
