// Stand-in for the game's commands that confirm cheats and let achievements unlock despite them.

public partial class Terminal
{
    static readonly ConsoleCommand[] s_achievementsCommands =
    {
        new ConsoleCommand("confirmcheats", "marks this character as having cheated", args =>
        {
            Achievements.m_cheated = true;
            args.Context.AddString("Cheats confirmed");
        }),
        // 1 lets achievements unlock on a cheated character, 0 blocks them again.
        new ConsoleCommand("yesiuseddevcommandsbutiwantmyachievementsanyway", "[0/1] allows achievements despite cheats", args =>
        {
            if (Player.m_localPlayer == null) return;
            string value = args.TryParameterInt(1) != 0 ? "1" : "0";
            Player.m_localPlayer.AddUniqueKeyValue("bypasscheatchecks", value);
            args.Context.AddString("Achievements " + (value == "1" ? "enabled" : "blocked"));
        }),
    };
}
