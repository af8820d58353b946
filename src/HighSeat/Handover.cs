using UnityEngine;

namespace HighSeat;

// Moving an object's ownership between the host and a player, and telling the
// affected client about it at once.
internal static class Handover
{
    public static void Take(ZDO zdo, long server)
    {
        long was = zdo.GetOwner();
        zdo.SetOwner(server);
        // Unless nobody owned it or the host already did, the former owner is sent the object at
        // once.
        if (was != 0 && was != server) ZDOMan.instance.ForceSendZDO(was, zdo.m_uid);
        AlwaysAnimate.Follow(zdo, true);
    }

    public static void Give(ZDO zdo, long uid)
    {
        zdo.SetOwner(uid);
        // The new owner is sent the object at once.
        ZDOMan.instance.ForceSendZDO(uid, zdo.m_uid);
        AlwaysAnimate.Follow(zdo, false);
    }
}
