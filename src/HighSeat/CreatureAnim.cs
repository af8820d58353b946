/*
 * Keeps one CreatureAnim per BaseAI, keyed by instance id, holding its animators and each
 * animator's culling mode as captured on creation. Set maps a Mode to a culling mode for each
 * animator and writes only when the mode changes. Unset and Shipped restore the captured mode.
 * Prune, called by the sweep after each full pass, drops entries whose BaseAI has been destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HighSeat;

// One creature's animators, switched between the shipped culling and ours.
internal sealed class CreatureAnim {
    public enum Mode : byte {
        Unset,
        Full,
        Quiet,
        Rest,
        Shipped
    }

    private static readonly Dictionary<int, CreatureAnim> All = new Dictionary<int, CreatureAnim>();
    /// <summary>
    /// Shared scratch list for GetComponentsInChildren, emptied after each use so only the final
    /// array is allocated per creature.
    /// </summary>
    private static readonly List<Animator> Found = new List<Animator>();
    /// <summary>
    /// Keys are gathered here and removed afterwards, because the dictionary cannot change while it
    /// is enumerated.
    /// </summary>
    private static readonly List<int> Dead = new List<int>();

    public readonly BaseAI Ai;
    public readonly Character Body;
    public readonly Sadle Saddle;
    public readonly float StepRange;
    public readonly bool Boss;
    private readonly Animator[] _animators;
    private readonly AnimatorCullingMode[] _shipped;
    public float LastNeed = float.NegativeInfinity;
    public Mode Current { get; private set; }

    private CreatureAnim(BaseAI ai) {
        Ai = ai;
        Body = ai.m_character;
        Saddle = ai.m_tamable != null ? ai.m_tamable.m_saddle : null;
        var footsteps = ai.GetComponent<FootStep>();
        StepRange = footsteps != null ? footsteps.m_footstepCullDistance : 0f;
        Boss = Body != null && Body.IsBoss();
        // Inactive children are included, so animators on disabled parts are switched too.
        ai.GetComponentsInChildren(true, Found);
        _animators = Found.ToArray();
        Found.Clear();
        _shipped = new AnimatorCullingMode[_animators.Length];
        for (int i = 0; i < _animators.Length; i++)
            _shipped[i] = _animators[i].cullingMode;
    }

    public static CreatureAnim Of(BaseAI ai) {
        int id = ai.GetInstanceID();
        CreatureAnim found;
        if (!All.TryGetValue(id, out found)) {
            found = new CreatureAnim(ai);
            All[id] = found;
        }
        return found;
    }

    public static CreatureAnim Find(BaseAI ai) {
        CreatureAnim found;
        return All.TryGetValue(ai.GetInstanceID(), out found) ? found : null;
    }

    public void Set(Mode mode) {
        // Current starts Unset, so the first Set to any other mode always writes.
        if (mode == Current) return;
        Current = mode;
        bool dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
        for (int i = 0; i < _animators.Length; i++) {
            var animator = _animators[i];
            if (animator != null) animator.cullingMode = Culling(mode, _shipped[i], dedicated);
        }
    }

    private static AnimatorCullingMode Culling(Mode mode, AnimatorCullingMode shipped,
            bool dedicated) {
        switch (mode) {
            case Mode.Full: return AnimatorCullingMode.AlwaysAnimate;
            case Mode.Quiet:
                // Quiet leaves an AlwaysAnimate original alone; any other original becomes
                // CullUpdateTransforms.
                return shipped != AnimatorCullingMode.AlwaysAnimate
                    ? AnimatorCullingMode.CullUpdateTransforms
                    : shipped;
            case Mode.Rest:
                // Rest culls completely only on a dedicated server, where nothing is drawn; a
                // client keeps the original.
                return dedicated ? AnimatorCullingMode.CullCompletely : shipped;
            default: return shipped;
        }
    }

    public static void Prune() {
        foreach (var entry in All)
            if (entry.Value.Ai == null) Dead.Add(entry.Key);
        foreach (int key in Dead) All.Remove(key);
        Dead.Clear();
    }
}
