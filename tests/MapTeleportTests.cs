/*
 * Exercises the mod's right-click menu on the large map and its teleport call: where the menu
 * appears, how it closes, the routed call a pick sends, and which incoming calls the local player
 * obeys. The map is set up by hand through Minimap fields and driven by queued presses and whole
 * frames. Each assertion therefore reads what the last repaint pass drew.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class MapTeleportTests
{
    const string Me = "Steam_76561190000000001", Torvald = "Steam_76561190000000002", Eirik = "Steam_76561190000000003";
    /// <summary>
    /// The routed method's name. The tests compare its stable hash with what is sent, and hand
    /// calls in by this name.
    /// </summary>
    const string Rpc = "Highseat_TeleportTo_v2";

    // Admin status is read at most once a second, so a new world waits that long.
    static void Enter(Func<ZNet> world, params string[] admins)
    {
        Run.World(world);
        if (admins.Length > 0) StandIn.ServerSendsAdminList(admins);
        Frames.Wait(1.1f);
    }

    // The large map centred on world (100, -50) at 2 units a pixel: screen (1060, 640) is world (300, 150).
    static Minimap LargeMap()
    {
        Minimap map = Minimap.instance;
        map.m_mode = Minimap.MapMode.Large;
        map.m_mapCenter = new Vector3(100f, 0f, -50f);
        map.m_pixelSize = 2f;
        return map;
    }

    /// <summary>
    /// Sets Unity's mouse position, queues the right button, and runs one frame so both the press
    /// and the IMGUI event are seen.
    /// </summary>
    static void RightClick(float x, float y)
    {
        Input.mousePosition = new Vector3(x, y, 0f);
        Frames.Press(KeyCode.Mouse1);
        Frames.Run(1);
    }

    /// <summary>
    /// The menu counts as open while its first item was drawn in the last repaint pass.
    /// </summary>
    static bool MenuShown => Frames.Drawn.Any(d => d.Text == "Teleport Here");

    [Fact]
    public void AdminListIsReadAsSoonAsTheServerSendsIt()
    {
        Run.World(() => StandIn.Client("Bjorn", Torvald));
        int mark = Run.Mark();
        StandIn.ServerSendsAdminList(Torvald);
        // The list is taken as soon as the server sends it, without waiting for the once-a-second
        // read.
        Assert.Contains(Run.Since(mark), l => l.Contains("admin list received early (1 entries)"));
        Assert.Equal(new[] { Torvald }, ZNet.instance.GetAdminList());
        // After that read, the panel that F5 opens shows its Mods tab. A second F5 below closes it
        // again.
        Frames.Wait(1.1f);
        Frames.Press(KeyCode.F5);
        Frames.Run(2);
        Assert.Contains(Frames.Drawn, d => d.Text == "M O D S");
        Frames.Press(KeyCode.F5);
        Frames.Run(2);
    }

    [Fact]
    public void RightClickOnOpenGroundTeleportsYouThere()
    {
        Enter(() => StandIn.Host("Ragnhild", Me));
        LargeMap();
        RightClick(1060f, 640f);
        GUI.Drawn item = Frames.Drawn.First(d => d.Text == "Teleport Here");
        // Input y runs up from the bottom while GUI y runs down from the top. So the first item
        // lands near (1065, 446), not near y 640.
        Assert.True(Mathf.Abs(item.Rect.x - 1065f) < 1f && Mathf.Abs(item.Rect.y - 446f) < 1f, item.ToString());
        Frames.Click("Teleport Here");
        Frames.Run(1);
        // The player lands on the clicked point's x and z; y comes out as 30, as it does in the
        // incoming-call test.
        Assert.Equal("(300.00, 30.00, 150.00)", Player.m_localPlayer.transform.position.ToString());
        Assert.False(MenuShown);
    }

    [Fact]
    public void MenuClosesOnAnyPressEscLeavingTheMapOrLosingAdmin_APinIsLeftToTheGame()
    {
        Enter(() => StandIn.Client("Bjorn", Torvald), Torvald);
        Minimap map = LargeMap();
        map.m_pins.Add(new Minimap.PinData { m_name = "camp", m_pos = new Vector3(120f, 0f, 240f) });
        // By the map's mapping, screen (972, 684) is world (124, 238), next to the camp pin at
        // (120, 240). The click goes to the game, which removes the pin, and no menu opens.
        RightClick(972f, 684f);
        Assert.False(MenuShown);
        Assert.Empty(map.m_pins);

        Action[] closers =
        {
            () => Frames.MouseDown(new Vector2(10f, 10f)),
            () => Frames.Press(KeyCode.Escape),
            () => map.m_mode = Minimap.MapMode.Small,
            () => { StandIn.ServerSendsAdminList(Eirik); Frames.Wait(1.1f); },
        };
        // Each closer starts from a freshly opened menu, so each of the four ways is shown to
        // close it on its own. The last closer sends a list without Torvald and waits out the
        // once-a-second read.
        foreach (Action close in closers)
        {
            // Set back every time because the third closer switches to the small map.
            map.m_mode = Minimap.MapMode.Large;
            RightClick(1060f, 640f);
            Assert.True(MenuShown);
            close();
            Frames.Run(1);
            Assert.False(MenuShown);
        }
    }

    [Fact]
    public void TeleportPlayerHereSendsTheCallForThePickedPlayer()
    {
        Enter(() => StandIn.Host("Ragnhild", Me));
        StandIn.AddPeer("Torvald", Torvald, new Vector3(40f, 0f, 25f));
        LargeMap();
        RightClick(1060f, 640f);
        Frames.Click("Teleport Player Here");
        Frames.Run(1);
        // The player picker offers the other players, not the host itself.
        Assert.DoesNotContain(Frames.Drawn, d => d.Text == "Ragnhild");
        Frames.Click("Torvald");
        Frames.Run(1);

        ZRoutedRpc.RoutedRPCData call = ZRoutedRpc.instance.Routed.Last();
        Assert.Equal(Rpc.GetStableHashCode(), call.m_methodHash);
        // Rewinds the parameters. They hold one nested package: sender, target, then the world x
        // and z.
        call.m_parameters.SetPos(0);
        ZPackage pkg = call.m_parameters.ReadPackage();
        Assert.Equal(new object[] { Me, Torvald, 300f, 150f }, new object[] { pkg.ReadString(), pkg.ReadString(), pkg.ReadSingle(), pkg.ReadSingle() });
    }

    [Fact]
    public void ATeleportCallIsObeyedOnlyFromAnAdminPeerAndOnlyForItsTarget()
    {
        // Torvald is the local player. Ragnhild (Me, the admin) is peer 1000 and Eirik is peer
        // 2001; these are the ids the calls below claim to come from.
        Run.World(() => StandIn.Client("Bjorn", Torvald));
        StandIn.ServerSendsAdminList(Me);
        StandIn.ListPlayer("Ragnhild", Me, 1000);
        StandIn.ListPlayer("Eirik", Eirik, 2001);
        Transform me = Player.m_localPlayer.transform;
        int mark = Run.Mark();

        HandIn(2001, Me, Torvald, 5f, 6f);   // claims to be the admin, routed from Eirik
        HandIn(1000, Me, Eirik, 7f, 8f);     // for someone else
        Assert.Equal(Vector3.zero, me.position);
        // Only the forged call is logged. The call meant for Eirik is dropped without a line.
        Assert.Equal("Ignored a teleport request from " + Eirik + ": not an admin here.", Run.Since(mark).Single().Split("] ")[1]);

        // Comes from the admin's peer and targets the local player, so it is obeyed.
        HandIn(1000, Me, Torvald, 9f, 10f);
        Assert.Equal("(9.00, 30.00, 10.00)", me.position.ToString());
    }

    /// <summary>
    /// Writes the package in the order the sender uses and hands it in as if routed from peer from.
    /// </summary>
    static void HandIn(long from, string sender, string target, float x, float z)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(sender);
        pkg.Write(target);
        pkg.Write(x);
        pkg.Write(z);
        ZRoutedRpc.instance.HandIn(from, 0L, Rpc, pkg);
    }
}
