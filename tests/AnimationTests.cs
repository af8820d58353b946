using System;
using System.Linq;
using UnityEngine;
using Xunit;

// Creature animation on a server (full while needed, quiet after, resting where owned elsewhere)
// and fresh spawns handed to the lone player near them.
public class AnimationTests
{
    const AnimatorCullingMode Full = AnimatorCullingMode.AlwaysAnimate, Quiet = AnimatorCullingMode.CullUpdateTransforms,
        Culled = AnimatorCullingMode.CullCompletely;

    /// <summary>A mind whose target cannot be read once a run breaks it.</summary>
    public class Broken : BaseAI
    {
        public static bool On;

        public override Character GetTargetCreature() => On ? throw new InvalidOperationException("broken on purpose") : null;
    }

    static Prefabs s_prefabs;

    // The wolf is a creature the scene knows.
    static ZNet World(bool dedicated)
    {
        ZNet net = Run.World(() => dedicated ? StandIn.Dedicated() : StandIn.Host());
        if (s_prefabs == null)
        {
            s_prefabs = new Prefabs("_AnimPrefabs");
            s_prefabs.Add("Wolf").AddComponent<MonsterAI>();
        }
        s_prefabs.Load();
        return net;
    }

    // A wolf made as a spawner makes one: a new object owned here, its body, animator (shipped with
    // the given culling) and whatever the setup adds in place before its mind wakes.
    static T Wolf<T>(float x, float z, AnimatorCullingMode shipped = Culled, Action<GameObject> setup = null) where T : BaseAI
    {
        Vector3 at = new Vector3(x, 0f, z);
        GameObject go = new GameObject("Wolf");
        go.transform.position = at;
        go.AddComponent<ZNetView>().SetZDO(ZDOMan.instance.CreateNewZDO(at, "Wolf".GetStableHashCode()));
        go.AddComponent<Humanoid>();
        go.AddComponent<Animator>().cullingMode = shipped;
        setup?.Invoke(go);
        return go.AddComponent<T>();
    }

    static MonsterAI Wolf(float x, float z) => Wolf<MonsterAI>(x, z);

    static AnimatorCullingMode Mode(BaseAI ai) => ai.GetComponent<Animator>().cullingMode;

    // An ownership round may wake a creature it finds new; one nobody needs is quiet 5 s after.
    static void QuietWithin(BaseAI ai)
    {
        for (int i = 0; i < 12 && Mode(ai) != Quiet; i++) Frames.Wait(0.5f);
        Assert.Equal(Quiet, Mode(ai));
    }

    static ZNetPeer Peer(string name, Vector3 at) => StandIn.AddPeer(name, "Steam_765611900000009" + name.Length, at);

    [Fact]
    public void TheHostsCreaturesAnimateNearAPlayerGoQuietAwayRestOwnedElsewhereAndWakeOnAnAttack()
    {
        World(false);
        ZNetPeer peer = Peer("Ulf", new Vector3(640f, 0f, 0f));
        MonsterAI near = Wolf(5f, 0f), away = Wolf(40f, 0f), lent = Wolf(8f, 0f);
        Frames.Wait(5.6f);
        QuietWithin(away);
        Assert.Equal(new[] { Full, Full }, new[] { Mode(near), Mode(lent) });

        // Owned by the peer (and not persistent, so no ownership round takes it back), it rests
        // here with a player beside it: on a hosted world that is its shipped culling.
        ZDO zdo = lent.m_nview.GetZDO();
        zdo.Persistent = false;
        zdo.SetOwner(peer.m_uid);
        Frames.Wait(0.6f);
        Assert.Equal(Culled, Mode(lent));
        Assert.Equal(Quiet, Mode(away));

        Assert.True(((Humanoid)away.m_character).StartAttack(null, false));
        Assert.Equal(Full, Mode(away));
    }

