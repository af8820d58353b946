// Stand-in for what the game sends of a ZDO: its sector, and its data block as ZDO.Serialize
// writes it and ZDO.Deserialize reads it back. The block: the flags (bit 0 a connection, bit t+1
// values of type t, 256 persistent, 512 distant), the prefab, then, when any low bit is set, the
// connection (its kind and target) and each type's values: a count, then key and value, keys in
// ascending order. The types: 0 float, 1 Vector3, 2 Quaternion, 3 int, 4 long, 5 string, 6 byte array.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDO
{
    public const ushort c_PersistentFlag = 256;
    public const ushort c_DistantFlag = 512;

    Vector2s m_sector;
    ZoneSystem.SectorIndex m_sectorIndex;
    bool m_placed;

    public Vector2s GetSector() => m_sector;
    public ZoneSystem.SectorIndex GetSectorIndex() => m_sectorIndex;

    // A new ZDO takes its place in its sector, and counts as a change there.
    internal void Place(Vector3 pos)
    {
        m_position = pos;
        SetSector(ZoneSystem.GetZone(pos));
        ZDOMan.instance.SetDirtySector(this);
    }

    void SetSector(Vector2s sector)
    {
        if (m_placed && sector == m_sector) return;
        ZDOMan man = ZDOMan.instance;
        bool moved = m_placed;
        if (moved) man.RemoveFromSector(this, m_sectorIndex);
        m_sector = sector;
        m_sectorIndex = ZoneSystem.SectorToIndex(sector);
        m_placed = true;
        man.AddToSector(this, m_sectorIndex);
        if (moved) man.ZDOSectorInvalidated(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Serialize(ZPackage pkg)
    {
        ZDOExtraData.ConnectionData connection = ZDOExtraData.GetConnection(m_uid);
        Dictionary<int, float> floats = ZDOExtraData.GetData(ZDOExtraData.s_floats, m_uid);
        Dictionary<int, Vector3> vec3 = ZDOExtraData.GetData(ZDOExtraData.s_vec3, m_uid);
        Dictionary<int, Quaternion> quats = ZDOExtraData.GetData(ZDOExtraData.s_quats, m_uid);
        Dictionary<int, int> ints = ZDOExtraData.GetData(ZDOExtraData.s_ints, m_uid);
        Dictionary<int, long> longs = ZDOExtraData.GetData(ZDOExtraData.s_longs, m_uid);
        Dictionary<int, string> strings = ZDOExtraData.GetData(ZDOExtraData.s_strings, m_uid);
        Dictionary<int, byte[]> arrays = ZDOExtraData.GetData(ZDOExtraData.s_byteArrays, m_uid);
        int flags = (Persistent ? c_PersistentFlag : 0) | (Distant ? c_DistantFlag : 0) | (connection != null ? 1 : 0)
            | (floats != null ? 2 : 0) | (vec3 != null ? 4 : 0) | (quats != null ? 8 : 0) | (ints != null ? 16 : 0)
            | (longs != null ? 32 : 0) | (strings != null ? 64 : 0) | (arrays != null ? 128 : 0);
        pkg.Write((ushort)flags);
        pkg.Write(m_prefab);
        if ((flags & 255) == 0) return;
        if (connection != null)
        {
            pkg.Write(connection.m_type);
            pkg.Write(connection.m_target);
        }
        Write(pkg, floats, pkg.Write);
        Write(pkg, vec3, pkg.Write);
        Write(pkg, quats, pkg.Write);
        Write(pkg, ints, pkg.Write);
        Write(pkg, longs, pkg.Write);
        Write(pkg, strings, pkg.Write);
        Write(pkg, arrays, pkg.Write);
    }

    static void Write<T>(ZPackage pkg, Dictionary<int, T> values, Action<T> write)
    {
        if (values == null) return;
        List<int> keys = new List<int>(values.Keys);
        keys.Sort();
        pkg.WriteNumItems(keys.Count);
        foreach (int key in keys)
        {
            pkg.Write(key);
            write(values[key]);
        }
    }

    /// <summary>Replaces this ZDO's data block with the one in the package.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        int flags = pkg.ReadUShort();
        Persistent = (flags & c_PersistentFlag) != 0;
        Distant = (flags & c_DistantFlag) != 0;
        m_prefab = pkg.ReadInt();
        ZDOExtraData.ReleaseData(m_uid);
        if ((flags & 255) == 0) return;
        if ((flags & 1) != 0) ZDOExtraData.SetConnection(m_uid, pkg.ReadByte(), pkg.ReadZDOID());
        if ((flags & 2) != 0) Read(pkg, ZDOExtraData.s_floats, pkg.ReadSingle);
        if ((flags & 4) != 0) Read(pkg, ZDOExtraData.s_vec3, pkg.ReadVector3);
        if ((flags & 8) != 0) Read(pkg, ZDOExtraData.s_quats, pkg.ReadQuaternion);
        if ((flags & 16) != 0) Read(pkg, ZDOExtraData.s_ints, pkg.ReadInt);
        if ((flags & 32) != 0) Read(pkg, ZDOExtraData.s_longs, pkg.ReadLong);
        if ((flags & 64) != 0) Read(pkg, ZDOExtraData.s_strings, pkg.ReadString);
        if ((flags & 128) != 0) Read(pkg, ZDOExtraData.s_byteArrays, pkg.ReadByteArray);
    }

    void Read<T>(ZPackage pkg, Dictionary<ZDOID, Dictionary<int, T>> table, Func<T> read)
    {
        for (int n = pkg.ReadNumItems(); n > 0; n--)
        {
            int key = pkg.ReadInt();
            ZDOExtraData.Set(table, m_uid, key, read());
        }
    }
}
