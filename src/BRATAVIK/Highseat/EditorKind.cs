using BepInEx.Configuration;

namespace BRATAVIK.Highseat
{
    /// <summary>
    /// How a setting is edited in the designer: toggle, choice list, slider, number or text field.
    /// </summary>
    internal enum EditorKind { Toggle, Choice, Slider, Number, Text }
}
