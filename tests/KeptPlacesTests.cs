using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

// Kept places on a dedicated server: the busiest zones and recent death spots stay loaded.
public class KeptPlacesTests
{
    static Prefabs s_prefabs;
    static int s_peers;
    static readonly Vector2s Away = new Vector2s(-40, -40);

    static Vector3 At(Vector2s zone) => new Vector3(zone.x * 64f + 5f, 0f, zone.y * 64f + 5f);

    // A dedicated world with a standing stone (still), driftwood (a tree log) and a tombstone.
    static void World(bool on)
    {
        Run.Set("highseat.server", "Kept places", on);
        Run.World(() => StandIn.Dedicated());
        if (s_prefabs == null)
        {
            s_prefabs = new Prefabs("_KeptPrefabs");
            s_prefabs.Add("Menhir");
            s_prefabs.Add("Driftwood").AddComponent<TreeLog>();
            s_prefabs.Add("Tomb").AddComponent<TombStone>();
        }
        s_prefabs.Load();
    }

    static List<ZNetPeer> Players(int count, Vector2s zone) => Enumerable.Range(0, count)
        .Select(_ => StandIn.AddPeer("Kept" + ++s_peers, "Steam_7656119100000" + (1000 + s_peers), At(zone))).ToList();

    static void Move(IEnumerable<ZNetPeer> peers, Vector2s zone)
    {
        foreach (ZNetPeer peer in peers) peer.m_refPos = At(zone);
    }

