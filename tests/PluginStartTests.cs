/*
 * Checks that cheats count as enabled on a client only while its own id is in the server's admin
 * list, each time in a new world.
 */
using UnityEngine;
using Xunit;

public class PluginStartTests
{
    [Fact]
    public void CheatsUnlockForAnAdminClientOnly()
    {
        Run.World(() => StandIn.Client("Bjorn", "Steam_76561190000000002"));
        StandIn.ServerSendsAdminList("Steam_76561190000000002");
        Terminal.m_cheat = true;
        // One frame after the flag is set, an admin client is reported as having cheats enabled.
        Frames.Run(1);
        Assert.True(Terminal.IsCheatsEnabled());

        Run.World(() => StandIn.Client("Bjorn", "Steam_76561190000000002"));
        // The flag is not set again here. With an admin list that lacks this id, cheats must read
        // as disabled.
        StandIn.ServerSendsAdminList("Steam_76561190000000009");
        Frames.Run(1);
        Assert.False(Terminal.IsCheatsEnabled());
    }
}
