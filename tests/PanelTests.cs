// The panel from the start: open and close, dev commands, input held, the log and command line,
// other mods' tabs.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BRATAVIK.Highseat;
using UnityEngine;
using Xunit;

public class PanelTests
{
    /// <summary>
    /// The local player's platform id. The admin list is compared against this full string, and a
    /// list holding the same digits without the prefix is refused with its own message in the
    /// refusal test.
    /// </summary>
    const string Me = "Steam_76561190000000002";

    /// <summary>
    /// Each call builds a new world from the factory. Tests call it again partway through to get a
    /// fresh session, for example to switch from hosting to joining as a client.
    /// </summary>
    static void Enter(Func<ZNet> world) => Run.World(world);

    /// <summary>
    /// This is an exact match against every control in Frames.Drawn. A caption that only starts
    /// with the text does not count.
    /// </summary>
    static bool Shown(string text) => Frames.Drawn.Any(d => d.Text == text);
    /// <summary>
    /// The panel counts as open exactly when its title text is drawn.
    /// </summary>
    static bool Open => Shown("HIGHSEAT");

    /// <summary>
    /// The default of two frames lets the panel react before the asserts read Frames.Drawn. Callers
    /// pass 1 or 5 where the frame count itself is what is tested.
    /// </summary>
    static void Key(KeyCode key, int frames = 2)
    {
        Frames.Press(key);
        Frames.Run(frames);
    }

    /// <summary>
    /// The assert fails with the caption in its message when nothing with that caption was drawn,
    /// so a missing button is reported by name rather than as a later wrong state.
    /// </summary>
    static void Click(string caption)
    {
        Assert.True(Frames.Click(caption), caption + " not drawn");
        Frames.Run(1);
    }

    /// <summary>
    /// The setting is found on the running plugin instance by its GUID, under section "General".
    /// BoxedValue takes an object, so this one helper serves both the bool settings and the
    /// KeyboardShortcut setting.
    /// </summary>
    static void Set(string key, object value) =>
        Chainloader.PluginInfos[HighseatPlugin.PluginGuid].Instance.Config[new ConfigDefinition("General", key)].BoxedValue = value;

