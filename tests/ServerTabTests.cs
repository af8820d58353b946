// The panel's Server tab from the start: a hosted world, the admin's panel open on Server, clicks
// and typed text queued.
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class ServerTabTests
{
    /// <summary>
    /// The test hosts a world, opens the panel with F5, and switches to the Server tab, so every
    /// test starts there.
    /// </summary>
    static ZNet Open()
    {
        ZNet net = Run.World(() => StandIn.Host("Ragnhild", "Steam_1", "Steam_1"));
        Frames.Press(KeyCode.F5);
        Frames.Run(2);
        Click("S E R V E R");
        return net;
    }

    // Frames enough for the click to be answered and the tab to settle.
    static void Click(string caption, int nth = 0)
    {
        // nth picks among several buttons with the same caption, counted in draw order.
        Assert.True(Frames.Click(caption, nth), caption);
        // Half a second lets the click be answered and the tab settle.
        Frames.Wait(0.5f);
    }

    /// <summary>
    /// The test presses the control's centre and runs a frame. It then optionally types into the
    /// focused control and runs one more frame.
    /// </summary>
    static void Press(GUI.Drawn control, string typed = null)
    {
        Frames.MouseDown(control.Rect.center);
        Frames.Run(1);
        if (typed != null) Frames.TypeText(null, typed);
        Frames.Run(1);
    }

    static bool Shows(string text) => Frames.Drawn.Any(d => d.Text == text);

    // The nth control of a kind after a row's label.
    static GUI.Drawn InRow(string label, string kind, int nth = 0) =>
        Frames.Drawn.SkipWhile(d => d.Text != label).Where(d => d.Kind == kind).ElementAt(nth);

    /// <summary>
    /// The first press closes the panel and the second opens it, so the tab reads the game's state
    /// again.
    /// </summary>
    static void Reopen()
    {
        for (int i = 0; i < 2; i++)
        {
            Frames.Press(KeyCode.F5);
            Frames.Run(2);
        }
    }

    /// <summary>
    /// This Harmony postfix forces the cheat check to report false, whatever the game found.
    /// </summary>
    static void CheatGateRemoved(ref bool __result) => __result = false;

    [Fact]
    public void CheatsAndAchievementsShowTheGamesState()
    {
        // The test starts from a game that has not been marked as cheated.
        Achievements.m_cheated = false;
        Open();
        Assert.True(Shows("Not Confirmed") && Shows("Blocked"));
        // Confirm Cheats marks the game as cheated, and the status turns to Confirmed.
        Click("Confirm Cheats");
        Assert.True(Achievements.IsCheatedAtAll());
        Assert.True(Shows("Confirmed"));
        Click("Restore Achievements");
        // Restore Achievements stores the player's "bypasscheatchecks" unique key as "1".
        Assert.True(Player.m_localPlayer.TryGetUniqueKeyValue("bypasscheatchecks", out string on) && on == "1");
        Assert.True(Shows("Enabled"));
        Click("Block Achievements");
        // Block Achievements stores the same key as "0", and the Restore button comes back.
        Assert.True(Player.m_localPlayer.TryGetUniqueKeyValue("bypasscheatchecks", out string off) && off == "0");
        Assert.True(Shows("Blocked") && Shows("Restore Achievements"));

        // Another mod's patch on the cheat check leaves only its warning; the next open reads again.
        Harmony other = new Harmony("test.cheatgate");
        other.Patch(AccessTools.Method(typeof(Achievements), nameof(Achievements.IsCheatedAtAll)),
            postfix: new HarmonyMethod(typeof(ServerTabTests), nameof(CheatGateRemoved)));
        try
        {
            Reopen();
            // The tab names the Harmony id that patched the check. It then shows neither button.
            Assert.Contains(Frames.Drawn, d => d.Text.StartsWith("test.cheatgate is overriding"));
            Assert.False(Shows("Confirm Cheats") || Shows("Restore Achievements"));
        }
        finally
        {
            // The patch is removed in finally, so later tests never run with it, even when an
            // assert fails.
            other.UnpatchAll("test.cheatgate");
        }
        Reopen();
        // With the patch gone, reopening reads the check again and the Restore button returns.
        Assert.True(Shows("Restore Achievements"));
    }

    [Fact]
    public void ForceSaveAndTheGamesOwnConsole()
    {
        Open();
        ZoneSystem.instance.SetGlobalKey("nomap");
        Click("Force Save");
        // Force Save writes the live global keys into the world's saved keys.
        Assert.True(ZNet.m_world.m_savedGlobalKeys.ContainsKey("nomap"));

        Assert.False(Console.IsConsoleEnabled());
        // This caption toggles the game's console each time it is clicked.
        Click("Also Open Valheim's Text Console");
        Assert.True(Console.IsConsoleEnabled());
        Click("Also Open Valheim's Text Console");
        Assert.False(Console.IsConsoleEnabled());
    }

    [Fact]
    public void KickAndBanFromThePlayersList()
    {
        ZNet net = Open();
        StandIn.AddPeer("Torvald", "Steam_2", Vector3.zero);
        StandIn.AddPeer("Sigrun", "Steam_3", Vector3.zero);
        Frames.Run(1);
        // The count in the caption includes the host, so two peers show three.
        Click("Players (3)");
        Assert.True(Shows("Ragnhild") && Shows("Torvald") && Shows("Sigrun"));
        Assert.False(InRow("Keep Inventory", "Button").Enabled);   // the tab beneath takes no clicks

        // The second Kick button is the first added peer's row, just below the host's.
        Click("Kick", 1);
        Assert.DoesNotContain(net.GetPlayerList(), p => p.m_name == "Torvald");
        Assert.False(Shows("Torvald"));
        // With that peer gone, the second Ban belongs to the remaining peer. Banning records its
        // id and drops its connection.
        Click("Ban", 1);
        Assert.Equal(new[] { "Steam_3" }, net.m_bannedList);
        Assert.Empty(net.GetPeers());
        Assert.True(Shows("Players (1)") && !Shows("Sigrun"));
    }

    [Fact]
    public void ServerSettingsEditApplyAndSave()
    {
        Open();
        ZoneSystem zones = ZoneSystem.instance;
        zones.SetGlobalKey("playerdamage 150");
        zones.SetGlobalKey("keepondeath");
        Frames.Run(1);
        // The field shows the live key value. Keep Inventory reads On because the key is set.
        Assert.Equal("150", InRow("Player Damage", "TextField").Text);
        Assert.Equal("On", InRow("Keep Inventory", "Button").Text);

        // The second button in the World Level row is the plus button, and it counts as one
        // pending change.
        Press(InRow("World Level", "Button", 1));
        Assert.True(Shows("Save 1 Change") && InRow("World Level", "TextField").Text == "1");
        // Revert drops the pending change, and the field shows the live value again.
        Click("Revert");
        Assert.True(Shows("Saved") && InRow("World Level", "TextField").Text == "0");

        Click("Default");                                        // Player Damage back to 100
        Press(InRow("World Level", "Button", 1));                // +
        Press(InRow("Enemy Speed and Size", "Button", 0));       // -
        Press(InRow("Enemy Damage", "TextField"), "250");
        Press(InRow("Stamina Use", "TextField"), "");            // empty: the minimum
        Press(InRow("Keep Inventory", "Button"));
        Assert.Equal("100", InRow("Player Damage", "TextField").Text);
        // Six changes are pending: Player Damage back to default, World Level, Enemy Speed and
        // Size, Enemy Damage, Stamina Use and Keep Inventory.
        Click("Save 6 Changes");

        Assert.Equal("1", zones.m_globalKeysValues["worldlevel"]);
        // One minus step on Enemy Speed and Size must land on 95.
        Assert.Equal("95", zones.m_globalKeysValues["enemyspeedsize"]);
        Assert.Equal("250", zones.m_globalKeysValues["enemydamage"]);
        // The emptied Stamina Use field is stored as 0.
        Assert.Equal("0", zones.m_globalKeysValues["staminarate"]);
        // Player Damage back at its default and Keep Inventory off remove their keys instead of
        // storing values.
        Assert.False(zones.GetGlobalKey("playerdamage") || zones.GetGlobalKey("keepondeath"));
        // Saving writes the live keys to the world as well, so the two sets match.
        Assert.Equal(zones.m_globalKeysValues, ZNet.m_world.m_savedGlobalKeys);
        Assert.True(Shows("Saved") && InRow("Enemy Damage", "TextField").Text == "250");
    }
}
