/*
 * Decides, on a timer, how fully each creature's animators should run, and spreads that work
 * across frames. AnimScan's postfix on MonoUpdaters.Update builds up a budget so the whole BaseAI
 * list is swept about once every CheckSeconds. Before visiting, it refreshes the player and camera
 * snapshot, which AnimPlayers takes at most once per frame. Each visited creature this machine
 * owns is tested by AnimRule and stamped with LastNeed when it needs bones. After QuietSeconds
 * without need it drops to Quiet, while creatures owned elsewhere are set to Rest.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HighSeat;

internal static class AnimPlayers {
    private static int _frame = -1;

    public static void Refresh() {
        // Later calls in the same frame reuse this snapshot, so the player list is read once per
        // frame.
        if (_frame == Time.frameCount) return;
        _frame = Time.frameCount;
        Spots.Clear();
        List<Player> players = Player.GetAllPlayers();
        for (int i = 0; i < players.Count; i++)
            if (players[i] != null) Spots.Add(players[i].transform.position);
        Camera cam = ZNet.instance.IsDedicated() ? null : Utils.GetMainCamera();
        _haveCamera = cam != null;
        _cameraAt = _haveCamera ? cam.transform.position : Vector3.zero;
    }
    public static bool Near(Vector3 point, float range) {
        // Compared squared to skip the square root; a range of 20 gives 400, so a player 19 m away
        // (361) counts.
        float limit = range * range;
        for (int i = 0; i < Spots.Count; i++)
            if ((Spots[i] - point).sqrMagnitude <= limit) return true;
        return false;
    }
    public static bool CameraNear(Vector3 point, float range) =>
        _haveCamera && (_cameraAt - point).sqrMagnitude <= range * range;
    private static readonly List<Vector3> Spots = new List<Vector3>();
    private static Vector3 _cameraAt;
    private static bool _haveCamera;
}

internal static class AnimRule {
    public const float HurtSeconds = 10f;
    public const float NearMeters = 20f;

    public static bool NeedsBones(CreatureAnim anim) {
        var body = anim.Body;
        var ai = anim.Ai;
        // Checks run cheapest first and return at the first hit; the distance loops over players
        // come last.
        if (body == null || anim.Boss || body.IsDead()) return true;
        if (ai.IsAlerted() || ai.m_timeSinceHurt < HurtSeconds || HasTarget(ai)) return true;
        if (body.InAttack() || Ridden(anim.Saddle) || ai.IsAggravated()) return true;
        var point = body.transform.position;
        // The camera range is the larger of 20 m and the footstep cull distance, e.g. 35 when that
        // distance is 35.
        return AnimPlayers.Near(point, NearMeters) ||
               AnimPlayers.CameraNear(point, Mathf.Max(NearMeters, anim.StepRange));
    }

    private static bool HasTarget(BaseAI ai) {
        if (ai is MonsterAI monster) return monster.m_targetCreature != null || monster.m_targetStatic != null;
        if (ai is AnimalAI animal) return animal.m_target != null;
        return ai.GetTargetCreature() != null || ai.HaveTarget();
    }

    private static bool Ridden(Sadle saddle) =>
        saddle != null && saddle.isActiveAndEnabled && saddle.HaveValidUser();
}

// Sweeps BaseAIInstances on a timer.
[HarmonyPatch(typeof(MonoUpdaters), nameof(MonoUpdaters.Update))]
internal static class AnimScan {
    public const float CheckSeconds = 0.5f;
    public const float QuietSeconds = 5f;
    private const bool QuietAllowed = true;
    private static int _cursor;
    private static float _owed;

    private static void Postfix() {
        if (AlwaysAnimate.Failed || !ServerRun.Active) return;
        try { Step(BaseAI.BaseAIInstances, Time.time); }
        catch (System.Exception e) { AlwaysAnimate.Fail(e); }
    }

    private static void Step(List<BaseAI> all, float now) {
        // With 100 creatures, a 0.02 s frame adds 100 × 0.02 / 0.5 = 4 visits; fractions carry to
        // later frames, and the cap of all.Count means one call wraps the cursor at most once.
        _owed = Mathf.Min(_owed + all.Count * Time.deltaTime / CheckSeconds, all.Count);
        int due = (int)_owed;
        if (due == 0) return;
        _owed -= due;
        AnimPlayers.Refresh();
        for (int i = 0; i < due; i++) {
            // Checked before indexing, so a shrunken list also wraps; stale cache entries are
            // pruned once per full pass.
            if (_cursor >= all.Count) {
                _cursor = 0;
                CreatureAnim.Prune();
            }
            Visit(all[_cursor++], now);
        }
    }

    private static void Visit(BaseAI ai, float now) {
        var view = ai != null ? ai.m_nview : null;
        if (view == null || !view.IsValid()) return;
        var anim = CreatureAnim.Of(ai);
        if (!view.IsOwner()) {
            anim.Set(CreatureAnim.Mode.Rest);
            return;
        }
        if (AnimRule.NeedsBones(anim)) anim.LastNeed = now;
        // LastNeed starts at negative infinity, so a creature never needed is quiet from its first
        // visit.
        bool quiet = now - anim.LastNeed >= QuietSeconds;
        anim.Set(quiet ? CreatureAnim.Mode.Quiet : CreatureAnim.Mode.Full);
    }
}
