/*
 * Decides whether the record writer may stand in for the game's own ZDO.Serialize. Every ten
 * seconds, Frame looks up each game method the writer copies and asks Harmony whether any mod
 * patches it. On stays false while a patch or a missing method is found, or after a record differs
 * or writing fails. Agrees writes a sample of records the game's way into GameRecord and compares
 * them with the writer's bytes. A mismatch or Broke turns the mode off until the next Begin. State
 * changes are logged once each.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace HighSeat
{
    /// Looks for patches from any mod on the game methods the record writer
    /// copies, so that a change in them stops this mode rather than being
    /// copied quietly. Until a difference is found, a sample of records is
    /// written both ways as well, and stops the mode outright if they differ.
    internal static class RecordChecks
    {
        private const float RecheckSeconds = 10.0f;
        private const int FirstChecks = 512;
        private const int SampleEvery = 256;

        // The game's own writing of a record, to compare against.
        internal static readonly ZPackage GameRecord = new ZPackage();
        private static readonly ZPackage GameData = new ZPackage();

        private static MethodBase[] _methods;
        /// <summary>
        /// The value is not null, so On is false until the first Frame has looked.
        /// </summary>
        private static string _patched = "not checked yet";
        private static string _said;
        private static bool _differs;
        private static float _nextCheck;
        private static int _first;
        private static int _sampled;

        public static bool On
        {
            get { return _patched == null && !_differs; }
        }

        public static void Begin()
        {
            RecordWriter.Begin();
            _differs = false;
            _first = 0;
            _sampled = 0;
            _nextCheck = 0;
            // _nextCheck was just set to 0, so this Frame checks the patches at once.
            Frame(0);
        }

        public static void Frame(float now)
        {
            // After a difference no further checks run, so On stays false until Begin.
            if (now < _nextCheck || _differs) return;
            _nextCheck = now + RecheckSeconds;
            _patched = Patched();
            Say(_patched == null ? "on" : "left to the game's ZDO.Serialize, " + _patched);
        }

        public static bool Agrees(ZDO zdo, byte[] bytes, int at, int length)
        {
            // Records that are not sampled are taken as agreeing.
            if (!Sampled()) return true;
            Serialize(zdo);
            // The length must match first; then the bytes are compared against the game's buffer
            // from offset 0.
            if (GameRecord.Size() == length &&
                RecordBytes.Same(GameRecord.m_stream.GetBuffer(), 0, bytes, at, length)) return true;
            _differs = true;
            Log.LogWarning("a record made without ZDO.Serialize differs from the game's (" + zdo.m_uid +
                ", prefab " + zdo.GetPrefab() + ", " + length + " bytes against " + GameRecord.Size() + "): records " +
                "are made with ZDO.Serialize for the rest of this session");
            return false;
        }

        public static void Broke(Exception e)
        {
            if (_differs) return;
            _differs = true;
            Log.LogWarning("writing a record without ZDO.Serialize failed, so records are made with ZDO.Serialize " +
                "for the rest of this session: " + e);
        }

        private static bool Sampled()
        {
            // The first 512 records are all checked. After that, every 256th is: the counter
            // reaches 256 on the 768th call, returns true and restarts.
            if (_first < FirstChecks)
            {
                _first++;
                return true;
            }
            if (++_sampled < SampleEvery) return false;
            _sampled = 0;
            return true;
        }

        internal static void Serialize(ZDO zdo)
        {
            // The layout: id, owner revision, data revision, owner, position, then the data's byte
            // count and the data itself.
            GameRecord.Clear();
            GameRecord.Write(zdo.m_uid);
            GameRecord.Write(zdo.OwnerRevision);
            GameRecord.Write(zdo.DataRevision);
            GameRecord.Write(zdo.GetOwner());
            GameRecord.Write(zdo.GetPosition());
            GameData.Clear();
            zdo.Serialize(GameData);
            // The count and bytes go through the raw writer, so the count is a plain four-byte int
            // with no prefix of its own.
            GameRecord.m_writer.Write(GameData.Size());
            GameRecord.m_writer.Write(GameData.m_stream.GetBuffer(), 0, GameData.Size());
        }

        /// What the writer copies: any patch from any mod puts it on one side
        /// or the other of the game's code, so each is looked at in turn.
        private static string Patched()
        {
            // Methods are resolved once and cached for the session.
            if (_methods == null) _methods = Methods();
            foreach (MethodBase method in _methods)
            {
                // A method the writer copies that cannot be found keeps the mode off, just as a
                // patch does.
                if (method == null) return "a game method it copies is missing";
                string owner = Owner(Harmony.GetPatchInfo(method));
                if (owner != null) return owner + " patches " + method.DeclaringType?.Name + "." + method.Name;
            }
            return null;
        }

        private static string Owner(HarmonyLib.Patches info)
        {
            if (info == null) return null;
            // Reports the owner of the first patch found, trying each kind of patch in this order.
            return First(info.Prefixes) ?? First(info.Postfixes) ?? First(info.Transpilers) ??
                   First(info.Finalizers) ?? First(info.InnerPrefixes) ?? First(info.InnerPostfixes);
        }

        private static string First(System.Collections.ObjectModel.ReadOnlyCollection<Patch> patches)
        {
            return patches == null || patches.Count <= 0 ? null : patches[0].owner;
        }

        private static MethodBase[] Methods()
        {
            Type pkg = typeof(ZPackage);
            Type data = typeof(ZDOExtraData);
            // Each entry is a game method whose output the writer copies; a patch on any of them
            // can change what ZDO.Serialize writes.
            return new[]
            {
                AccessTools.Method(typeof(ZDO), "Serialize", new[] { pkg }),
                AccessTools.Method(typeof(ZDO), "GetOwner", Type.EmptyTypes),
                AccessTools.Method(typeof(ZDO), "GetPosition", Type.EmptyTypes),
                AccessTools.Method(data, "GetData"),
                AccessTools.Method(data, "GetConnection", new[] { typeof(ZDOID) }),
                AccessTools.Method(data, "GetOwner", new[] { typeof(ZDOID) }),
                AccessTools.Method(typeof(ZDOID), "GetUserID", new[] { typeof(ushort) }),
                AccessTools.PropertyGetter(typeof(ZDOID), "UserID"),
                Write(pkg, typeof(ZDOID)),
                Write(pkg, typeof(ushort)),
                Write(pkg, typeof(uint)),
                Write(pkg, typeof(long)),
                Write(pkg, typeof(int)),
                Write(pkg, typeof(float)),
                Write(pkg, typeof(byte)),
                Write(pkg, typeof(Vector3)),
                Write(pkg, typeof(Quaternion)),
                Write(pkg, typeof(string)),
                Write(pkg, typeof(byte[])),
                AccessTools.Method(pkg, "WriteNumItems", new[] { typeof(int) }),
            };
        }

        private static MethodBase Write(Type pkg, Type value)
        {
            return AccessTools.Method(pkg, "Write", new[] { value });
        }

        private static void Say(string state)
        {
            // Repeats of the same state are not logged.
            if (state == _said) return;
            _said = state;
            Log.LogInfo("records written without the game's copies: " + state);
        }
    }
}
