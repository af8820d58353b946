using UnityEngine;
using Xunit;

// The server run: object creation and removal, ownership rounds, shared creatures, zones, spawn
// spots and leaving bodies, on a hosted and a dedicated world.
public class ServerRunTests
{
    // A body in this world tied to a ZDO, as the scene shows a player.
    static Player Body(ZDO zdo)
    {
        GameObject go = new GameObject("Player");
        go.transform.position = zdo.GetPosition();
        go.AddComponent<ZNetView>().SetZDO(zdo);
        return go.AddComponent<Player>();
    }

    [Fact]
    public void LeavingBodiesAreLeftAlone()
    {
        ZNet net = Run.World(() => StandIn.Host());
        ZNetPeer peer = StandIn.AddPeer("Leaver", "Steam_76561190000000007", new Vector3(10f, 0f, 10f));
        ZDO leaving = ZDOMan.instance.GetZDO(peer.m_characterID);
        Player body = Body(leaving);
        leaving.SetOwner(ZDOMan.GetSessionID());
        body.transform.position = new Vector3(20f, 0f, 20f);
        Player.m_localPlayer.transform.position = new Vector3(5f, 0f, 5f);
        Frames.Run(1);
        // The host's own body still keeps its ZDO; the leaving one's is not updated.
        Assert.Equal(new Vector3(5f, 0f, 5f), Player.m_localPlayer.m_nview.GetZDO().GetPosition());
        Assert.Equal(new Vector3(10f, 0f, 10f), leaving.GetPosition());
        Assert.Equal(new Vector3(5f, 0f, 5f), net.GetReferencePosition());
    }
}