    [Fact]
    public void HotkeyEscLeavingAndLostAdminClose_AndTheWindowIsSaved()
    {
        // The host opens the panel with no admin list at all. The client case further down needs
        // one.
        Enter(() => StandIn.Host("Ragnhild", Me));
        Key(KeyCode.F5);
        Assert.True(Open);
        // A second press of the same hotkey closes the panel.
        Key(KeyCode.F5);
        Assert.False(Open);

        Key(KeyCode.F5);
        // Escape closes the panel without the hotkey.
        Key(KeyCode.Escape);
        Assert.False(Open);

        Key(KeyCode.F5);
        // Leaving the world closes the panel within two frames, with no key pressed.
        StandIn.Leave();
        Frames.Run(2);
        Assert.False(Open);

        Enter(() => StandIn.Client("Bjorn", Me));
        StandIn.ServerSendsAdminList(Me);
        // The test waits just over a second after each admin list before relying on it, and the
        // same wait follows the list change below.
        Frames.Wait(1.1f);
        Key(KeyCode.F5);
        Assert.True(Open);
        Screen.width = 1280;                        // the window is kept on screen: 1220 wide
        Frames.Run(1);
        // A new list without this player's id takes admin away, and the panel closes by itself.
        StandIn.ServerSendsAdminList("Steam_76561190000000009");
        Frames.Wait(1.1f);
        // The screen width is put back before the assert, so later tests see the full width
        // whatever happens here.
        Screen.width = 1920;
        Assert.False(Open);
        // The window width clamped on the narrow screen must already be written to the plugin's
        // BepInEx config file, which is named after the GUID.
        string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, HighseatPlugin.PluginGuid + ".cfg"));
        Assert.Contains("Width = 1220", cfg);
    }

    [Fact]
    public void NonAdminIsRefusedWithTheDiagnosis_OnceInFiveSeconds()
    {
        // Waiting out the five-second limit first means a refusal logged by an earlier test cannot
        // silence the first case.
        Frames.Wait(5f);
        (string[] list, string says)[] cases =
        {
            (null, "No admin list arrived"),
            (new[] { "76561190000000002" }, "WITHOUT its platform prefix"),
            (new[] { "Steam_76561190000000009" }, "You are not in the server's admin list"),
        };
        foreach (var c in cases)
        {
            Enter(() => StandIn.Client("Bjorn", Me));
            // The null case sends no list at all, which gives the "no list arrived" diagnosis.
            if (c.list != null) StandIn.ServerSendsAdminList(c.list);
            Frames.Wait(1.1f);
            // The mark lets the test count only log lines written from here on.
            int mark = Run.Mark();
            Key(KeyCode.F5);
            // Two presses in quick succession must give exactly one refusal line, because of the
            // five-second limit.
            Key(KeyCode.F5);
            Assert.False(Open);
            var refused = Run.Since(mark).Where(l => l.Contains("Highseat not opened")).ToList();
            Assert.Single(refused);
            Assert.Contains(c.says, refused[0]);
            // The test waits again so the next case is not held back by the limit.
            Frames.Wait(5f);
        }
    }

    [Fact]
    public void DevCommandsTurnOnAtOpen_AndAdminGetsLocalCommands()
    {
        Enter(() => StandIn.Host("Ragnhild", Me));
        // The flag is cleared first, so opening the panel is what proves it gets set.
        Terminal.m_cheat = false;
        Key(KeyCode.F5);
        Assert.True(Terminal.m_cheat);
        Key(KeyCode.Escape);

        Enter(() => StandIn.Client("Bjorn", Me));
        StandIn.ServerSendsAdminList(Me);
        Terminal.m_cheat = false;
        Console.instance.TryRunCommand("setkey NoMap");     // a cheat, cheats off: as the game says
        // With the flag off, the cheat command changes nothing even for an admin.
        Assert.False(ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap));
        Terminal.m_cheat = true;
        // With the flag on, an admin client is reported as having cheats enabled.
        Assert.True(Terminal.IsCheatsEnabled());
        Console.instance.TryRunCommand("setkey NoMap");     // the game says server only
        // The command ran locally on the client.
        Assert.True(ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap));
        Console.instance.TryRunCommand("resetkeys");        // remote: as the game says
        // The key is still set, so resetkeys did not clear it locally.
        Assert.True(ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap));
        // The flag is reset so the next test starts with cheats off.
        Terminal.m_cheat = false;
    }

    [Fact]
    public void InputIsHeldWhileOpenAndFourFramesAfter()
    {
        Enter(() => StandIn.Host("Ragnhild", Me));
        Player me = Player.m_localPlayer;
        PlayerController pc = me.GetComponent<PlayerController>();
        // E is held and the scroll wheel set before opening, so the test can check the panel hides
        // input that was already active.
        Input.Hold(KeyCode.E);
        ZInput.m_mouseScrollWheel = 1f;
        Key(KeyCode.F5);
        // The cursor is locked and hidden after opening, yet the asserts expect it visible and
        // unlocked, so the panel keeps taking the cursor back while it is open.
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.SetVisible(false);
        // Neither the raw key, the bound button nor either take-input check sees the held E while
        // the panel is open.
        Assert.False(ZInput.GetKey(KeyCode.E) || ZInput.GetButton("Use") || me.TakeInput() || pc.TakeInput(true));
        Assert.True(pc.InInventoryEtc() && ZInput.GetMouseScrollWheel() == 0f && Cursor.visible);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        // A one-frame press of E while open must not produce a key-down edge.
        Key(KeyCode.E, 1);
        Assert.False(ZInput.GetKeyDown(KeyCode.E) || ZInput.GetButtonDown("Use"));
        Key(KeyCode.F5, 5);                                  // the closing frame and four more
        // After the close, the held E is still swallowed, while the asserts below show the player
        // and controller already take input again and the scroll value is back.
        Assert.False(ZInput.GetKey(KeyCode.E));
        Assert.True(me.TakeInput() && pc.TakeInput(true) && !pc.InInventoryEtc() && ZInput.GetMouseScrollWheel() == 1f);
        Frames.Run(1);
        // One more frame passes, and the key held through the close reaches ZInput again.
        Assert.True(ZInput.GetKey(KeyCode.E) && ZInput.GetButton("Use"));
        Input.Release(KeyCode.E);
        ZInput.m_mouseScrollWheel = 0f;

        Assert.False(Console.IsVisible());                   // F5 belongs to the panel
        Set("VanillaConsoleOnHotkey", true);
        Key(KeyCode.F5);
        Assert.True(Console.IsVisible() && Open);
        // The setting is turned off again before closing, so later tests get the default
        // behaviour.
        Set("VanillaConsoleOnHotkey", false);
        Key(KeyCode.Escape);
    }

    static void ShowLog()
    {
        // The log pane's "Clear" button shows that the pane is already visible, so the tab is only
        // clicked when it is not.
        if (!Shown("Clear")) Click("L O G");
        Frames.Run(1);
    }

    /// <summary>
    /// The text goes into the control named HighseatCommandLine. One frame passes for it to be
    /// taken up before the key is pressed.
    /// </summary>
    static void Type(string text, KeyCode then)
    {
        Frames.TypeText("HighseatCommandLine", text);
        Frames.Run(1);
        Key(then);
    }

    /// <summary>
    /// This reads the command line's current text. First throws if the control is not drawn, which
    /// fails the test.
    /// </summary>
    static string Line => Frames.Drawn.First(d => d.Name == "HighseatCommandLine").Text;

    [Fact]
    public void LogPaneMirrorsTheTerminal_AndTheCommandLineRuns()
    {
        Enter(() => StandIn.Host("Ragnhild", Me));
        Key(KeyCode.F5);
        ShowLog();
        Console.instance.AddString("the ravens fly");
        Frames.Run(1);
        Assert.Equal(2, Frames.Drawn.Count(d => d.Text == "the ravens fly"));   // pane and footer

        // The command line runs commands as the console does, so on the host the key is set.
        Type("setkey NoMap", KeyCode.Return);
        Assert.True(ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap));
        // Each run command is echoed into the pane with a "> " prefix.
        Assert.True(Shown("> setkey NoMap"));
        Type("resetkeys", KeyCode.Return);
        Key(KeyCode.UpArrow);
        // Two Up presses step back past the newest entry to the older one.
        Key(KeyCode.UpArrow);
        Assert.Equal("setkey NoMap", Line);
        // Down steps forward again to the newer entry.
        Key(KeyCode.DownArrow);
        Assert.Equal("resetkeys", Line);

        // Tab completes a partial command name.
        Type("setk", KeyCode.Tab);
        Assert.Equal("setkey", Line);
        // The lower-case "nob" still completes to NoBossPortals, so argument completion ignores
        // case. A further Tab moves to the next match, NoBuildCost.
        Type("setkey nob", KeyCode.Tab);
        Assert.Equal("setkey NoBossPortals", Line);
        Key(KeyCode.Tab);
        Assert.Equal("setkey NoBuildCost", Line);

        Click("Clear");
        // Clear empties both the pane and the footer line.
        Assert.DoesNotContain(Frames.Drawn, d => d.Text == "the ravens fly" || d.Text == "> resetkeys");

        Terminal.m_cheat = false;
        // The flag is changed outside the panel. After one frame the button caption must follow
        // it.
        Frames.Run(1);
        Click("Enable Cheats");
        Assert.True(Terminal.m_cheat && Shown("Disable Cheats"));
        Terminal.m_cheat = false;
        Frames.Run(1);
        // The caption follows the flag in both directions, not only after its own click.
        Assert.True(Shown("Enable Cheats"));
        Key(KeyCode.Escape);
    }

    [Fact]
    public void OtherModsTabs()
    {
        Enter(() => StandIn.Host("Ragnhild", Me));
        // The callbacks append to this string, so the test can check the order they ran in.
        string said = "";
        HighseatTab tab = new HighseatTab { Id = "rune", Label = "Runes", Draw = r => GUI.Label(r, "runes drawn"),
            OnSelected = () => said += "+", OnDeselected = () => said += "-" };
        int mark = Run.Mark();
        // A tab with no Draw is refused, and so is null. Each refusal must log a warning
        // containing "ignoring", which gives two in all.
        Assert.False(HighseatTabs.Register(new HighseatTab { Id = "x", Label = "X" }));
        Assert.False(HighseatTabs.Register(null));
        Assert.Equal(2, Run.Since(mark).Count(l => l.Contains("Warning") && l.Contains("ignoring")));
        Assert.True(HighseatTabs.Register(tab));
        Key(KeyCode.F5);
        // Button captions are listed in draw order. The mod tab must be drawn immediately after
        // the built-in "M O D S" button, with its label spaced out in capitals.
        var captions = Frames.Drawn.Where(d => d.Kind == "Button").Select(d => d.Text).ToList();
        Assert.Equal(captions.IndexOf("M O D S") + 1, captions.IndexOf("R U N E S"));
        Click("R U N E S");
        Frames.Run(1);
        Assert.True(Shown("runes drawn"));
        // Switching to a built-in tab calls OnDeselected, so the string reads "+-".
        Click("S P A W N");
        Assert.Equal("+-", said);

        // Registering the same Id again replaces the tab, so its caption changes and the old one
        // is no longer drawn.
        HighseatTabs.Register(new HighseatTab { Id = "rune", Label = "Staves", Draw = r => throw new InvalidOperationException("snapped") });
        Frames.Run(1);
        Assert.False(Shown("R U N E S"));
        mark = Run.Mark();
        Click("S T A V E S");
        // Over three frames the throwing Draw must log its error exactly once, and then the tab
        // shows its stopped message instead of drawing.
        Frames.Run(3);
        Assert.True(Shown("Staves stopped drawing after it threw. See the BepInEx log."));
        Assert.Single(Run.Since(mark), l => l.Contains("Error") && l.Contains("snapped"));

        Key(KeyCode.Escape);
        Key(KeyCode.F5);
        // Closing and reopening in the same world keeps the tab stopped.
        Assert.True(Shown("Staves stopped drawing after it threw. See the BepInEx log."));
        Enter(() => StandIn.Host("Ragnhild", Me));
        mark = Run.Mark();
        Key(KeyCode.F5);
        // In a new world the stopped tab draws again, throws again and logs once more.
        Assert.Single(Run.Since(mark), l => l.Contains("snapped"));

        // Unregister returns true for a known Id, and the caption disappears on the next frame.
        Assert.True(HighseatTabs.Unregister("rune"));
        Frames.Run(1);
        Assert.False(Shown("S T A V E S"));
        Key(KeyCode.Escape);
    }

    // The rules under the jobs.

    [Fact]
    public void AHotkeyWithAModifierOpensOnlyWithIt()
    {
        Enter(() => StandIn.Host("Ragnhild", Me));
        // The hotkey is set to F7 with LeftControl as its modifier.
        Set("PanelHotkey", new KeyboardShortcut(KeyCode.F7, KeyCode.LeftControl));
        // F7 alone does not open the panel.
        Key(KeyCode.F7);
        Assert.False(Open);
        Input.Hold(KeyCode.LeftControl);
        Key(KeyCode.F7);
        Input.Release(KeyCode.LeftControl);
        // The default F5 hotkey is restored before the assert, so later tests find it whatever the
        // result.
        Set("PanelHotkey", new KeyboardShortcut(KeyCode.F5));
        Assert.True(Open);
        Key(KeyCode.Escape);
    }

    [Fact]
    public void TabsSortByOrderThenLabel_AndAThrowingOnSelectedStopsTheTab()
    {
        Enter(() => StandIn.Host("Ragnhild", Me));
        HighseatTabs.Register(new HighseatTab { Id = "b", Label = "alpha", Draw = r => { } });
        HighseatTabs.Register(new HighseatTab { Id = "c", Label = "Zeta", Draw = r => { } });
        HighseatTabs.Register(new HighseatTab { Id = "a", Label = "Omen", Order = 5, Draw = r => GUI.Label(r, "omen drawn"),
            OnSelected = () => throw new InvalidOperationException("no omen") });
        // Omen, with Order 5, comes before the two tabs that keep the default Order. Zeta comes
        // before alpha, so labels compare with capitals ahead of lower case.
        Assert.Equal("a c b", string.Join(" ", HighseatTabs.All.Select(t => t.Id)));
        Key(KeyCode.F5);
        int mark = Run.Mark();
        Click("O M E N");
        Frames.Run(2);
        // A throwing OnSelected stops the tab before its Draw ever runs. The stopped message is
        // shown and the error logged once.
        Assert.False(Shown("omen drawn"));
        Assert.True(Shown("Omen stopped drawing after it threw. See the BepInEx log."));
        Assert.Single(Run.Since(mark), l => l.Contains("no omen"));
        foreach (string id in new[] { "a", "b", "c" }) HighseatTabs.Unregister(id);
        // Unregister returns false for an Id already removed.
        Assert.False(HighseatTabs.Unregister("a"));
        Key(KeyCode.Escape);
    }

    [Fact]
    public void ABlankLineRunsNothing_AndThePaneKeepsTheNewest500Lines()
    {
        Enter(() => StandIn.Host("Ragnhild", Me));
        Key(KeyCode.F5);
        ShowLog();
        // The pane is cleared first, so nothing older can match the asserts below.
        Click("Clear");
        // A line of spaces runs nothing and is not echoed with the "> " prefix.
        Type("   ", KeyCode.Return);
        Assert.DoesNotContain(Frames.Drawn, d => d.Text.StartsWith("> "));
        for (int i = 0; i < 501; i++) Console.instance.AddString("line " + i);
        Frames.Run(1);
        Assert.False(Shown("line 0"));
        Assert.True(Shown("line 1") && Shown("line 500"));
        Key(KeyCode.Escape);
    }
}
