using System.Collections.Generic;

namespace HighSeat;

// Walks both records once per list, so a zdo with many changed container entries costs one
// pass, not one pass per entry. Rotation and connection move as runs. A delta only adds and
// changes, so a block that lost a part or a list entry gets no delta.
internal sealed class Diff {
    private readonly DataSections _old = new DataSections();
    private readonly DataSections _new = new DataSections();
    private readonly List<int> _changed = new List<int>();
    private int _oldIndex;
    private int _oldAt;
    private int _kept;
    private bool _lost;

    public bool Write(byte[] old, int oldAt, int oldLength,
            byte[] now, int nowAt, int nowLength, RecordBuffer into) {
        // If either block fails to parse, the method returns false with into untouched; if the
        // new block lost something, it returns false once the walk has found it.
        if (!_old.Read(old, oldAt, oldLength) || !_new.Read(now, nowAt, nowLength)) return false;
        _lost = false;

        into.Clear();
        // A placeholder for the flags, which are patched in once the written parts are known.
        into.U16(0);
        // The prefab is always copied.
        into.Run(now, _new.PrefabAt, 4);
        // KeptFlags bits pass through unchanged. The rotation, connection and list bits are set
        // only for parts actually written.
        ushort flags = (ushort)(_new.Flags & DataSections.KeptFlags);
        flags |= Part(into, _new.RotationAt, _old.RotationAt, DataSections.RotationSize,
            DataSections.RotationFlag);
        flags |= Part(into, _new.ConnectionAt, _old.ConnectionAt,
            DataSections.ConnectionSize, DataSections.ConnectionFlag);
        for (int i = 0; i < RecordBytes.Types; i++) flags |= List(into, i);
        // Overwrites the placeholder written at the start.
        into.Bytes[0] = (byte)flags;
        into.Bytes[1] = (byte)(flags >> 8);
        return !_lost;
    }

    private ushort Part(RecordBuffer into, int nowAt, int oldAt, int size, ushort flag) {
        // A part absent in the new block is not sent, and one the old block held is lost. A part
        // new in this block, or differing from the old one, is sent whole.
        _lost |= nowAt < 0 && oldAt >= 0;
        if (nowAt < 0 || (oldAt >= 0 && RecordBytes.Same(_old.Bytes, oldAt, _new.Bytes, nowAt, size))) return 0;
        into.Run(_new.Bytes, nowAt, size);
        return flag;
    }

    // Walked in lock step over uid-ordered lists; entries missing from the old list or
    // different there are sent; old entries missing from the new list are lost.
    private ushort List(RecordBuffer into, int type) {
        // Byte-identical lists are skipped without walking them.
        if (Unchanged(type)) return 0;
        Walk(type);
        _lost |= _kept < _old.ListCount[type];
        if (_changed.Count == 0) return 0;
        // _changed holds start and size pairs, so the entry count is half its length.
        into.Count(_changed.Count / 2);
        for (int i = 0; i < _changed.Count; i += 2) into.Run(_new.Bytes, _changed[i], _changed[i + 1]);
        return DataSections.ListFlag(type);
    }

    private bool Unchanged(int type) {
        int size = _new.ListEnd[type] - _new.ListAt[type];
        return _new.ListCount[type] == _old.ListCount[type] &&
            size == _old.ListEnd[type] - _old.ListAt[type] &&
            RecordBytes.Same(_old.Bytes, _old.ListAt[type], _new.Bytes, _new.ListAt[type], size);
    }

    private void Walk(int type) {
        _changed.Clear();
        _oldIndex = 0;
        _kept = 0;
        _oldAt = _old.ListAt[type];
        int stride = RecordBytes.Stride(type);
        int at = _new.ListAt[type];
        for (int i = 0; i < _new.ListCount[type]; i++) {
            int size = stride > 0 ? stride : RecordBytes.EntrySize(type, _new.Bytes, at, _new.End);
            if (!InOld(type, stride, at, size)) {
                _changed.Add(at);
                _changed.Add(size);
            }
            at += size;
        }
    }

    private bool InOld(int type, int stride, int at, int size) {
        int uid = RecordBytes.I32(_new.Bytes, at);
        int count = _old.ListCount[type];
        // The old cursor only moves forward and keeps its place across new entries, so each list
        // is walked once. This relies on both lists being sorted by their leading uid.
        while (_oldIndex < count && RecordBytes.I32(_old.Bytes, _oldAt) < uid) {
            _oldAt += stride > 0 ? stride : RecordBytes.EntrySize(type, _old.Bytes, _oldAt, _old.End);
            _oldIndex++;
        }
        // A uid missing from the old list counts as changed.
        if (_oldIndex >= count || RecordBytes.I32(_old.Bytes, _oldAt) != uid) return false;
        _kept++;
        // Sizes must match before the bytes are compared.
        return (stride > 0 ? stride : RecordBytes.EntrySize(type, _old.Bytes, _oldAt, _old.End)) == size &&
            RecordBytes.Same(_old.Bytes, _oldAt, _new.Bytes, at, size);
    }
}
