// Stand-in for a player's tombstone (TombStone: it takes its view on waking; the dying player's
// game writes the time of death, in ticks of the world clock, into its ZDO), the world clock as a
// date (ZNet.GetTime) and the scene handing an existing ZDO to the view of the instance it makes
// (ZNetView.m_initZDO, taken in the view's Awake).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TombStone : MonoBehaviour
{
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => m_nview = GetComponent<ZNetView>();
}

public static partial class ZDOVars
{
    public static readonly int s_timeOfDeath = "timeOfDeath".GetStableHashCode();
}

public partial class ZNet
{
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
}

public partial class ZNetView
{
    /// <summary>The ZDO the scene is making an instance for, taken by that instance's view on waking.</summary>
    public static ZDO m_initZDO;

    void Awake()
    {
        if (!m_useInitZDO || m_initZDO == null) return;
        Tie(m_initZDO);
        m_initZDO = null;
    }
}
