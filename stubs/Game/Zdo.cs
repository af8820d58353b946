// Stand-in for the game's networked objects: ZDOID (the creating user kept as a key into one
// table of user ids), ZDO (its data kept per type in ZDOExtraData, keyed by the stable hash of a
// name, with its owner and connection; its position places it in a sector of ZoneSystem's grid;
// Serialize writes its data block as the game sends it), ZDOMan (the ZDOs of a session by id and
// by sector) and ZNetView (the component that ties an instance to its ZDO).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps the session's networked objects in process-wide state: a ZDOID stores a small key into a
/// growing table of user ids, and each ZDO's values live in ZDOExtraData's static tables, keyed by
/// its ZDOID and the stable hash of a name. A ZDO write counts as a change only when the stored
/// value differs, and only a change raises DataRevision and marks its sector dirty through the
/// current ZDOMan. ZDOMan numbers new ids from its session id and a counter, registers and places
/// each ZDO, and frees its table entries on DestroyZDO or ShutDown. A ZNetView reaches its ZDO
/// through SetZDO.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    // Key 0 is user 0. The table only grows, and a grown copy replaces it whole, so a reader on
    // another thread always sees a table that holds every key it can meet.
    static long[] s_userIDs = { 0L };
    static readonly Dictionary<long, ushort> s_userKeys = new Dictionary<long, ushort> { { 0L, 0 } };
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    readonly ushort m_userKey;
    public long UserID => GetUserID(m_userKey);
    public uint ID { get; }

    public ZDOID(long userID, uint id) { m_userKey = Key(userID); ID = id; }

    public static long GetUserID(ushort userKey) => s_userIDs[userKey];

    static ushort Key(long userID)
    {
        lock (s_userKeys)
        {
            if (s_userKeys.TryGetValue(userID, out ushort key)) return key;
            key = (ushort)s_userIDs.Length;
            long[] grown = new long[key + 1];
            Array.Copy(s_userIDs, grown, key);
            grown[key] = userID;
            s_userIDs = grown;
            s_userKeys[userID] = key;
            return key;
        }
    }

    public bool IsNone() => m_userKey == 0 && ID == 0u;
    public bool Equals(ZDOID other) => other.m_userKey == m_userKey && other.ID == ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => m_userKey * 16777619 ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>The data of every ZDO, one table per value type, and each ZDO's owner and connection.</summary>
public static partial class ZDOExtraData
{
    /// <summary>A link from one ZDO to another, of a kind the game numbers.</summary>
    public class ConnectionData
    {
        public byte m_type;
        public ZDOID m_target;
    }

    public static readonly Dictionary<ZDOID, long> s_owners = new Dictionary<ZDOID, long>();
    public static readonly Dictionary<ZDOID, ConnectionData> s_connections = new Dictionary<ZDOID, ConnectionData>();
    public static readonly Dictionary<ZDOID, Dictionary<int, float>> s_floats = new Dictionary<ZDOID, Dictionary<int, float>>();
    public static readonly Dictionary<ZDOID, Dictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, Dictionary<int, Vector3>>();
    public static readonly Dictionary<ZDOID, Dictionary<int, Quaternion>> s_quats = new Dictionary<ZDOID, Dictionary<int, Quaternion>>();
    public static readonly Dictionary<ZDOID, Dictionary<int, int>> s_ints = new Dictionary<ZDOID, Dictionary<int, int>>();
    public static readonly Dictionary<ZDOID, Dictionary<int, long>> s_longs = new Dictionary<ZDOID, Dictionary<int, long>>();
    public static readonly Dictionary<ZDOID, Dictionary<int, string>> s_strings = new Dictionary<ZDOID, Dictionary<int, string>>();
    public static readonly Dictionary<ZDOID, Dictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, Dictionary<int, byte[]>>();

    /// <summary>One ZDO's values of one type, null when it has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Dictionary<int, T> GetData<T>(Dictionary<ZDOID, Dictionary<int, T>> table, ZDOID id) =>
        table.TryGetValue(id, out Dictionary<int, T> values) && values.Count > 0 ? values : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static long GetOwner(ZDOID id) => s_owners.TryGetValue(id, out long owner) ? owner : 0L;
    public static void SetOwner(ZDOID id, long owner) => s_owners[id] = owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ConnectionData GetConnection(ZDOID id) => s_connections.TryGetValue(id, out ConnectionData c) ? c : null;
    public static void SetConnection(ZDOID id, byte type, ZDOID target) =>
        s_connections[id] = new ConnectionData { m_type = type, m_target = target };

