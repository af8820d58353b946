using BepInEx.Configuration;

namespace BRATAVIK.Highseat
{
    /// <summary>
    /// How a setting is edited in the panel's Mods tab: toggle, choice list, slider, number or text field.
    /// </summary>
    internal enum EditorKind { Toggle, Choice, Slider, Number, Text }
}
