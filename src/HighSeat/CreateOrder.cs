namespace HighSeat;

// Orders the near objects still to be created as a heap: higher object types first, then the
// ones nearest to the reference position.
internal static class CreateOrder
{
    private struct Entry
    {
        public ZDO Zdo;
        public float Key;
        public int Type;
    }

    private static Entry[] _heap = new Entry[256];
    private static int _count;

    public static int Count => _count;

    public static void Fill(System.Collections.Generic.List<ZDO> near, UnityEngine.Vector3 from)
    {
        Clear();
        var zones = ZoneSystem.instance;
        for (int i = 0; i < near.Count; i++)
        {
            ZDO zdo = near[i];
            if (zdo.Created || !zones.IsZoneReadyForType(zdo.GetSector(), zdo.Type)) continue;
            // Squared distance keeps the same order as distance and needs no square root.
            zdo.m_tempSortValue = Utils.DistanceSqr(from, zdo.GetPosition());
            Add(zdo);
        }
        // Entries are first added unordered, then sifted down from the last parent (index Count /
        // 2 - 1) to the root; with 5 entries that is index 1, then index 0.
        for (int i = _count / 2 - 1; i >= 0; i--) SiftDown(i);
    }

    public static ZDO Next()
    {
        // Call only while Count > 0; the last entry moves to the root and is sifted back down.
        ZDO zdo = _heap[0].Zdo;
        _count--;
        _heap[0] = _heap[_count];
        // The freed last slot is cleared, so no returned ZDO stays referenced by the heap.
        _heap[_count] = default;
        if (_count > 0) SiftDown(0);
        return zdo;
    }

    // Clears the used slots, so no ZDOs are held between calls.
    public static void Clear()
    {
        System.Array.Clear(_heap, 0, _count);
        _count = 0;
    }

    private static void Add(ZDO zdo)
    {
        // Capacity doubles as needed (256, 512, 1024) and never shrinks.
        if (_count == _heap.Length) System.Array.Resize(ref _heap, _heap.Length * 2);
        _heap[_count++] = new Entry { Zdo = zdo, Key = zdo.m_tempSortValue, Type = (int)zdo.Type };
    }

    private static void SiftDown(int index)
    {
        Entry entry = _heap[index];
        for (int child = 2 * index + 1; child < _count; child = 2 * index + 1)
        {
            if (child + 1 < _count && Before(_heap[child + 1], _heap[child])) child++;
            if (!Before(_heap[child], entry)) break;
            _heap[index] = _heap[child];
            index = child;
        }
        _heap[index] = entry;
    }

    // The higher type goes first; within a type, the nearer one.
    private static bool Before(in Entry a, in Entry b)
    {
        if (a.Type != b.Type) return a.Type > b.Type;
        return a.Key < b.Key;
    }
}