    // A tombstone its player's game made, dead the given seconds ago.
    static ZDO Tomb(Vector2s zone, ZNetPeer dead, double secondsAgo)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(At(zone), "Tomb".GetStableHashCode());
        zdo.SetOwner(dead.m_uid);
        zdo.Set(ZDOVars.s_timeOfDeath, ZNet.instance.GetTime().Ticks - (long)(secondsAgo * System.TimeSpan.TicksPerSecond));
        return zdo;
    }

    // Frames of the given length, restored after.
    static void Wait(float seconds, float delta)
    {
        try
        {
            Frames.Delta = delta;
            Frames.Wait(seconds);
        }
        finally { Frames.Delta = 0.02f; }
    }

    // Loaded, and its time to live restarted at the last upkeep.
    static bool Held(Vector2s zone) => ZoneSystem.instance.m_zones.TryGetValue(zone, out ZoneSystem.ZoneData data) && data.m_ttl < 0.2f;

    static IEnumerable<Vector2s> Square(Vector2s centre) =>
        from dy in Enumerable.Range(-1, 3) from dx in Enumerable.Range(-1, 3) select new Vector2s(centre.x + dx, centre.y + dy);

    const string Busiest = "kept places: busiest zones now";

    static List<string> Picks(int mark) =>
        Run.Since(mark).Where(l => l.Contains(Busiest)).Select(l => l.Substring(l.IndexOf(Busiest) + Busiest.Length)).ToList();

    // The zones a pick names, in order.
    static string Named(string pick) => string.Join(" ", Regex.Matches(pick, @"\(-?\d+,-?\d+\)").Select(m => m.Value));

    static Vector2s Zone(int x, int y) => new Vector2s(x, y);

    // Two players fight in a zone and one dies there (the server shows what is near players in
    // company); then they go far away. The tombstones are given as (zone, seconds since death).
    static List<ZDO> Deaths(Vector2s where, params (Vector2s zone, double ago)[] tombs)
    {
        List<ZNetPeer> fighters = Players(1, where).Concat(Players(1, Zone(where.x + 2, where.y))).ToList();
        Frames.Run(2);
        List<ZDO> made = tombs.Select(t => Tomb(t.zone, fighters[0], t.ago)).ToList();
        // Company is judged every ownership round, two seconds apart.
        Frames.Wait(2.5f);
        Move(fighters, Away);
        Frames.Wait(6f);
        return made;
    }

    [Fact]
    public void TheBusiestZoneAndADeathSpotStayLoadedAfterThePlayersLeave()
    {
        Vector2s busy = Zone(30, 30), died = Zone(30, 40);
        List<Vector2s> kept = Square(busy).Append(died).ToList();
        try
        {
            foreach (bool on in new[] { true, false })
            {
                World(on);
                int mark = Run.Mark();
                ZDO stone = ZDOMan.instance.CreateNewZDO(At(busy), "Menhir".GetStableHashCode());
                ZDO wood = ZDOMan.instance.CreateNewZDO(At(busy) + Vector3.one, "Driftwood".GetStableHashCode());
                List<ZNetPeer> players = Players(4, busy);
                Deaths(died, (died, 0d));
                // Four players for three minutes: twelve minutes of play in the busy zone.
                Wait(180f, 0.05f);
                Move(players, Away);
                Frames.Wait(10f);
                bool shown = ZNetScene.instance.m_instances.ContainsKey(stone);
                if (on)
                {
                    Assert.Equal(" (30,30) 0.2 h;", Picks(mark).Single());
                    Assert.True(kept.All(Held));
                    Assert.True(shown);
                    Assert.False(ZNetScene.instance.m_instances.ContainsKey(wood));
                }
                else
                {
                    Assert.Empty(Picks(mark));
                    Assert.DoesNotContain(kept, ZoneSystem.instance.m_zones.ContainsKey);
                    Assert.False(shown);
                }
            }
        }
        finally { Run.Set("highseat.server", "Kept places", false); }
    }

    [Fact]
    public void UpToFourBusiestZonesOfTenMinutesArePickedApartAndTheChoiceSticks()
    {
        try
        {
            World(true);
            int mark = Run.Mark();
            // Play is counted while frames are slow, and picks are made; ten players at most.
            List<ZNetPeer> a = Players(3, Zone(0, 50));
            Players(2, Zone(1, 50));
            foreach (int x in new[] { 10, 20, 30, 40 })
            {
                Players(1, Zone(x, 50));
                Wait(20f, 1f);
            }
            Wait(640f, 1f);
            // A zone is picked as it reaches ten minutes; (1,50) lies beside a busier pick, (40,50) past the fourth.
            Assert.Equal(new[] { "(0,50)", "(0,50) (10,50)", "(0,50) (10,50) (20,50)", "(0,50) (10,50) (20,50) (30,50)" },
                Picks(mark).Select(Named));
            // (1,50) passes (0,50), but the pick stays until it is a quarter ahead.
            Move(a, Zone(1, 50));
            Wait(200f, 1f);
            Assert.Equal(4, Picks(mark).Count);
            Wait(100f, 1f);
            Assert.Equal("(1,50) (10,50) (20,50) (30,50)", Named(Picks(mark).Last()));
        }
        finally { Run.Set("highseat.server", "Kept places", false); }
    }

    [Fact]
    public void OlderPlayCountsHalfAfterADayOfPlay()
    {
        try
        {
            World(true);
            int mark = Run.Mark();
            List<ZNetPeer> players = Players(4, Zone(-20, 60));
            Wait(180f, 20f);
            Move(players, Zone(20, 60));
            // Twelve minutes fall under ten after 24 * log2(1.2) = 6.3 hours of play.
            Wait(6f * 3600f - 180f, 20f);
            Assert.Equal("(-20,60) (20,60)", Named(Picks(mark).Last()));
            Wait(0.4f * 3600f, 20f);
            Assert.Equal("(20,60)", Named(Picks(mark).Last()));
        }
        finally { Run.Set("highseat.server", "Kept places", false); }
    }

    [Fact]
    public void TheLastTenTombstonesAreKeptForTenMinutesWhileTheyLast()
    {
        try
        {
            World(true);
            // Eleven deaths ten seconds apart and one eleven minutes ago: the newest ten are kept.
            List<Vector2s> zones = Enumerable.Range(0, 12).Select(i => Zone(-51 + i % 5, 19 + i / 5)).ToList();
            List<ZDO> tombs = Deaths(Zone(-50, 20), zones.Select((z, i) => (z, i < 11 ? i * 10d : 660d)).ToArray());
            Assert.True(zones.Take(10).All(Held));
            Assert.DoesNotContain(zones.Skip(10), ZoneSystem.instance.m_zones.ContainsKey);
            // A tombstone gone is let go at the next count, the rest after ten minutes of world time.
            ZDOMan.instance.DestroyZDO(tombs[0]);
            Frames.Wait(15f);
            Assert.False(ZoneSystem.instance.m_zones.ContainsKey(zones[0]));
            Assert.True(zones.Skip(1).Take(9).All(Held));
            ZNet.instance.m_netTime += 600.0;
            Frames.Wait(15f);
            Assert.DoesNotContain(zones, ZoneSystem.instance.m_zones.ContainsKey);
        }
        finally { Run.Set("highseat.server", "Kept places", false); }
    }

    [Fact]
    public void SlowFramesPauseKeptPlacesLongerWhenTheyComeBackSoon()
    {
        try
        {
            World(true);
            Vector2s died = Zone(-60, -20);
            Deaths(died, (died, 0d));
            Assert.True(Held(died));
            int from = ZoneSystem.instance.m_spawned.Count;
            // Slow frames: the kept zones go, and come back 30 s after the last slow frame.
            Wait(0.5f, 0.1f);
            Wait(25f, 0.05f);
            Assert.False(ZoneSystem.instance.m_zones.ContainsKey(died));
            Wait(10f, 0.05f);
            Assert.True(Held(died));
            Assert.Contains(new KeyValuePair<Vector2s, ZoneSystem.SpawnMode>(died, ZoneSystem.SpawnMode.Full), ZoneSystem.instance.m_spawned.Skip(from));
            // Slow again soon after: the pause doubles.
            Wait(0.1f, 0.1f);
            Wait(55f, 0.05f);
            Assert.False(ZoneSystem.instance.m_zones.ContainsKey(died));
            Wait(10f, 0.05f);
            Assert.True(Held(died));
        }
        finally { Run.Set("highseat.server", "Kept places", false); }
    }

    static Vector2s? s_broken;

    static void BreakGround(Vector2s zoneID)
    {
        if (zoneID == s_broken) throw new System.InvalidOperationException("ground broken on purpose");
    }

    [Fact]
    public void AFailureStopsKeptPlacesForTheSession()
    {
        var harmony = new Harmony("kept.places.tests");
        try
        {
            World(true);
            Vector2s first = Zone(-70, 30), second = Zone(-69, 30);
            Deaths(first, (first, 0d), (second, 10d));
            Assert.True(Held(first) && Held(second));
            harmony.Patch(AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.PokeLocalZone)), new HarmonyMethod(typeof(KeptPlacesTests), nameof(BreakGround)));
            s_broken = first;
            int mark = Run.Mark();
            // After a pause the ground of the newest death spot is made first, and fails.
            Wait(0.1f, 0.1f);
            Wait(35f, 0.05f);
            s_broken = null;
            Wait(20f, 0.05f);
            Assert.Single(Run.Since(mark), l => l.Contains("kept places stopped for this session, the game's own loading goes on"));
            Assert.DoesNotContain(second, ZoneSystem.instance.m_zones.Keys);
        }
        finally
        {
            s_broken = null;
            harmony.UnpatchAll(harmony.Id);
            Run.Set("highseat.server", "Kept places", false);
        }
    }
}
