// Stand-in for the game's creature minds and bodies at work: BaseAI (every awake mind is listed;
// alerted, aggravated and the time since it was hurt, as a run sets them), MonsterAI and AnimalAI
// with their targets, a static target, a saddle's rider (Sadle), a character's attack and damage
// (the stand-in's hit is its damage alone), MonoUpdaters (each frame runs every mind) and the
// main camera (Utils).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BaseAI
{
    public static readonly List<BaseAI> BaseAIInstances = new List<BaseAI>();
    public bool m_alerted;
    public bool m_aggravated;
    public float m_timeSinceHurt = float.PositiveInfinity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tamable = GetComponent<Tameable>();
        BaseAIInstances.Add(this);
    }

    void OnDestroy() => BaseAIInstances.Remove(this);

    public void UpdateAI(float dt) => m_timeSinceHurt += dt;

    public bool IsAlerted() => m_alerted;
    public bool IsAggravated() => m_aggravated;
    // A mind of no particular kind hunts nothing.
    public virtual Character GetTargetCreature() => null;
    public virtual bool HaveTarget() => false;
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;

    public override Character GetTargetCreature() => m_targetCreature;
    public override bool HaveTarget() => m_targetCreature != null || m_targetStatic != null;
}

public class AnimalAI : BaseAI
{
    public Character m_target;

    public override Character GetTargetCreature() => m_target;
    public override bool HaveTarget() => m_target != null;
}

/// <summary>Something built that a monster can go for.</summary>
public class StaticTarget : MonoBehaviour
{
}

public partial class Sadle
{
    /// <summary>Who rides it, if anyone.</summary>
    public Character m_user;

    public bool HaveValidUser() => m_user != null && !m_user.IsDead();
}

public partial class Character
{
    public virtual bool InAttack() => false;

    // Its mind learns it was hurt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(float damage)
    {
        m_health -= damage;
        BaseAI ai = GetComponent<BaseAI>();
        if (ai != null) ai.m_timeSinceHurt = 0f;
    }
}

public partial class Humanoid
{
    /// <summary>Whether an attack is under way.</summary>
    public bool m_attacking;

    public override bool InAttack() => m_attacking;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_attacking) return false;
        m_attacking = true;
        return true;
    }
}

public class MonoUpdaters : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        foreach (BaseAI ai in BaseAI.BaseAIInstances) ai.UpdateAI(Time.deltaTime);
    }
}

public static partial class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}
