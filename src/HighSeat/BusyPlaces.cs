/*
 * Tracks how long players spend in each zone and picks up to four of the busiest zones from that.
 * Credit takes elapsed seconds and multiplies them by the current weight. It adds the result to
 * the zone of each ready peer, and of the host's own player when not dedicated, then tidies. Pick
 * later chooses from the same table and logs when the choice changes. Each amount keeps the weight
 * it was added with, so comparing totals discounts old play without rewriting stored values, until
 * Tidy rescales them.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace HighSeat;

// Time spent by players per zone, weighted so that recent play counts more: the weight
// doubles with every HalfLifeHours of play. The busiest few zones are chosen from it.
internal static class BusyPlaces
{
	public static List<Vector2s> Places => Chosen;

	private const int Count = 4;
	private const double HalfLifeHours = 24d;
	private const double MinMinutes = 10d;
	private const double Stickiness = 1.25;
	private const int MaxTracked = 4096;
	private const double ForgetSeconds = 60d;
	private const double Rescale = 1e9;

	private static readonly Dictionary<Vector2s, double> Inflated = new();
	private static readonly List<Vector2s> Chosen = new();
	private static readonly List<Vector2s> Before = new();
	private static readonly List<Vector2s> Keys = new();
	private static double _play;

	/// <summary>
	/// After 48 hours of play the weight is 4, so a second credited then counts as much as four
	/// seconds credited at the start.
	/// </summary>
	private static double Weight => System.Math.Pow(2d, _play / (HalfLifeHours * 3600d));

	public static void Reset()
	{
		Inflated.Clear();
		Chosen.Clear();
		Before.Clear();
		_play = 0d;
	}

	public static void Credit(float seconds)
	{
		double amount = seconds * Weight;
		bool anyone = false;
		foreach (var peer in ZNet.instance.GetPeers())
		{
			if (!peer.IsReady()) continue;
			Add(ZoneSystem.GetZone(peer.GetRefPos()), amount);
			anyone = true;
		}
		if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
		{
			Add(ZoneSystem.GetZone(Player.m_localPlayer.transform.position), amount);
			anyone = true;
		}
		// Play time advances only while someone is present, so idle time does not age the totals.
		if (anyone) _play += seconds;
		Tidy();
	}

	private static void Add(Vector2s zone, double amount)
	{
		Inflated.TryGetValue(zone, out double had);
		Inflated[zone] = had + amount;
	}

	// Scales every weight back down before it grows too large, and forgets the
	// least visited zones once too many are tracked.
	private static void Tidy()
	{
		double weight = Weight;
		// The weight passes 1e9 a little before 30 half-lives of play. Dividing every value by it
		// and zeroing _play keeps all ratios.
		if (weight > Rescale)
		{
			ScaleAll(1d / weight);
			_play = 0d;
			weight = 1d;
		}
		if (Inflated.Count <= MaxTracked) return;
		// The cut starts at one minute of play in current units and doubles until at most 3072
		// zones remain, so the least visited zones go first.
		double cut = ForgetSeconds * weight;
		while (Inflated.Count > MaxTracked * 3 / 4)
		{
			DropBelow(cut);
			cut *= 2d;
		}
	}

	private static void ScaleAll(double factor)
	{
		Keys.Clear();
		Keys.AddRange(Inflated.Keys);
		foreach (var zone in Keys) Inflated[zone] *= factor;
		Keys.Clear();
	}

	private static void DropBelow(double cut)
	{
		Keys.Clear();
		foreach (var pair in Inflated)
			if (pair.Value < cut) Keys.Add(pair.Key);
		foreach (var zone in Keys) Inflated.Remove(zone);
		Keys.Clear();
	}

	public static void Pick()
	{
		Before.Clear();
		Before.AddRange(Chosen);
		Chosen.Clear();
		// Ten minutes in current units: a zone with less inflated time is never chosen.
		double least = MinMinutes * 60d * Weight;
		while (Chosen.Count < Count && Best(least, out Vector2s zone)) Chosen.Add(zone);
		if (Changed()) Report();
	}

	// Zones chosen last time get a bonus so the choice does not flip back and forth.
	private static bool Best(double least, out Vector2s best)
	{
		best = default;
		double top = 0d;
		foreach (var pair in Inflated)
		{
			// The 1.25 bonus counts only for ranking; the threshold uses the plain value. A
			// previous pick at 100 scores 125 and beats a new zone at 120.
			double score = Before.Contains(pair.Key) ? pair.Value * Stickiness : pair.Value;
			if (pair.Value >= least && score > top && !InChosen(pair.Key))
			{
				best = pair.Key;
				top = score;
			}
		}
		return top > 0d;
	}

	private static bool InChosen(Vector2s zone)
	{
		foreach (var chosen in Chosen)
		{
			int radius = KeptZones.PlaceRadius;
			// A zone within PlaceRadius of a chosen zone on both axes is skipped, which also
			// excludes the chosen zone itself.
			if (System.Math.Abs(zone.x - chosen.x) <= radius
				&& System.Math.Abs(zone.y - chosen.y) <= radius)
				return true;
		}
		return false;
	}

	private static bool Changed()
	{
		if (Before.Count != Chosen.Count) return true;
		foreach (var zone in Chosen)
			if (!Before.Contains(zone)) return true;
		return false;
	}

	private static void Report()
	{
		var text = new StringBuilder("kept places: busiest zones now");
		double weight = Weight;
		foreach (var zone in Chosen)
			text.Append(string.Format(" ({0},{1}) {2:0.0} h;",
				zone.x, zone.y, Inflated[zone] / weight / 3600d));
		if (Chosen.Count == 0) text.Append(" none");
		Log.LogInfo(text.ToString());
	}
}
