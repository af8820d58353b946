using UnityEngine;

namespace HighSeat;

// Creature animation that follows ownership: the side that owns a creature animates it, every other
// side rests it. Any failure puts every creature back to its shipped culling for the session.
internal static class AlwaysAnimate {
    // The scene of the session that failed; a new world starts afresh.
    private static ZNetScene _failedIn;

    public static bool Failed => _failedIn != null && _failedIn == ZNetScene.instance;

    /// <summary>
    /// A creature is recorded as it wakes, before anything here touches its animators, so the
    /// culling it came with is the shipped one.
    /// </summary>
    public static void OnWake(BaseAI ai) {
        if (Failed) return;
        try { CreatureAnim.Of(ai); }
        catch (System.Exception e) { Fail(e); }
    }

    /// <summary>
    /// A creature owned here that starts an attack or takes damage animates fully at once.
    /// Players and creatures owned elsewhere are left alone.
    /// </summary>
    public static void Wake(Character character) {
        if (Failed || !ServerRun.Active) return;
        try {
            BaseAI ai = character.GetComponent<BaseAI>();
            if (ai != null && ai.m_nview != null && ai.m_nview.IsOwner()) Wake(CreatureAnim.Of(ai));
        }
        catch (System.Exception e) { Fail(e); }
    }

    /// <summary>
    /// After a hand-over the animation follows at once: a creature the host took animates fully
    /// until a sweep finds it not needed, one handed to a player rests here.
    /// </summary>
    public static void Follow(ZDO zdo, bool hostTook) {
        if (Failed) return;
        try {
            CreatureAnim anim = Of(zdo);
            if (anim == null) return;
            if (hostTook) Wake(anim);
            else anim.Set(CreatureAnim.Mode.Rest);
        }
        catch (System.Exception e) { Fail(e); }
    }

    /// <summary>
    /// Puts right a creature whose owner changed some other way: resting while owned here, or
    /// animating while owned elsewhere.
    /// </summary>
    public static void Check(ZDO zdo) {
        if (Failed) return;
        try {
            CreatureAnim anim = Of(zdo);
            if (anim == null) return;
            bool resting = anim.Current == CreatureAnim.Mode.Rest || anim.Current == CreatureAnim.Mode.Unset;
            if (zdo.IsOwner() && resting) Wake(anim);
            else if (!zdo.IsOwner() && anim.Current != CreatureAnim.Mode.Rest) anim.Set(CreatureAnim.Mode.Rest);
        }
        catch (System.Exception e) { Fail(e); }
    }

    public static void Prune() {
        if (Failed) return;
        try { CreatureAnim.Prune(); }
        catch (System.Exception e) { Fail(e); }
    }

    /// <summary>
    /// Every creature the scene shows goes back to its shipped culling, and nothing here touches
    /// them again this session. Logged once.
    /// </summary>
    public static void Fail(System.Exception e) {
        if (Failed) return;
        _failedIn = ZNetScene.instance;
        Log.LogWarning($"creature animation failed, so every creature keeps its shipped animation for this session: {e}");
        if (ZNetScene.instance == null) return;
        foreach (ZNetView view in ZNetScene.instance.m_instances.Values) {
            BaseAI ai = view != null ? view.GetComponent<BaseAI>() : null;
            CreatureAnim anim = ai != null ? CreatureAnim.Find(ai) : null;
            if (anim != null) anim.Set(CreatureAnim.Mode.Shipped);
        }
    }

    // The creature this side shows for the ZDO, if any.
    private static CreatureAnim Of(ZDO zdo) {
        if (ZNetScene.instance == null || !ZNetScene.instance.m_instances.TryGetValue(zdo, out ZNetView view) || view == null)
            return null;
        BaseAI ai = view.GetComponent<BaseAI>();
        return ai != null ? CreatureAnim.Of(ai) : null;
    }

    // Needed from now, so it animates fully until a sweep finds it quiet for long enough.
    private static void Wake(CreatureAnim anim) {
        anim.LastNeed = Time.time;
        anim.Set(CreatureAnim.Mode.Full);
    }
}
