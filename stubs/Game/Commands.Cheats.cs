// Stand-in for the game's cheat switch command.

public partial class Terminal
{
    static readonly ConsoleCommand[] s_cheatCommands =
    {
        new ConsoleCommand("devcommands", "toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        }),
    };
}
