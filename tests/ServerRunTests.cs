/*
 * Each test builds a hosted or dedicated world, loads a few test prefabs, and creates ZDOs
 * directly with chosen positions and owners. It adds peers at chosen reference positions, runs
 * frames or waits, and then checks four things: which ZDOs have instances in ZNetScene, who owns
 * them, which zones were spawned and in what mode, and which owners a peer was sent. Moving a peer
 * by setting its m_refPos is how a test makes objects or zones fall out of range.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// The server run: object creation and removal, ownership rounds, shared creatures, zones, spawn
// spots and leaving bodies, on a hosted and a dedicated world.
public class ServerRunTests
{
    /// <summary>A prefab that takes a millisecond to make.</summary>
    public class Slow : MonoBehaviour
    {
        /// <summary>
        /// Each creation costs at least a millisecond, which is how the test makes a per-frame
        /// creation budget cut in.
        /// </summary>
        void Awake() => System.Threading.Thread.Sleep(1);
    }

    /// <summary>A prefab whose making fails once after a run breaks it.</summary>
    public class Fragile : MonoBehaviour
    {
        /// <summary>
        /// A test sets this flag. The first Awake afterwards clears it before throwing, so exactly
        /// one creation fails.
        /// </summary>
        public static bool Broken;

        void Awake()
        {
            if (!Broken) return;
            Broken = false;
            throw new System.InvalidOperationException("broken on purpose");
        }
    }

    /// <summary>
    /// The prefabs are built only once, then loaded into each new world.
    /// </summary>
    static Prefabs s_prefabs;
    static readonly Vector3 Far = new Vector3(640f, 0f, 0f);   // zone (10, 0)

    // The world's prefabs: slow and fragile things, a bush, a rock (a 6 m box on a solid layer), a
    // creature and a nest.
    static void LoadPrefabs()
    {
        // The GameObjects are created only on the first call. Load runs on every call, so each new
        // world gets them.
        if (s_prefabs == null)
        {
            s_prefabs = new Prefabs("_RunPrefabs");
            s_prefabs.Add("Slowpoke").AddComponent<Slow>();
            s_prefabs.Add("Brittle").AddComponent<Fragile>();
            s_prefabs.Add("Bush");
            GameObject rock = s_prefabs.Add("Rock");
            rock.layer = LayerMask.NameToLayer("static_solid");
            rock.AddComponent<BoxCollider>().size = new Vector3(6f, 2f, 6f);
            s_prefabs.Add("Greyling").AddComponent<BaseAI>();
            // The nest only spawns on ground. The spawn-spot test checks that it finds no point
            // while the rock blocks it.
            s_prefabs.Add("Nest").AddComponent<SpawnArea>().m_onGroundOnly = true;
        }
        s_prefabs.Load();
    }

    static ZNet World(bool dedicated)
    {
        // The bool chooses a dedicated server or a hosted world. The prefabs are loaded after the
        // world is built, every time.
        ZNet net = Run.World(() => dedicated ? StandIn.Dedicated() : StandIn.Host());
        LoadPrefabs();
        return net;
    }

    static ZDO Zdo(string prefab, float x, float z, long owner)
    {
        // Every ZDO is made at y 0, keyed by the hash of the prefab name.
        ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), prefab.GetStableHashCode());
        // An owner of 0 means no owner, as the ownership test expects for an object left behind.
        zdo.SetOwner(owner);
        return zdo;
    }

    /// <summary>
    /// A ZDO counts as shown when the scene holds an instance for it.
    /// </summary>
    static bool Shown(ZDO zdo) => ZNetScene.instance.m_instances.ContainsKey(zdo);

    /// <summary>
    /// The id is built from the name's length and first letter. For example, "Runa" has length 4
    /// and 'R' is 82, which gives 82 % 10 = 2, so the id ends in "42".
    /// </summary>
    static ZNetPeer Peer(string name, Vector3 at) => StandIn.AddPeer(name, "Steam_7656119000000" + name.Length + name[0] % 10, at);

    // The owners a peer was told of for one ZDO, in order.
    static List<long> Told(ZNetPeer peer, ZDO zdo) => SendLoopTests.Read((ZSocketStandIn)peer.m_socket)
        .SelectMany(t => t.Records).Where(r => r.Id == zdo.m_uid).Select(r => r.Owner).ToList();

    [Fact]
    public void NearObjectsAreMadeWeightiestAndNearestFirstWithinTheBudget()
    {
        World(false);
        long me = ZDOMan.GetSessionID();
        // Thirty slow objects are placed 1 to 30 metres out along x, all owned locally.
        List<ZDO> near = Enumerable.Range(1, 30).Select(i => Zdo("Slowpoke", i, 0f, me)).ToList();
        ZDO weighty = Zdo("Slowpoke", 31f, 0f, me);
        // The Terrain type makes this object the weightiest, so it is made in the first frame even
        // though it lies farthest out.
        weighty.Type = ZDO.ObjectType.Terrain;
        Frames.Run(1);
        int made = near.Count(Shown);
        Assert.True(Shown(weighty));
        // The slow objects cap the first frame at ten or fewer creations.
        Assert.InRange(made, 0, 10);
        // The ones already made are always the nearest, because near is ordered by distance.
        Assert.True(near.Take(made).All(Shown));
        // Forty more frames are enough to make all of the rest.
        Frames.Run(40);
        Assert.True(near.All(Shown));
    }

    [Fact]
    public void AFailedPaceHandsTheMakingToTheGame()
    {
        World(false);
        long me = ZDOMan.GetSessionID();
        Fragile.Broken = true;
        // The brittle object sits nearest, so the paced creation reaches it first and fails.
        ZDO brittle = Zdo("Brittle", 1f, 0f, me);
        List<ZDO> near = Enumerable.Range(2, 20).Select(i => Zdo("Slowpoke", i, 0f, me)).ToList();
        int mark = Run.Mark();
        Frames.Run(1);
        Assert.Contains(Run.Since(mark), l => l.Contains("paced object creation failed"));
        // After the failure, the brittle object and every slow object exist by the end of the same
        // frame.
        Assert.True(Shown(brittle) && near.All(Shown));
        // The game's own making goes on unpaced for this scene.
        near = Enumerable.Range(2, 20).Select(i => Zdo("Slowpoke", i, 1f, me)).ToList();
        // New objects made in this scene later are all shown within one frame.
        Frames.Run(1);
        Assert.True(near.All(Shown));
    }

    [Fact]
    public void AroundAPeerTheHostShowsWhatItKeepsAndRemovesTheRestAShareAPass()
    {
        World(true);
        long server = ZDOMan.GetSessionID();
        ZNetPeer peer = Peer("Runa", Far);
        // The peer's own bush is never shown on the dedicated host, as the assert below checks.
        ZDO theirs = Zdo("Bush", 650f, 5f, peer.m_uid);
        // Four hundred server-owned bushes form a 40-by-10 grid with x from 620 to 659 and z from
        // 0 to 9.
        List<ZDO> mine = Enumerable.Range(0, 400).Select(i => Zdo("Bush", 620f + i % 40, i / 40, server)).ToList();
        // Every even-indexed bush is made non-persistent.
        for (int i = 0; i < 400; i += 2) mine[i].Persistent = false;
        Frames.Wait(1.5f);
        Assert.True(mine.All(Shown));
        Assert.False(Shown(theirs));

        // Moving the peer to the opposite side leaves the grid near no player.
        peer.m_refPos = -Far;
        int left = 400;
        // The loop runs frames until the first removal happens, giving up after 100 frames.
        for (int frames = 0; left == 400 && frames < 100; frames++)
        {
            Frames.Run(1);
            left = mine.Count(Shown);
        }
        // The first removing frame leaves exactly 100 of the 400 shown, and the next frame removes
        // the rest.
        Assert.Equal(100, left);
        Frames.Run(1);
        Assert.DoesNotContain(mine, Shown);
        // Removed non-persistent bushes lose their ZDOs entirely.
        Assert.True(mine.Where((z, i) => i % 2 == 0).All(z => ZDOMan.instance.GetZDO(z.m_uid) == null));
        // Persistent bushes keep their ZDOs after their instances are removed.
        Assert.True(mine.Where((z, i) => i % 2 == 1).All(z => ZDOMan.instance.GetZDO(z.m_uid) == z));
    }

    [Fact]
    public void OwnershipRoundsHandOutWhatIsNearEachPlayer()
    {
        World(false);
        ZNetPeer peer = Peer("Sigrun", Far);
        // One unowned bush lies by the peer and one by the host. The third is owned by the peer
        // but sits 128 m past it in x (768 − 640).
        ZDO byPeer = Zdo("Bush", 650f, 0f, 0L), byHost = Zdo("Bush", 5f, 5f, 0L), left = Zdo("Bush", 768f, 0f, peer.m_uid);
        // 2.2 seconds allows the ownership rounds to run.
        Frames.Wait(2.2f);
        Assert.Equal(peer.m_uid, byPeer.GetOwner());
        Assert.Equal(ZDOMan.GetSessionID(), byHost.GetOwner());
        // The far bush ends with no owner at all.
        Assert.Equal(0L, left.GetOwner());
    }

    [Fact]
    public void ASharedCreatureIsTheHostsUntilOnePlayerStandsAloneByItForTenSeconds()
    {
        World(true);
        long server = ZDOMan.GetSessionID();
        // Far from where the other tests look: held sectors stay held for a while after.
        Vector3 there = new Vector3(-1280f, 0f, 1280f);
        ZNetPeer a = Peer("Astrid", there), b = Peer("Bjorn", there);
        ZDO greyling = Zdo("Greyling", there.x + 5f, there.z, a.m_uid), bush = Zdo("Bush", there.x + 10f, there.z + 5f, a.m_uid);
        // Although the first peer owned it, the creature is taken by the server while both peers
        // stand by it.
        Frames.Wait(2.5f);
        // Taken, its sectors held whole, and the former owner told at once.
        Assert.Equal(server, greyling.GetOwner());
        Assert.True(Shown(greyling) && Shown(bush));
        // The newest owner the first peer was told of is already the server.
        Assert.Equal(server, Told(a, greyling).Last());

        // With the second peer moved away, the first stands alone by the creature.
        b.m_refPos = Far;
        Frames.Wait(9.5f);
        // At 9.5 seconds the server still owns it.
        Assert.Equal(server, greyling.GetOwner());
        Frames.Wait(5f);
        // By 14.5 seconds ownership has passed to the lone player.
        Assert.Equal(a.m_uid, greyling.GetOwner());
        Assert.Equal(a.m_uid, Told(a, greyling).Last());
    }

    // The host's own zones and ghost zones are all made; then a peer joins far away.
    static List<KeyValuePair<Vector2s, ZoneSystem.SpawnMode>> Arrive(out ZNetPeer peer)
    {
        World(false);
        Frames.Wait(3f);
        // Spawns are counted from here, so the list returned holds only zones made after the peer
        // joined.
        int from = ZoneSystem.instance.m_spawned.Count;
        peer = Peer("Gudrun", Far);
        return ZoneSystem.instance.m_spawned.Skip(from).ToList();
    }

    [Fact]
    public void ThePlayerGroundIsKeptLoadedRingByRing()
    {
        Arrive(out ZNetPeer peer);
        ZoneSystem zones = ZoneSystem.instance;
        int from = zones.m_spawned.Count;
        Frames.Wait(1.5f);
        // These are the zones spawned in full during the 1.5 seconds after the peer joined.
        List<Vector2s> made = zones.m_spawned.Skip(from).Where(s => s.Value == ZoneSystem.SpawnMode.Full).Select(s => s.Key).ToList();
        // The peer's own zone, (10, 0), comes first.
        Assert.Equal(new Vector2s(10, 0), made[0]);
        // Nine zones make the 3-by-3 block around the peer.
        Assert.Equal(9, made.Count);
        Frames.Wait(5f);
        // Five seconds later all nine are still loaded.
        Assert.True(made.All(zones.m_zones.ContainsKey));
        peer.m_refPos = -Far;
        Frames.Wait(5f);
        // Five seconds after the peer moves away, none of them is loaded.
        Assert.DoesNotContain(made, zones.m_zones.ContainsKey);
    }

    [Fact]
    public void GhostZonesAreMadeOneACall()
    {
        Arrive(out _);
        ZoneSystem zones = ZoneSystem.instance;
        int from = zones.m_spawned.Count;
        for (int frame = 0; frame < 200; frame++)
        {
            int before = zones.m_spawned.Count;
            Frames.Run(1);
            // Each frame spawns at most one zone.
            Assert.InRange(zones.m_spawned.Count - before, 0, 1);
        }
        List<Vector2s> ghosts = zones.m_spawned.Skip(from).Where(s => s.Value == ZoneSystem.SpawnMode.Ghost).Select(s => s.Key).ToList();
        // Sixteen ghost zones is the ring between a 5-by-5 and a 3-by-3 block (25 − 9).
        Assert.Equal(16, ghosts.Count);
        // Every ghost zone is exactly two zones from (10, 0), counting the larger of the x and z
        // distances.
        Assert.True(ghosts.All(z => System.Math.Max(System.Math.Abs(z.x - 10), System.Math.Abs(z.y)) == 2));
    }

    [Fact]
    public void SpawnSpotsInsideWhatTheHostDoesNotShowAreRefused()
    {
        World(true);
        ZNetPeer peer = Peer("Hild", Far);
        // The nest is owned by the server. The rock is owned by the peer, so the dedicated host
        // does not show it.
        ZDO nest = Zdo("Nest", 650f, 10f, ZDOMan.GetSessionID()), rock = Zdo("Rock", 651f, 10f, peer.m_uid);
        Frames.Wait(1.5f);
        Assert.False(Shown(rock));
        SpawnArea area = ZNetScene.instance.m_instances[nest].GetComponent<SpawnArea>();
        SpawnSystem wild = new GameObject("_ZoneCtrl").AddComponent<SpawnSystem>();
        var data = new SpawnSystem.SpawnData();
        // The point (653, 12) lies inside the rock's 6-by-6 box centred on (651, 10). The point
        // (660, 10) lies clear of it.
        Vector3 inRock = new Vector3(653f, 0f, 12f), clear = new Vector3(660f, 0f, 10f);
        // Both the nest and the wild spawner refuse points inside the rock, even though the host
        // has no rock instance.
        Assert.False(area.FindSpawnPoint(null, out _));
        Assert.False(wild.IsSpawnPointGood(data, ref inRock));
        Assert.True(wild.IsSpawnPointGood(data, ref clear));

        ZDOMan.instance.DestroyZDO(rock);
        Frames.Run(1);
        // Once the rock's ZDO is destroyed and a frame has run, the same points are accepted.
        Assert.True(area.FindSpawnPoint(null, out _));
        Assert.True(wild.IsSpawnPointGood(data, ref inRock));
        // The spawner built for this test is destroyed again.
        Object.Destroy(wild.gameObject);
    }

    // A body in this world tied to a ZDO, as the scene shows a player.
    static Player Body(ZDO zdo)
    {
        // The body is placed at the ZDO's position and bound to it through a ZNetView.
        GameObject go = new GameObject("Player");
        go.transform.position = zdo.GetPosition();
        go.AddComponent<ZNetView>().SetZDO(zdo);
        return go.AddComponent<Player>();
    }

    [Fact]
    public void LeavingBodiesAreLeftAlone()
    {
        ZNet net = Run.World(() => StandIn.Host());
        ZNetPeer peer = Peer("Leif", new Vector3(10f, 0f, 10f));
        // This is the peer's character ZDO, given a body on the host below.
        ZDO leaving = ZDOMan.instance.GetZDO(peer.m_characterID);
        Player body = Body(leaving);
        // The host takes ownership of the leaving body's ZDO, so nothing but the rule under test
        // keeps it from writing there.
        leaving.SetOwner(ZDOMan.GetSessionID());
        body.transform.position = new Vector3(20f, 0f, 20f);
        Player.m_localPlayer.transform.position = new Vector3(5f, 0f, 5f);
        Frames.Run(1);
        // The host's own body still keeps its ZDO; the leaving one's is not updated.
        Assert.Equal(new Vector3(5f, 0f, 5f), Player.m_localPlayer.m_nview.GetZDO().GetPosition());
        // The body moved to (20, 20), but its ZDO stays at (10, 10).
        Assert.Equal(new Vector3(10f, 0f, 10f), leaving.GetPosition());
        // The reference position follows the host's own player.
        Assert.Equal(new Vector3(5f, 0f, 5f), net.GetReferencePosition());
    }
}
