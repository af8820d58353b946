using System.Collections.Generic;
using UnityEngine;

namespace HighSeat;

// The object data an edit displaces, by revision serial, held for ten seconds.
//
// The game keeps only the record now in force for a key, and by the time a save asks
// for it that has already been replaced. A 65536-entry index is kept from serials to
// byte ranges in an 8 MiB ring, every count and age derived from serials and one constant.
internal static class History
{
	public static byte[] Bytes => _bytes;
	public static int Objects => Latest.Count;
	/// <summary>
	/// _head counts every byte ever placed and never wraps, so the count stops at the ring's 8192
	/// kilobytes.
	/// </summary>
	public static int Kilobytes => (int)(System.Math.Min(_head, ByteCapacity) / 1024);

	private const int ByteCapacity = 8 * 1024 * 1024;
	private const int EntryCapacity = 65536;
	private const int MaxWalk = 32;
	private const float MaxAge = 10f;
	private const int MaxRecord = 65536;

	private static readonly Dictionary<ZDOID, long> Latest = new();
	private static byte[] _bytes = null;
	private static Entry[] _entries = null;
	private static long _head;
	private static long _serial;

	public static void Keep(ZDOID id, byte[] source, int at, int length, uint data, ushort owner)
	{
		// Records over 64 KiB are never kept.
		if (length > MaxRecord) return;
		if (_bytes == null)
		{
			_bytes = new byte[ByteCapacity];
			_entries = new Entry[EntryCapacity];
		}
		// A record already kept at the same revision is not kept again; if its bytes
		// differ from the kept copy, that copy is marked unsure.
		if (AtLatestRevisions(id, source, at, length, data, owner)) return;
		long where = Place(length);
		// A place is an absolute byte position. Its offset in the ring is the place modulo 8 MiB,
		// and Place keeps the range from wrapping.
		System.Buffer.BlockCopy(source, at, _bytes, (int)(where % ByteCapacity), length);
		Add(id, data, owner, where, length);
	}

	public static bool Find(ZDOID id, uint data, ushort owner, out int at, out int length)
		=> Find(id, data, owner, Time.unscaledTime, out at, out length);

	public static bool Find(ZDOID id, uint data, ushort owner, float now,
		out int at, out int length)
	{
		at = 0;
		length = 0;
		long found = Walk(id, data, owner, now);
		if (found < 0) return false;
		var entry = _entries[found % EntryCapacity];
		// The offset is into Bytes, not an absolute place.
		at = (int)(entry.At % ByteCapacity);
		length = entry.Length;
		return true;
	}

	// Walks this object's revisions from the newest back, stopping at anything older
	// than ten seconds, the walk bound, or a lost link.
	private static long Walk(ZDOID id, uint data, ushort owner, float now)
	{
		if (_bytes == null || !Latest.TryGetValue(id, out long serial)) return -1;
		float cutoff = now - MaxAge;
		for (int steps = 0; steps < MaxWalk && Readable(serial); steps++)
		{
			var entry = _entries[serial % EntryCapacity];
			// Entries along a chain only get older, so the first one past the cutoff ends the
			// walk.
			if (entry.Time < cutoff) return -1;
			if (entry.Data == data && entry.Owner == owner)
				return entry.Unsure ? -1 : serial;
			serial = entry.Previous;
		}
		return -1;
	}

	public static void Clear()
	{
		Latest.Clear();
		_bytes = null;
		_entries = null;
		_head = 0;
		_serial = 0;
	}

	/// <summary>
	/// The slot must not be reused: it must be among the last 65536 serials. Its bytes must not be
	/// overwritten: at most 8 MiB placed since. For example, At = 100 is readable until _head
	/// passes 8 MiB + 100.
	/// </summary>
	private static bool Readable(long serial)
		=> serial >= 0 && serial >= _serial - EntryCapacity
			&& _head - _entries[serial % EntryCapacity].At <= ByteCapacity;

	private static bool AtLatestRevisions(ZDOID id, byte[] source, int at, int length,
		uint data, ushort owner)
	{
		if (!Latest.TryGetValue(id, out long serial) || !Readable(serial)) return false;
		var entry = _entries[serial % EntryCapacity];
		// Any other revision or owner falls through, so a new entry is added.
		if (entry.Data != data || entry.Owner != owner) return false;
		if (entry.Length != length
			|| !RecordBytes.Same(_bytes, (int)(entry.At % ByteCapacity), source, at, length))
			_entries[serial % EntryCapacity].Unsure = true;
		return true;
	}

	private static long Place(int length)
	{
		long at = _head % ByteCapacity;
		// A record that would run past the ring's end starts again at offset 0. The skipped tail
		// still counts in _head, so ages stay exact.
		if (at + length > ByteCapacity) _head += ByteCapacity - at;
		long where = _head;
		_head += length;
		return where;
	}

	private static void Add(ZDOID id, uint data, ushort owner, long where, int length)
	{
		long serial = _serial++;
		int slot = (int)(serial % EntryCapacity);
		// The slot still holds the entry 65536 serials back. If that entry was its object's
		// newest, the object leaves Latest, so Objects counts only objects with a live entry.
		if (serial >= EntryCapacity) Evict(_entries[slot], serial - EntryCapacity);
		// Each entry links to the object's previous serial, and -1 ends the chain.
		long previous = Latest.TryGetValue(id, out long last) ? last : -1;
		_entries[slot] = new Entry
		{
			Id = id, Data = data, Owner = owner, Length = length, At = where,
			Time = Time.unscaledTime, Previous = previous,
		};
		Latest[id] = serial;
	}

	private static void Evict(Entry old, long serial)
	{
		if (Latest.TryGetValue(old.Id, out long last) && last == serial) Latest.Remove(old.Id);
	}

	private struct Entry
	{
		public ZDOID Id;
		public uint Data;
		public ushort Owner;
		public bool Unsure;   // a later copy at the same revision held other bytes
		public int Length;
		public float Time;
		public long At;
		public long Previous;
	}
}
