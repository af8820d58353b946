/*
 * Returns null when the running game version equals the checked one, else a message naming both.
 */
namespace HighSeat;

internal static class CheckedGame {
    private static readonly GameVersion Checked = new GameVersion(1, 0, 21);

    public static string Verdict() {
        var now = Version.CurrentVersion;
        return now == Checked ? null : $"it was checked against Valheim {Checked}, this is {now}";
    }
}