    [Fact]
    public void AFreshSpawnGoesToTheOnePlayerNearItAfterThreeFramesAndRestsHere()
    {
        World(true);
        long server = ZDOMan.GetSessionID();
        Vector3 a = new Vector3(0f, 0f, 1280f), b = new Vector3(0f, 0f, -1280f);
        ZNetPeer lone = Peer("Astrid", a);
        Peer("Bo", b);
        Peer("Cid", b);
        MonsterAI alone = Wolf<MonsterAI>(a.x + 5f, a.z, Quiet), crowded = Wolf<MonsterAI>(b.x + 5f, b.z, Quiet),
            nobody = Wolf<MonsterAI>(1920f, 0f, Quiet);
        ZDO[] zdos = new[] { alone, crowded, nobody }.Select(ai => ai.m_nview.GetZDO()).ToArray();
        Frames.Run(2);
        Assert.Equal(new[] { server, server, server }, zdos.Select(z => z.GetOwner()));
        Frames.Run(1);
        Assert.Equal(lone.m_uid, zdos[0].GetOwner());
        // A dedicated server culls what it does not own completely.
        Assert.Equal(Culled, Mode(alone));
        Frames.Run(3);
        Assert.Equal(lone.m_uid, SendLoopTests.Read((ZSocketStandIn)lone.m_socket).SelectMany(t => t.Records).Last(r => r.Id == zdos[0].m_uid).Owner);

        Frames.Wait(2.5f);
        Assert.Equal(new[] { server, server }, new[] { zdos[1].GetOwner(), zdos[2].GetOwner() });
    }

    [Fact]
    public void EachReasonToNeedBonesKeepsACreatureFullyAnimated()
    {
        World(false);
        Player me = Player.m_localPlayer;
        Vector3 camera = new Vector3(0f, 0f, -60f);
        Camera.main.transform.position = camera;
        var needed = new BaseAI[]
        {
            Wolf<MonsterAI>(50f, 0f, Culled, go => go.GetComponent<Character>().m_boss = true),
            Wolf<MonsterAI>(50f, 0f, Culled, go =>
            {
                Sadle saddle = go.AddComponent<Sadle>();
                saddle.m_user = me;
                go.AddComponent<Tameable>().m_saddle = saddle;
            }),
            Wolf(15f, 0f),
            Wolf(camera.x + 10f, camera.z),
            Wolf(50f, 0f), Wolf(50f, 0f), Wolf(50f, 0f), Wolf(50f, 0f), Wolf(50f, 0f), Wolf(50f, 0f), Wolf(50f, 0f),
            Wolf<AnimalAI>(50f, 0f),
        };
        needed[4].m_character.m_health = 0f;
        needed[5].m_alerted = true;
        needed[6].m_timeSinceHurt = 3f;
        ((MonsterAI)needed[7]).m_targetCreature = me;
        ((MonsterAI)needed[8]).m_targetStatic = needed[8].gameObject.AddComponent<StaticTarget>();
        ((Humanoid)needed[9].m_character).m_attacking = true;
        needed[10].m_aggravated = true;
        ((AnimalAI)needed[11]).m_target = me;
        MonsterAI idle = Wolf(25f, 0f);
        Frames.Wait(5.6f);
        Assert.All(needed, ai => Assert.Equal(Full, Mode(ai)));
        QuietWithin(idle);
    }

    [Fact]
    public void ACreatureGoesQuietOnlyFiveSecondsAfterItWasLastNeededAndDamageWakesIt()
    {
        World(false);
        MonsterAI wolf = Wolf(10f, 0f);
        Frames.Wait(0.6f);
        Assert.Equal(Full, Mode(wolf));
        Player.m_localPlayer.transform.position = Camera.main.transform.position = new Vector3(-30f, 0f, 0f);
        Frames.Wait(4.4f);
        Assert.Equal(Full, Mode(wolf));
        Frames.Wait(1.2f);
        Assert.Equal(Quiet, Mode(wolf));
        wolf.m_character.ApplyDamage(1f);
        Assert.Equal(Full, Mode(wolf));
    }

    [Fact]
    public void AFailurePutsEveryCreatureBackToItsShippedCullingLoggedOnce()
    {
        World(false);
        MonsterAI a = Wolf(5f, 0f), b = Wolf(8f, 0f);
        Wolf<Broken>(40f, 0f);
        Frames.Wait(0.6f);
        Assert.Equal(new[] { Full, Full }, new[] { Mode(a), Mode(b) });
        int mark = Run.Mark();
        Broken.On = true;
        try
        {
            Frames.Wait(0.6f);
            Assert.Equal(new[] { Culled, Culled }, new[] { Mode(a), Mode(b) });
            // Nothing touches them again in this world.
            a.m_character.ApplyDamage(1f);
            Frames.Wait(1f);
            Assert.Equal(new[] { Culled, Culled }, new[] { Mode(a), Mode(b) });
            Assert.Single(Run.Since(mark), l => l.Contains("creature animation failed"));
        }
        finally { Broken.On = false; }
        // A new world animates again.
        World(false);
        a = Wolf(5f, 0f);
        Frames.Wait(0.6f);
        Assert.Equal(Full, Mode(a));
    }
}
