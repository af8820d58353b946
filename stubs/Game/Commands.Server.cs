// Stand-in for the game's server commands: save the world, kick and ban a player by name.

public partial class Terminal
{
    static readonly ConsoleCommand[] s_serverCommands =
    {
        new ConsoleCommand("save", "saves the world", args =>
        {
            ZNet.m_world.m_savedGlobalKeys = new System.Collections.Generic.Dictionary<string, string>(ZoneSystem.instance.m_globalKeysValues);
            args.Context.AddString("World saved");
        }, onlyServer: true),
        new ConsoleCommand("kick", "[name] disconnects a player", args => Kick(args.Context, NameIn(args)), onlyServer: true),
        // The ban list holds the player's platform id when the player is in the list, else the name.
        new ConsoleCommand("ban", "[name] bans a player and kicks them", args =>
        {
            string name = NameIn(args);
            ZNet.PlayerInfo info = ZNet.instance.m_players.Find(p => p.m_name == name);
            string id = info.m_name == name ? info.m_userInfo.m_id.ToString() : name;
            if (!ZNet.instance.m_bannedList.Contains(id)) ZNet.instance.m_bannedList.Add(id);
            args.Context.AddString("Banned " + id);
            Kick(args.Context, name);
        }, onlyServer: true),
    };

    // A name may hold spaces: it is the rest of the line.
    static string NameIn(ConsoleEventArgs args) => args.FullLine.Trim().Substring(args[0].Length).Trim();

    static void Kick(Terminal context, string name)
    {
        ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_playerName == name);
        if (peer == null)
        {
            context.AddString("No connected player named " + name);
            return;
        }
        ZNet.instance.Disconnect(peer);
        context.AddString("Kicked " + name);
    }
}
