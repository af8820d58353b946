// Stand-in for the game's zone loading (ZoneSystem): every tenth of a second the zones around the
// reference position are kept loaded (one more made a call), each loaded zone ages by its time to
// live and unloads once that runs out, and a server makes ghost zones (generated, not loaded) out
// to the total distance around itself and each peer. A zone is generated once; SpawnZone and
// PokeLocalZone record what they made.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZoneSystem
{
    public enum SpawnMode { Full, Ghost }

    public class ZoneData
    {
        public GameObject m_root;
        public float m_ttl;
    }

    const float c_UpdateInterval = 0.1f;
    public const float c_ZoneTTL = 4f;

    public readonly Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    public readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    /// <summary>Every zone SpawnZone made, in order, with the mode it was made in.</summary>
    public readonly List<KeyValuePair<Vector2s, SpawnMode>> m_spawned = new List<KeyValuePair<Vector2s, SpawnMode>>();
    readonly List<Vector2s> m_tempRemoved = new List<Vector2s>();
    float m_updateTimer;

    void Update()
    {
        if (ZNet.instance == null) return;
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < c_UpdateInterval) return;
        float dt = m_updateTimer;
        m_updateTimer = 0f;
        Vector3 refPoint = ZNet.instance.GetReferencePosition();
        bool made = CreateLocalZones(refPoint);
        UpdateTTL(dt);
        if (!ZNet.instance.IsServer() || made) return;
        made = CreateGhostZones(refPoint);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (!made && peer.IsReady()) made = CreateGhostZones(peer.GetRefPos());
    }

    // Keeps the near zones around the point; true when one was made.
    bool CreateLocalZones(Vector3 refPoint)
    {
        Vector2s centre = GetZone(refPoint);
        bool made = false;
        foreach (Vector2s zone in Around(centre, m_simulationDistance.NearSimulationDistance, false))
        {
            if (m_zones.TryGetValue(zone, out ZoneData data)) data.m_ttl = 0f;
            else if (!made) made = PokeLocalZone(zone);
        }
        return made;
    }

    IEnumerable<Vector2s> Around(Vector2s centre, int radius, bool ghost)
    {
        for (int y = centre.y - radius; y <= centre.y + radius; y++)
            for (int x = centre.x - radius; x <= centre.x + radius; x++)
            {
                Vector2s zone = new Vector2s(x, y);
                if (m_simulationDistance.IsClassic || ZonesWithinRadius(centre, zone, radius, ghost)) yield return zone;
            }
    }

    /// <summary>Ages every loaded zone; one past its time to live unloads.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTTL(float dt)
    {
        m_tempRemoved.Clear();
        foreach (KeyValuePair<Vector2s, ZoneData> pair in m_zones)
        {
            pair.Value.m_ttl += dt;
            if (pair.Value.m_ttl > c_ZoneTTL) m_tempRemoved.Add(pair.Key);
        }
        foreach (Vector2s zone in m_tempRemoved)
        {
            Object.Destroy(m_zones[zone].m_root);
            m_zones.Remove(zone);
        }
    }

    /// <summary>A loaded zone has its time to live restarted; one not loaded is made. True when it was made.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PokeLocalZone(Vector2s zoneID)
    {
        if (m_zones.TryGetValue(zoneID, out ZoneData data))
        {
            data.m_ttl = 0f;
            return false;
        }
        if (!SpawnZone(zoneID, SpawnMode.Full, out GameObject root)) return false;
        m_zones[zoneID] = new ZoneData { m_root = root };
        return true;
    }

    // Every zone out to the total distance that was never generated is made as a ghost.
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool CreateGhostZones(Vector3 refPoint)
    {
        bool made = false;
        foreach (Vector2s zone in Around(GetZone(refPoint), m_simulationDistance.TotalSimulationDistance, true))
            if (!IsZoneGenerated(zone) && SpawnZone(zone, SpawnMode.Ghost, out GameObject _)) made = true;
        return made;
    }

    /// <summary>
    /// Makes a zone's ground and, the first time, generates it; a ghost zone is generated without
    /// staying. A zone off the grid cannot be made.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        root = null;
        if (SectorToIndex(zoneID).Sector == 0u) return false;
        ZNetView.m_ghostInit = mode == SpawnMode.Ghost;
        root = new GameObject("Zone " + zoneID.x + "," + zoneID.y);
        m_generatedZones.Add(zoneID);
        ZNetView.m_ghostInit = false;
        if (mode == SpawnMode.Ghost)
        {
            Object.Destroy(root);
            root = null;
        }
        m_spawned.Add(new KeyValuePair<Vector2s, SpawnMode>(zoneID, mode));
        return true;
    }

    public bool IsZoneGenerated(Vector2s zoneID) => m_generatedZones.Contains(zoneID);

    /// <summary>Objects of any type need their zone's ground loaded.</summary>
    public bool IsZoneReadyForType(Vector2s zoneID, ZDO.ObjectType type) => m_zones.ContainsKey(zoneID);

    public bool IsActiveAreaLoaded()
    {
        foreach (Vector2s zone in Around(GetZone(ZNet.instance.GetReferencePosition()), m_simulationDistance.NearSimulationDistance, false))
            if (!m_zones.ContainsKey(zone)) return false;
        return true;
    }
}
