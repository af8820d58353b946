/*
 * Sets the mod's server options through Run and StandIn, then checks what Steam and ZNet report.
 * Log lines are read back between Run.Mark and Run.Since.
 */
using Steamworks;
using UnityEngine;
using Xunit;

// A dedicated server in batch mode: the server list's size and the open server.
public class DedicatedTests
{
    const string Guid = "highseat.server";

    [Fact]
    public void ServerListFollowsMaxPlayers()
    {
        Run.Set(Guid, "Max players", 40);
        Run.World(() => StandIn.Dedicated());
        Assert.Equal(40, SteamGameServer.GetMaxPlayerCount());
        // Set after the world is up, so this shows the count follows a changed option without a
        // restart.
        Run.Set(Guid, "Max players", 64);
        Assert.Equal(64, SteamGameServer.GetMaxPlayerCount());
    }

    [Fact]
    public void OpenServerDropsThePassword()
    {
        Run.Set(Guid, "Open server", false);
        StandIn.ServerPassword = "";
        StandIn.Public = true;
        Run.Start();
        // With Open server off, a public server with an empty password gives no world.
        Assert.Null(StandIn.Dedicated());

        Run.Set(Guid, "Open server", true);
        int mark = Run.Mark();
        Assert.NotNull(Run.World(() => StandIn.Dedicated()));
        Assert.Contains(Run.Since(mark), l => l.Contains("public server without a password: anyone can join"));

        StandIn.ServerPassword = "hunter22";
        mark = Run.Mark();
        Run.World(() => StandIn.Dedicated());
        Assert.Contains(Run.Since(mark), l => l.Contains("Open server: the server's password is not asked for"));
        Assert.False(ZNet.HasPassword());
        Assert.True(StandIn.AddPeer("Astrid", "Steam_76561190000000005", Vector3.zero, password: "").IsReady());
        // These are static, so they are put back for the tests that follow.
        StandIn.ServerPassword = "";
        StandIn.Public = false;
    }
}
