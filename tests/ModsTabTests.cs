/*
 * Starts a second plug-in beside the mod, opens the panel's Mods tab, and drives its setting rows
 * by mouse and keyboard. It then checks the bound ConfigEntry values, the plug-in's .cfg file on
 * disk and the routed config push. Rows are found by where their label sits in the last repaint.
 * Every change is checked only after the frames that process it have run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

// The tag mods give an entry that only an admin may change (read by type and member name).
public class ConfigurationManagerAttributes { public bool IsAdminOnly; }

// Another plug-in, with an entry for each editor kind.
[BepInPlugin("test.anvil", "Anvil Tweaks", "1.2.0")]
public class AnvilTweaks : BaseUnityPlugin
{
    public enum Preset { Light, Heavy, Custom }
    public static ConfigEntry<bool> Glow;
    public static ConfigEntry<Preset> ArmorPreset;
    public static ConfigEntry<string> CustomArmors, Size, Motto;
    public static ConfigEntry<int> Level, Cap;
    public static ConfigEntry<float> Speed;
    public static ConfigEntry<KeyboardShortcut> Key;

    /// <summary>
    /// Binds one entry for each editor kind the tests read: a bool, an enum with Custom, a string
    /// limited to a list, an int range, a float, free strings and a shortcut. Cap is the only
    /// admin-only entry.
    /// </summary>
    void Awake()
    {
        Glow = Config.Bind("Forge", "Glow", true, "Embers glow.");
        ArmorPreset = Config.Bind("Forge", "Armor preset", Preset.Light, "Which armor.");
        CustomArmors = Config.Bind("Forge", "Custom armors", "iron,bronze", "Used when Custom.");
        Size = Config.Bind("Forge", "Size", "Small", new ConfigDescription("", new AcceptableValueList<string>("Small", "Large")));
        Level = Config.Bind("Forge", "Level", 3, new ConfigDescription("", new AcceptableValueRange<int>(0, 10)));
        Speed = Config.Bind("Forge", "Speed", 1.5f, "");
        Motto = Config.Bind("Words", "Motto", "Strike true", "");
        Key = Config.Bind("Words", "Key", new KeyboardShortcut(KeyCode.F7), "");
        Cap = Config.Bind("Server", "Cap", 8, new ConfigDescription("", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }
}

public class ModsTabTests
{
    const string Me = "Steam_76561190000000001", Bjorn = "Steam_76561190000000002";

    /// <summary>
    /// Read fresh from disk on every use, so it shows only what has been saved.
    /// </summary>
    static string Cfg => File.ReadAllText(Path.Combine(Paths.ConfigPath, "test.anvil.cfg"));

    // A world with the panel open on the Mods tab, Anvil Tweaks (first by name) shown, its entries at their defaults.
    static void OpenMods(Func<ZNet> world, params string[] admins)
    {
        Run.Start();
        Chainloader.Start<AnvilTweaks>();
        Run.World(world);
        if (admins.Length > 0) StandIn.ServerSendsAdminList(admins);
        // Puts every entry back to its default, so edits from an earlier test don't carry over.
        foreach (ConfigEntryBase e in Chainloader.PluginInfos["test.anvil"].Instance.Config.Values) e.BoxedValue = e.DefaultValue;
        // Waits out the once-a-second admin read before F5 opens the panel.
        Frames.Wait(1.1f);
        Frames.Press(KeyCode.F5);
        Frames.Run(1);
        Frames.Click("M O D S");
        Frames.Run(1);
    }

    // The controls drawn on a setting's row.
    static List<GUI.Drawn> Row(string key)
    {
        // Row labels are the ones 34 pixels high, which sets them apart from the section headings.
        GUI.Drawn label = Frames.Drawn.First(d => d.Kind == "Label" && d.Text == key && d.Rect.height == 34f);
        // Takes every other control to the right of that label whose top lies within the label's
        // height.
        return Frames.Drawn.Where(d => d.Kind != "Label" && d.Rect.x > label.Rect.x && d.Rect.y >= label.Rect.y && d.Rect.y < label.Rect.yMax).ToList();
    }

    static void Press(string key, string caption)
    {
        // Clicks the control with this caption on the row, then runs the frame that handles it.
        Frames.MouseDown(Row(key).First(d => d.Text == caption).Rect.center);
        Frames.Run(1);
    }

    // Clicks the row's text field, types and presses Enter.
    static void Type(string key, string text)
    {
        GUI.Drawn field = Row(key).First(d => d.Kind == "TextField");
        Frames.MouseDown(field.Rect.center);
        Frames.TypeText(field.Name, text);
        Frames.Run(1);
        // Enter commits the text, so the entry changes only after this frame.
        Frames.Press(KeyCode.Return);
        Frames.Run(1);
    }

    static string Mark(string mod)
    {
        GUI.Drawn name = Frames.Drawn.First(d => d.Text == mod);
        // Returns the text drawn more than 100 pixels right of the mod's name and about 8 pixels
        // lower: the Server or Local mark.
        return Frames.Drawn.First(d => d.Rect.x > name.Rect.x + 100f && Math.Abs(d.Rect.y - name.Rect.y - 8f) < 1f).Text;
    }

    [Fact]
    public void ModsTabListsStartedPluginsAndWritesEditsToEntryThenFile()
    {
        OpenMods(() => StandIn.Host("Ragnhild", Me));
        Assert.Equal("Server", Mark("Anvil Tweaks"));
        Assert.Equal("Local", Mark("Highseat"));
        // Section headings are drawn with their letters spaced apart.
        foreach (string section in new[] { "F O R G E", "S E R V E R", "W O R D S" })
            Assert.Contains(Frames.Drawn, d => d.Kind == "Label" && d.Text == section);

        Press("Glow", "On");
        Type("Motto", "Hold fast");
        Assert.False(AnvilTweaks.Glow.Value);
        Assert.Equal("Hold fast", AnvilTweaks.Motto.Value);
        Assert.Contains(Row("Glow"), d => d.Text == "Off");
        // Both entries changed at once, but the file still holds the old value until the write
        // delay passes.
        Assert.Contains("Glow = true", Cfg);
        Frames.Wait(0.7f);
        Assert.Contains("Glow = false", Cfg);
        Assert.Contains("Motto = Hold fast", Cfg);
    }

    [Fact]
    public void EditorFollowsTheType_CustomShowsItsCompanion()
    {
        OpenMods(() => StandIn.Host("Ragnhild", Me));
        string[] keys = { "Glow", "Armor preset", "Size", "Level", "Speed", "Motto", "Key" };
        // Shows each type's first control: a bool gives an On/Off button, an enum or a
        // list-limited string gives a dropdown button, an int range gives a slider, a float starts
        // with a minus button, and free strings and shortcuts give text fields.
        Assert.Equal(
            new[] { "Button On", "Button Light        ▼", "Button Small        ▼", "Slider 3", "Button -", "TextField Strike true", "TextField F7" },
            keys.Select(k => Row(k)[0].Kind + " " + Row(k)[0].Text));

        GUI.Drawn slider = Row("Level")[0];
        // 72% of the way across the 0–10 slider is 7.2, which comes out as the int 7.
        Frames.MouseDown(new Vector2(slider.Rect.x + slider.Rect.width * 0.72f, slider.Rect.center.y));
        Frames.Run(1);
        Assert.Equal(7, AnvilTweaks.Level.Value);

        Assert.DoesNotContain(Row("Armor preset"), d => d.Kind == "TextField");
        Press("Armor preset", "Light        ▼");
        // The dropdown lists the enum's names. Picking Custom adds a text field holding
        // CustomArmors to the same row.
        Frames.Click("Custom");
        Frames.Run(1);
        Assert.Equal(AnvilTweaks.Preset.Custom, AnvilTweaks.ArmorPreset.Value);
        Assert.Contains(Row("Armor preset"), d => d.Kind == "TextField" && d.Text == "iron,bronze");
    }

    [Fact]
    public void TypedTextThatDoesNotConvertIsRefusedAndLogged_DefaultRestores()
    {
        OpenMods(() => StandIn.Host("Ragnhild", Me));
        int mark = Run.Mark();
        Type("Level", "lots");
        Type("Key", "F8 + LeftControl");
        // The refused "lots" leaves Level at 3, while the shortcut text is parsed into F8 with
        // LeftControl.
        Assert.Equal(3, AnvilTweaks.Level.Value);
        Assert.Equal(new KeyboardShortcut(KeyCode.F8, KeyCode.LeftControl), AnvilTweaks.Key.Value);
        Assert.Contains(Run.Since(mark), l => l.EndsWith("Ignored \"lots\" for Forge/Level: not valid for Int32."));

        // Default is drawn only while the value differs from its default.
        Assert.DoesNotContain(Row("Glow"), d => d.Text == "Default");
        Press("Glow", "On");
        Press("Glow", "Default");
        Assert.True(AnvilTweaks.Glow.Value);
        Assert.DoesNotContain(Row("Glow"), d => d.Text == "Default");
    }

    [Fact]
    public void CfgIsWrittenOnlyAfterTheEditsSettle_AndAtOnceOnClose()
    {
        OpenMods(() => StandIn.Host("Ragnhild", Me));
        Press("Speed", "+");
        Frames.Wait(0.4f);
        // Speed steps from 1.5 by 0.1. The write has not happened 0.4 s after the edit, but has by
        // 0.7 s.
        Assert.Contains("Speed = 1.5\n", Cfg);
        Frames.Wait(0.3f);
        Assert.Contains("Speed = 1.6\n", Cfg);

        Press("Speed", "+");
        // Closing the panel with F5 writes the pending 1.7 without the delay.
        Frames.Press(KeyCode.F5);
        Frames.Run(1);
        Assert.Contains("Speed = 1.7\n", Cfg);
    }

    [Fact]
    public void AnAdminOnlyEditIsPushedToTheServer_ALocalOneIsNot()
    {
        // Bjorn joins as a client and is named in the server's admin list.
        OpenMods(() => StandIn.Client("Bjorn", Bjorn), Bjorn);
        List<ZRoutedRpc.RoutedRPCData> routed = ZRoutedRpc.instance.Routed;
        Press("Speed", "+");
        Frames.Wait(0.7f);
        // Speed is not admin-only, so no ConfigSync call is routed for it even after the write
        // delay.
        Assert.DoesNotContain(routed, c => c.m_methodHash == "ConfigSync".GetStableHashCode());

        Press("Cap", "+");
        Frames.Wait(0.7f);
        ZPackage push = routed.Single(c => c.m_methodHash == "ConfigSync".GetStableHashCode()).m_parameters;
        push.SetPos(0);
        push = push.ReadPackage();
        // Cap's step from 8 to 9 arrives as the text "9" after its section and key, following a
        // leading int.
        Assert.Equal(new object[] { 1, "Server", "Cap", "9" }, new object[] { push.ReadInt(), push.ReadString(), push.ReadString(), push.ReadString() });
    }
}
