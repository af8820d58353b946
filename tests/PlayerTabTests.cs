/*
 * Each test here drives the panel's Player and World tabs in a fresh world: it opens a tab through
 * Panel, clicks captions or types into numbered fields, then reads the game's own state to check
 * the result. A no-cost grant to another player goes out as a routed call that carries a package
 * of sender id, target id and flag. The test reads that package back and counts the routed packets
 * on the peer's socket. On a client, a received grant is obeyed only when the sending peer is in
 * the server's admin list, and it stays in force until revoked.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

public class PlayerTabTests
{
    /// <summary>
    /// Three platform ids: the local player, a peer, and the only id put in the admin list.
    /// </summary>
    const string Me = "Steam_76561190000000001", Peer = "Steam_76561190000000002", Admin = "Steam_76561190000000009";

    /// <summary>
    /// Every Player-tab test starts from this: a new hosted world with the panel already on the
    /// Player tab. It returns the local player.
    /// </summary>
    static Player Host()
    {
        Run.World(() => StandIn.Host("Ragnhild", Me));
        Panel.Open("P L A Y E R");
        return Player.m_localPlayer;
    }

    [Fact]
    public void ModesRunTheirCommandsAndReadTheGame()
    {
        // Debug mode is cleared first, so the Debug click is what turns it on.
        Player.m_debugMode = false;
        Player me = Host();
        foreach (string mode in new[] { "God", "Ghost", "Fly", "Debug" }) Panel.Click(mode);
        Assert.True(me.InGodMode() && me.InGhostMode() && me.IsDebugFlying() && Player.m_debugMode);

        // The first No Cost caption opens an overlay listing players, and Close shuts it again
        // after the check.
        Panel.Click("No Cost");
        Panel.Click("No Cost", 1); // the overlay's own row
        Assert.True(me.NoCostCheat());
        Panel.Click("Close");

        // The NoWeatherDamage setting is read through its config entry, so the click can be
        // checked against the stored value.
        var weather = (ConfigEntry<bool>)Chainloader.Start<BRATAVIK.Highseat.HighseatPlugin>().Config[new ConfigDefinition("Cheats", "NoWeatherDamage")];
        bool wasWeather = weather.Value;
        // The starting states are recorded rather than assumed, and the test checks that each
        // click flips them.
        bool wasReinforced = Frames.Drawn.Exists(d => d.Text.StartsWith("Reinforce is ON"));
        Panel.Click("Reinforce");
        Panel.Click("No Weather Damage");
        Assert.NotEqual(wasReinforced, Frames.Drawn.Exists(d => d.Text.StartsWith("Reinforce is ON")));
        Assert.NotEqual(wasWeather, weather.Value);
        // Clicking both again puts them back for later tests.
        Panel.Click("Reinforce");
        Panel.Click("No Weather Damage");
    }

    [Fact]
    public void ActionsHealFeedKillRemoveAndTell()
    {
        Player me = Host();
        // The prefabs are loaded so the spawn commands have something to make.
        StandIn.LoadPrefabs();
        Console.instance.TryRunCommand("spawn Boar 2");
        Console.instance.TryRunCommand("spawn Wood 3");
        // The player is damaged and given a food, so Heal and Reset Food have something to undo.
        me.m_health = 10f;
        me.m_foods.Add(new Player.Food { m_name = "CookedMeat" });
        foreach (string action in new[] { "Heal", "Reset Food", "Kill Nearby", "Remove Drops", "Position" }) Panel.Click(action);

        Assert.Equal(100f, me.m_health);
        Assert.Empty(me.m_foods);
        // After Kill Nearby, the local player is the only character left.
        Assert.Equal(new Character[] { me }, Character.GetAllCharacters());
        Assert.Empty(ItemDrop.s_instances);
        Assert.Single(ZDOMan.instance.m_objectsByID); // the player's own
        // Position writes the player's position as the newest line of the chat buffer.
        Assert.StartsWith("Player position", Console.instance.m_chatBuffer[^1]);
    }

    [Fact]
    public void RaiseSkillRaisesThePickedSkill()
    {
        Player me = Host();
        // The dropdown is the control whose caption ends with the arrow. Pressing its centre and
        // running two frames opens the list of skills.
        Frames.MouseDown(Frames.Drawn.Find(d => d.Text.EndsWith("▼")).Rect.center);
        Frames.Run(2);
        Panel.Click("Swords");
        // Text field 0 on the Player tab holds the level to raise the skill to.
        Panel.Type(0, "7");
        Panel.Click("Raise Skill");
        Assert.Equal(7f, me.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
    }

    [Fact]
    public void TeleportGoesToTheTypedPoint()
    {
        Player me = Host();
        // Fields 1 and 2 hold x and z. The expected position keeps y at 0.
        Panel.Type(1, "120");
        Panel.Type(2, "-45");
        Panel.Click("Teleport");
        Assert.Equal(new Vector3(120f, 0f, -45f), me.transform.position);
    }

    // What a grant leaves as: the routed call, and the package on the peer's socket.
    static (string target, bool granted) Sent(ZRoutedRpc.RoutedRPCData call)
    {
        // The method hash identifies the call as the Highseat_NoCost_v1 routed call.
        Assert.Equal("Highseat_NoCost_v1".GetStableHashCode(), call.m_methodHash);
        // The parameters are rewound so the package is read from its start, whatever was read from
        // them before.
        call.m_parameters.SetPos(0);
        ZPackage pkg = call.m_parameters.ReadPackage();
        // The package starts with the sender's id, then the target's id, then the grant flag.
        Assert.Equal(Me, pkg.ReadString());
        return (pkg.ReadString(), pkg.ReadBool());
    }

    [Fact]
    public void GrantLeavesForThatPlayer()
    {
        // The socket records every packet sent to the peer.
        ZSocketStandIn socket = new ZSocketStandIn();
        Run.World(() => StandIn.Host("Ragnhild", Me));
        StandIn.AddPeer("Torvald", Peer, Vector3.zero, socket);
        // The socket is cleared after the peer joins, so only traffic caused by the panel is
        // counted.
        socket.Sent.Clear();
        Panel.Open("P L A Y E R");
        Panel.Click("No Cost");
        Panel.Click("Grant", 1); // Torvald's row, under the host's
        Assert.Equal((Peer, true), Sent(ZRoutedRpc.instance.Routed[^1]));
        // The game's ZDO sends go over the same socket.
        System.Predicate<byte[]> routed = p => System.BitConverter.ToInt32(p, 0) == "RoutedRPC".GetStableHashCode();
        // The grant went to the peer's socket exactly once.
        Assert.Single(socket.Sent.FindAll(routed));
        Panel.Click("Revoke");
        Assert.Equal((Peer, false), Sent(ZRoutedRpc.instance.Routed[^1]));
        // The revoke adds exactly one more routed packet.
        Assert.Equal(2, socket.Sent.FindAll(routed).Count);
    }

    [Fact]
    public void GrantIsObeyedFromAnAdminOnlyUntilRevoked()
    {
        Run.World(() => StandIn.Client("Bjorn", Peer));
        // Two listed players, with peer ids 3001 and 3002. Only the first is in the admin list
        // sent below.
        StandIn.ListPlayer("Admin", Admin, 3001);
        StandIn.ListPlayer("Mallory", "Steam_76561190000000008", 3002);
        StandIn.ServerSendsAdminList(Admin);
        Player me = Player.m_localPlayer;
        void Grant(long from, bool granted)
        {
            ZPackage pkg = new ZPackage();
            // The first string here is not an admin id. Acceptance turns on the from id alone, as
            // the two calls below show.
            pkg.Write("x");
            pkg.Write(Peer);
            pkg.Write(granted);
            // HandIn delivers the call as if it came from peer `from`. One frame then lets it take
            // effect.
            ZRoutedRpc.instance.HandIn(from, 0L, "Highseat_NoCost_v1", pkg);
            Frames.Run(1);
        }

        // A grant from the peer that is not an admin is ignored.
        Grant(3002, true);
        Assert.False(me.NoCostCheat());
        Grant(3001, true);
        Assert.True(me.NoCostCheat());
        me.SetNoPlacementCost(false); // a respawn: the grant is put back
        Frames.Run(1);
        Assert.True(me.NoCostCheat());
        // Revoking from the admin turns no-cost off.
        Grant(3001, false);
        Assert.False(me.NoCostCheat());
    }

    [Fact]
    public void WorldTabSetsTimeAndWeather()
    {
        Run.World(() => StandIn.Host("Ragnhild", Me));
        Panel.Open("W O R L D");
        EnvMan env = EnvMan.instance;
        // The time slider is the first slider drawn. Pressing at a quarter of its width sets 0.25.
        Rect slider = Frames.Drawn.Find(d => d.Kind == "Slider").Rect;
        Frames.MouseDown(new Vector2(slider.x + slider.width * 0.25f, slider.center.y));
        Frames.Run(2);
        Panel.Click("Apply");
        Assert.True(env.m_debugTimeOfDay);
        Assert.Equal(0.25f, env.m_debugTime);
        Panel.Click("Resume Normal");
        Assert.False(env.m_debugTimeOfDay);

        // Text field 0 on the World tab is the amount used by Skip.
        Panel.Type(0, "60");
        double before = ZNet.instance.GetTimeSeconds();
        Panel.Click("Skip");
        Panel.Click("Skip One Day");
        // The two clicks together must move server time forward by 1860 to 1862 seconds.
        Assert.InRange(ZNet.instance.GetTimeSeconds() - before, 1860.0, 1862.0);

        // All four weather buttons are drawn.
        Assert.True(new List<string> { "Clear", "Misty", "Rain", "Ashrain" }.TrueForAll(w => Frames.Drawn.Exists(d => d.Text == w)));
        Panel.Click("Rain");
        Assert.Equal("Rain", env.m_debugEnv);
        // Reset Weather clears the forced environment that Rain set.
        Panel.Click("Reset Weather");
        Assert.Equal("", env.m_debugEnv);
    }
}
