// Stand-in for the game's global key commands: setkey (a server cheat whose options are the key
// names) and resetkeys (a server command a client sends to the server).
using System;
using System.Collections.Generic;

public partial class Terminal
{
    static readonly ConsoleCommand[] s_keysCommands =
    {
        new ConsoleCommand("setkey", "[name] sets a global key", args =>
        {
            if (args.Length < 2) return;
            ZoneSystem.instance.SetGlobalKey(args[1]);
            args.Context.AddString("Setting global key " + args[1]);
        }, isCheat: true, onlyServer: true, optionsFetcher: () => new List<string>(Enum.GetNames(typeof(GlobalKeys)))),
        new ConsoleCommand("resetkeys", "removes every global key", args =>
        {
            ZoneSystem.instance.m_globalKeysValues.Clear();
            args.Context.AddString("Global keys cleared");
        }, onlyServer: true, remoteCommand: true),
    };
}
