namespace HighSeat;

// Keeps track of who has said they are ready to sleep, and when they last said it.
internal static class SleepWord
{
    public const string Word = "!sleep";
    private const float VoteSeconds = 60f;

    private const int MaxCallBytes = 256;

    private static readonly System.Collections.Generic.Dictionary<long, float> Said =
        new System.Collections.Generic.Dictionary<long, float>();
    private static readonly System.Collections.Generic.List<long> Expired =
        new System.Collections.Generic.List<long>();

    // Whether the sender said the word within the vote time.
    public static bool SaidWithin(long sender, float now) => Said.TryGetValue(sender, out float at) && now - at <= VoteSeconds;

    /// <summary>
    /// This also drops votes that are still within the vote time.
    /// </summary>
    public static void Clear() => Said.Clear();

    public static void Heard(long sender, string text)
    {
        // Case and surrounding whitespace are ignored: " !SLEEP " counts, "!sleep now" does not.
        if (text != null && string.Equals(text.Trim(), Word, System.StringComparison.OrdinalIgnoreCase))
            Said[sender] = UnityEngine.Time.unscaledTime;
    }

    // Reads the text of a chat call: an optional position, the talker type, two user strings,
    // then the text. Larger calls are not read.
    public static string ReadText(ZPackage parameters, bool positioned)
    {
        // Calls over 256 bytes are not read, and null is returned.
        if (parameters.Size() > MaxCallBytes) return null;
        var read = new ZPackage(parameters.GetArray());     // a copy, so the original's read position is left alone
        if (positioned) read.ReadVector3();
        read.ReadInt();     // Talker.Type
        read.ReadString();  // UserInfo.Name
        read.ReadString();  // UserInfo.GamertagID
        return read.ReadString();
    }

    public static void Forget(float now)
    {
        if (Said.Count == 0) return;
        Expired.Clear();
        // Keys are collected first because a Dictionary cannot change while it is enumerated.
        // Someone who spoke at 100 s still counts at 160 s and is dropped after that.
        foreach (var pair in Said)
            if (now - pair.Value > VoteSeconds) Expired.Add(pair.Key);
        foreach (long uid in Expired) Said.Remove(uid);
    }
}
