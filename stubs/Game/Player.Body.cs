// Stand-in for a player's body after each frame (Player.LateUpdate): the side that owns the body
// keeps its ZDO where the body is, and the local player's place is the session's reference position.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        if (this == m_localPlayer && ZNet.instance != null) ZNet.instance.m_referencePosition = transform.position;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().SetPosition(transform.position);
    }
}
