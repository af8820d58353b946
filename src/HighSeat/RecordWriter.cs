using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HighSeat
{
    /// Writes a record as the game writes it (the header, then ZDO.Serialize's
    /// data block behind its length) straight from the ZDO and ZDOExtraData,
    /// with no package, so a send lane can make it. What it copies of the
    /// game is watched by RecordChecks.
    internal sealed class RecordWriter
    {
        // The ZDO's own fields, which only its methods read.
        private static AccessTools.FieldRef<ZDO, Vector3> _position;
        private static AccessTools.FieldRef<ZDO, int> _prefab;

        private int[] _keys = new int[64];

        /// Looks the fields up again for each session, so a game whose fields
        /// moved fails at the start and not part way through a record.
        public static void Begin()
        {
            _position = AccessTools.FieldRefAccess<ZDO, Vector3>("m_position");
            _prefab = AccessTools.FieldRefAccess<ZDO, int>("m_prefab");
        }

        /// False, with nothing written, when the record could not be written.
        public bool Write(RecordBuffer into, ZDO zdo)
        {
            int start = into.Size;
            try
            {
                ZDOID id = zdo.m_uid;
                into.Id(id);
                into.U16(zdo.OwnerRevision);
                into.I32((int)zdo.DataRevision);
                into.I64(ZDOExtraData.s_owners.TryGetValue(id, out long owner) ? owner : 0L);
                into.Vec3(_position(zdo));
                int lengthAt = into.Size;
                into.I32(0);
                Data(into, zdo, id);
                into.Put(lengthAt, into.Size - lengthAt - 4);
                return true;
            }
            catch (Exception e)
            {
                into.Size = start;
                RecordChecks.Broke(e);
                return false;
            }
        }

        /// ZDO.Serialize's block: flags, prefab, then the connection and the
        /// seven lists when any of them is there.
        private void Data(RecordBuffer into, ZDO zdo, ZDOID id)
        {
            ZDOExtraData.ConnectionData connection =
                ZDOExtraData.s_connections.TryGetValue(id, out ZDOExtraData.ConnectionData c) ? c : null;
            Dictionary<int, float> floats = Of(ZDOExtraData.s_floats, id);
            Dictionary<int, Vector3> vec3 = Of(ZDOExtraData.s_vec3, id);
            Dictionary<int, Quaternion> quats = Of(ZDOExtraData.s_quats, id);
            Dictionary<int, int> ints = Of(ZDOExtraData.s_ints, id);
            Dictionary<int, long> longs = Of(ZDOExtraData.s_longs, id);
            Dictionary<int, string> strings = Of(ZDOExtraData.s_strings, id);
            Dictionary<int, byte[]> arrays = Of(ZDOExtraData.s_byteArrays, id);
            int flags = (zdo.Persistent ? ZDO.c_PersistentFlag : 0) | (zdo.Distant ? ZDO.c_DistantFlag : 0) |
                        (connection != null ? DataSections.ConnectionFlag : 0) |
                        Flag(floats, 0) | Flag(vec3, 1) | Flag(quats, 2) | Flag(ints, 3) | Flag(longs, 4) |
                        Flag(strings, 5) | Flag(arrays, 6);
            into.U16((ushort)flags);
            into.I32(_prefab(zdo));
            if ((flags & DataSections.LowBits) == 0) return;
            if (connection != null)
            {
                into.U8(connection.m_type);
                into.Id(connection.m_target);
            }
            List(into, floats, (b, v) => b.F32(v));
            List(into, vec3, (b, v) => b.Vec3(v));
            List(into, quats, (b, v) => b.Quat(v));
            List(into, ints, (b, v) => b.I32(v));
            List(into, longs, (b, v) => b.I64(v));
            List(into, strings, (b, v) => b.Text(v));
            List(into, arrays, (b, v) => b.ByteArray(v));
        }

        private static Dictionary<int, T> Of<T>(Dictionary<ZDOID, Dictionary<int, T>> table, ZDOID id)
        {
            return table.TryGetValue(id, out Dictionary<int, T> values) && values.Count > 0 ? values : null;
        }

        private static int Flag<T>(Dictionary<int, T> values, int type)
        {
            return values == null ? 0 : DataSections.ListFlag(type);
        }

        /// A count, then each key and value, keys in ascending order.
        private void List<T>(RecordBuffer into, Dictionary<int, T> values, Action<RecordBuffer, T> write)
        {
            if (values == null) return;
            int count = values.Count;
            if (_keys.Length < count) _keys = new int[count * 2];
            values.Keys.CopyTo(_keys, 0);
            Array.Sort(_keys, 0, count);
            into.Count(count);
            for (int i = 0; i < count; i++)
            {
                into.I32(_keys[i]);
                write(into, values[_keys[i]]);
            }
        }
    }
}
