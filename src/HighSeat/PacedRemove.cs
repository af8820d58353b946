namespace HighSeat;

// Removes the instances whose ZDOs are no longer near or distant a limited number per pass,
// instead of all at once.
internal static class PacedRemove
{
    private const int PerPassHosted = 120;
    private const int PerPassDedicated = 300;

    private static ZNetScene _scene;
    private static readonly System.Collections.Generic.List<ZNetView> Leaving =
        new System.Collections.Generic.List<ZNetView>();
    private static byte _mark;
    private static int _next;

    // Starts a new queue from the instances whose ZDOs are not in either list.
    public static void Plan(ZNetScene scene, System.Collections.Generic.List<ZDO> near,
                            System.Collections.Generic.List<ZDO> distant)
    {
        _scene = scene;
        // The mark is the frame number modulo 256, so frame 1000 gives mark 232.
        _mark = (byte)(UnityEngine.Time.frameCount & 255);
        // The stayers are marked before the scan, since the scan treats every unmarked instance as
        // leaving.
        Keep(near, distant);
        Leaving.Clear();
        _next = 0;
        foreach (ZNetView view in scene.m_instances.Values)
            if (view.GetZDO().TempRemoveEarmark != _mark) Leaving.Add(view);
    }

    // Marks the ZDOs that stay.
    public static void Keep(System.Collections.Generic.List<ZDO> near,
                            System.Collections.Generic.List<ZDO> distant)
    {
        foreach (ZDO zdo in near) zdo.TempRemoveEarmark = _mark;
        foreach (ZDO zdo in distant) zdo.TempRemoveEarmark = _mark;
    }

    public static void Step(ZNetScene scene)
    {
        // A different scene means the queue is from an earlier session; it is dropped and nothing
        // is removed.
        if (scene != _scene) { Leaving.Clear(); _next = 0; return; }  // left the game
        int spend = ZNet.instance.IsDedicated() ? PerPassDedicated : PerPassHosted;
        while (_next < Leaving.Count && spend > 0)
        {
            ZNetView view = Leaving[_next++];
            // Entries can change between Plan and Step: destroyed views compare equal to null, and
            // a ZDO marked again by Keep now stays.
            if (view == null || view.GetZDO() == null || view.GetZDO().TempRemoveEarmark == _mark) continue;
            Remove(scene, view);
            spend--;
        }
        if (_next >= Leaving.Count) { Leaving.Clear(); _next = 0; }
    }

    // Removes one instance, destroying its ZDO too when it is owned here and not persistent.
    private static void Remove(ZNetScene scene, ZNetView view)
    {
        ZDO zdo = view.GetZDO();
        // The ZDO was read first because it is still needed afterwards, as the m_instances key.
        view.ResetZDO();
        UnityEngine.Object.Destroy(view.gameObject);
        if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        scene.m_instances.Remove(zdo);
    }
}
