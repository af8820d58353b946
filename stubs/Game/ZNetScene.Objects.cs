// Stand-in for the scene's objects (ZNetScene): the instance shown for each ZDO, and the pass that
// each frame makes the objects of the area around the reference position (near ones once that
// area's zones are loaded, distant ones either way; a server destroys a ZDO whose prefab it cannot
// make) and removes the instances of ZDOs no longer in it. Also the active area around a zone, the
// views' tie to their ZDO (ZNetView) and the ZDO's own marks for the pass.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetScene
{
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    readonly HashSet<ZoneSystem.SectorIndex> m_tempVisited = new HashSet<ZoneSystem.SectorIndex>();
    readonly List<ZNetView> m_tempRemoved = new List<ZNetView>();

    // A scene whose prefabs have not loaded has nothing to make yet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_prefabs.Count > 0 && ZNet.instance != null && ZDOMan.instance != null) CreateDestroyObjects();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDestroyObjects()
    {
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        m_tempVisited.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), ZoneSystem.instance.m_simulationDistance,
            m_tempCurrentObjects, m_tempCurrentDistantObjects, m_tempVisited);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones.IsActiveAreaLoaded())
            foreach (ZDO zdo in currentNearObjects)
                if (!zdo.Created && zones.IsZoneReadyForType(zdo.GetSector(), zdo.Type)) CreateObjectOrDestroy(zdo);
        foreach (ZDO zdo in currentDistantObjects)
            if (!zdo.Created) CreateObjectOrDestroy(zdo);
    }

    void CreateObjectOrDestroy(ZDO zdo)
    {
        if (CreateObject(zdo) != null || !ZNet.instance.IsServer()) return;
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZLog.Log("Destroyed invalid prefab ZDO:" + zdo.m_uid);
        ZDOMan.instance.DestroyZDO(zdo);
    }

    // Every instance whose ZDO is in neither list goes; a ZDO not kept and owned here goes with it.
    void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        byte mark = (byte)(Time.frameCount & 255);
        foreach (ZDO zdo in currentNearObjects) zdo.TempRemoveEarmark = mark;
        foreach (ZDO zdo in currentDistantObjects) zdo.TempRemoveEarmark = mark;
        m_tempRemoved.Clear();
        foreach (ZNetView view in m_instances.Values)
            if (view.GetZDO().TempRemoveEarmark != mark) m_tempRemoved.Add(view);
        foreach (ZNetView view in m_tempRemoved)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            Object.Destroy(view.gameObject);
            if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
            m_instances.Remove(zdo);
        }
    }

    // The loading screen shows until the zones around the reference position are loaded.
    public bool InLoadingScreen() => !ZoneSystem.instance.IsActiveAreaLoaded();

    /// <summary>Whether a point lies in the near area around a zone (square for a classic distance, else round).</summary>
    public static bool InActiveArea(Vector3 point, Vector2s zone)
    {
        Vector2s at = ZoneSystem.GetZone(point);
        int near = ZoneSystem.instance.m_simulationDistance.NearSimulationDistance;
        int dist = System.Math.Max(System.Math.Abs(at.x - zone.x), System.Math.Abs(at.y - zone.y));
        return dist == 0 || dist <= near
            && (ZoneSystem.instance.m_simulationDistance.IsClassic || ZoneSystem.instance.ZonesWithinRadius(zone, at, near, false));
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => InActiveArea(point, ZoneSystem.GetZone(refPoint));
}

public partial class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }

    /// <summary>What the object is, for the order the scene makes objects in.</summary>
    public ObjectType Type;
    /// <summary>Whether the scene shows an instance of this ZDO.</summary>
    public bool Created;
    public float m_tempSortValue;
    public byte TempRemoveEarmark;
}

public partial class ZNetView
{
    /// <summary>Set while the scene makes an instance for a ZDO that exists already.</summary>
    public static bool m_useInitZDO;
    /// <summary>Set while a ghost zone is made: its objects are saved, not shown.</summary>
    public static bool m_ghostInit;

    // The instance is the scene's for its ZDO while tied to it.
    void Tie(ZDO zdo)
    {
        Untie();
        m_zdo = zdo;
        if (zdo == null || ZNetScene.instance == null) return;
        ZNetScene.instance.m_instances[zdo] = this;
        zdo.Created = true;
    }

    void Untie()
    {
        if (m_zdo == null) return;
        if (ZNetScene.instance != null && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out ZNetView view) && view == this)
            ZNetScene.instance.m_instances.Remove(m_zdo);
        m_zdo.Created = false;
        m_zdo = null;
    }

    /// <summary>Lets go of the ZDO; the scene's entry stays for the caller to remove.</summary>
    public void ResetZDO()
    {
        m_zdo.Created = false;
        m_zdo = null;
    }

    void OnDestroy() => Untie();
}