    internal static bool Get<T>(Dictionary<ZDOID, Dictionary<int, T>> table, ZDOID id, int hash, out T value)
    {
        value = default(T);
        return table.TryGetValue(id, out Dictionary<int, T> values) && values.TryGetValue(hash, out value);
    }

    // True when the value changed.
    internal static bool Set<T>(Dictionary<ZDOID, Dictionary<int, T>> table, ZDOID id, int hash, T value)
    {
        if (!table.TryGetValue(id, out Dictionary<int, T> values)) table[id] = values = new Dictionary<int, T>();
        if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return false;
        values[hash] = value;
        return true;
    }

    public static void Release(ZDOID id)
    {
        ReleaseData(id);
        s_owners.Remove(id);
    }

    // The data block: the seven tables and the connection.
    internal static void ReleaseData(ZDOID id)
    {
        s_floats.Remove(id); s_vec3.Remove(id); s_quats.Remove(id); s_ints.Remove(id);
        s_longs.Remove(id); s_strings.Remove(id); s_byteArrays.Remove(id); s_connections.Remove(id);
    }
}

public partial class ZDO
{
    public ZDOID m_uid;
    Vector3 m_position;
    int m_prefab;
    public bool Persistent = true;
    public bool Distant;
    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetPosition() => m_position;

    // A move into another sector takes the ZDO out of the old sector's list, into the new one's,
    // and tells the ZDOMan the old sector no longer holds it. A move is a change of data.
    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        SetSector(ZoneSystem.GetZone(pos));
        Changed(true);
    }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public long GetOwner() => ZDOExtraData.GetOwner(m_uid);
    public bool HasOwner() => GetOwner() != 0L;
    public bool IsOwner() => ZDOMan.instance != null && GetOwner() == ZDOMan.GetSessionID();
    public void SetOwner(long uid)
    {
        if (GetOwner() == uid) return;
        SetOwnerInternal(uid);
        OwnerRevision++;
    }

    // The owner alone, as a received record sets it; SetOwner also counts the change.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwnerInternal(long uid) => ZDOExtraData.SetOwner(m_uid, uid);

    public void SetConnection(byte type, ZDOID target)
    {
        ZDOExtraData.SetConnection(m_uid, type, target);
        Changed(true);
    }

    void Changed(bool changed)
    {
        if (!changed) return;
        DataRevision++;
        ZDOMan.instance?.SetDirtySector(this);
    }

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, int value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_ints, m_uid, hash, value));
    public void Set(int hash, float value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_floats, m_uid, hash, value));
    public void Set(int hash, long value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_longs, m_uid, hash, value));
    public void Set(int hash, string value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_strings, m_uid, hash, value));
    public void Set(int hash, Vector3 value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_vec3, m_uid, hash, value));
    public void Set(int hash, Quaternion value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_quats, m_uid, hash, value));
    public void Set(int hash, byte[] value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_byteArrays, m_uid, hash, value));

    public bool GetBool(string name, bool defaultValue = false) => GetInt(name, defaultValue ? 1 : 0) != 0;
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => ZDOExtraData.Get(ZDOExtraData.s_ints, m_uid, hash, out int v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => ZDOExtraData.Get(ZDOExtraData.s_floats, m_uid, hash, out float v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => ZDOExtraData.Get(ZDOExtraData.s_longs, m_uid, hash, out long v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => ZDOExtraData.Get(ZDOExtraData.s_strings, m_uid, hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => ZDOExtraData.Get(ZDOExtraData.s_vec3, m_uid, hash, out Vector3 v) ? v : defaultValue;
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => ZDOExtraData.Get(ZDOExtraData.s_quats, m_uid, hash, out Quaternion v) ? v : defaultValue;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => ZDOExtraData.Get(ZDOExtraData.s_byteArrays, m_uid, hash, out byte[] v) ? v : defaultValue;

    public override string ToString() => "ZDO " + m_uid;
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    static long s_sessionID;
    uint m_nextUid = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++) };
        m_objectsByID[zdo.m_uid] = zdo;
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        zdo.Place(position);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        RemoveFromSector(zdo, zdo.GetSectorIndex());
        ZDOExtraData.Release(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutDown()
    {
        foreach (ZDOID id in m_objectsByID.Keys) ZDOExtraData.Release(id);
        m_objectsByID.Clear();
        Array.Clear(m_objectsBySector, 0, m_objectsBySector.Length);
        m_peers.Clear();
        if (instance == this) instance = null;
    }
}

public partial class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    public bool m_persistent = true;

    public ZDO GetZDO() => m_zdo;
    public void SetZDO(ZDO zdo) => Tie(zdo);
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
}
