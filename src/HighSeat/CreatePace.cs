/*
 * Create raises a static flag and calls the scene's CreateObjects, which Harmony routes into
 * Prefix. Prefix lowers the flag, runs Run and returns false so the game's body is skipped. Run
 * turns the budget into Stopwatch ticks, and MakeNear and MakeDistant share one clock, so time
 * spent on near objects leaves less for distant ones. An exception sets _failed, and later Create
 * calls leave the flag down until the scene object changes.
 */
namespace HighSeat;

// Paces the game's CreateObjects: objects are created until a time budget for the update is
// spent, near ones in CreateOrder's order, and the rest waits for the next update.
[HarmonyLib.HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
internal static class CreatePace
{
    public const double HostedMs = 3.0;
    public const double ArrivingMs = 20.0;
    public const double DedicatedMs = 10.0;

    /// <summary>
    /// Stopwatch ticks per millisecond; at a frequency of 10,000,000, the 3 ms hosted budget
    /// becomes 30,000 ticks.
    /// </summary>
    private static readonly double TicksPerMs = System.Diagnostics.Stopwatch.Frequency / 1000.0;
    private static readonly System.Diagnostics.Stopwatch Clock = new System.Diagnostics.Stopwatch();

    private static ZNetScene _scene;
    private static bool _armed;
    private static bool _failed;
    private static long _budget;

    public static int Waiting { get; private set; }

    // Calls the game's CreateObjects with the paced path armed for this call only.
    public static void Create(ZNetScene scene, System.Collections.Generic.List<ZDO> near,
                             System.Collections.Generic.List<ZDO> distant)
    {
        // A new scene clears _failed, so a failure only turns pacing off for the scene it happened
        // in.
        if (scene != _scene) { _scene = scene; _failed = false; }
        _armed = !_failed;
        try { scene.CreateObjects(near, distant); }
        finally { _armed = false; }
    }

    // Runs only if no other prefix skipped the original; returning false skips the game's method.
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static bool Prefix(ZNetScene __instance, System.Collections.Generic.List<ZDO> currentNearObjects,
                               System.Collections.Generic.List<ZDO> currentDistantObjects, bool __runOriginal)
    {
        // Calls that don't come through Create, or that an earlier prefix skipped, leave the
        // game's method to run.
        if (!_armed || !__runOriginal) return true;
        _armed = false;
        // After an exception the game's method still runs for this update, and the finally empties
        // CreateOrder so no ZDOs stay referenced.
        try { Run(__instance, currentNearObjects, currentDistantObjects); return false; }
        catch (System.Exception e) { Fail(e); return true; }
        finally { CreateOrder.Clear(); }
    }

    private static void Run(ZNetScene scene, System.Collections.Generic.List<ZDO> near,
                            System.Collections.Generic.List<ZDO> distant)
    {
        _budget = (long)(Budget(scene) * TicksPerMs);
        Clock.Reset();
        // Near objects wait until the active area is loaded, but distant ones are still made.
        if (ZoneSystem.instance.IsActiveAreaLoaded()) MakeNear(scene, near);
        MakeDistant(scene, distant);
    }

    private static double Budget(ZNetScene scene)
    {
        if (ZNet.instance.IsDedicated()) return DedicatedMs;
        return scene.InLoadingScreen() ? ArrivingMs : HostedMs;
    }

    private static bool Spent => Clock.ElapsedTicks >= _budget;

    private static void MakeNear(ZNetScene scene, System.Collections.Generic.List<ZDO> near)
    {
        CreateOrder.Fill(near, ZNet.instance.GetReferencePosition());
        // Counts every near object queued in this pass, including those the budget leaves for a
        // later update.
        Waiting = CreateOrder.Count;
        // Run reset the clock and it starts here. The Start in MakeDistant does nothing on a
        // running clock, or starts it when near objects were skipped.
        Clock.Start();
        while (CreateOrder.Count > 0 && !Spent) Make(scene, CreateOrder.Next(), false);
    }

    private static void MakeDistant(ZNetScene scene, System.Collections.Generic.List<ZDO> distant)
    {
        Clock.Start();
        // Spent is checked before each object, so the last one started may run past the budget.
        for (int i = 0; i < distant.Count && !Spent; i++)
        {
            ZDO zdo = distant[i];
            if (!zdo.Created) Make(scene, zdo, true);
        }
    }

    private static void Make(ZNetScene scene, ZDO zdo, bool distant)
    {
        if (scene.CreateObject(zdo) != null) return;
        // When an object can't be made, only the server takes ownership and destroys its ZDO,
        // while a client just moves on.
        if (!ZNet.instance.IsServer()) return;
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOID id = zdo.m_uid;
        ZLog.Log(distant ? "Destroyed invalid predab ZDO:" + id + "  prefab hash:" + zdo.GetPrefab()
                         : "Destroyed invalid prefab ZDO:" + id);
        ZDOMan.instance.DestroyZDO(zdo);
    }

    private static void Fail(System.Exception e)
    {
        _failed = true;
        HighSeat.Log.LogWarning("paced object creation failed, so the game's own CreateObjects runs for the rest of " +
                                $"this session: {e}");
    }
}
