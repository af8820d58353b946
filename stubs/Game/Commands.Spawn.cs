// Stand-in for the game's spawn command: that many instances of a prefab near the local player,
// each made by the scene for a new ZDO, a character at the level asked.
using UnityEngine;

public partial class Terminal
{
    static readonly ConsoleCommand[] s_spawnCommands =
    {
        new ConsoleCommand("spawn", "[name] [amount] [level] spawns a prefab near you", args =>
        {
            Player me = Player.m_localPlayer;
            GameObject prefab = args.Length > 1 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
            if (me == null || prefab == null)
            {
                args.Context.AddString(me == null ? "No local player." : "Missing object " + (args.Length > 1 ? args[1] : ""));
                return;
            }
            int amount = args.TryParameterInt(2, 1);
            int level = args.TryParameterInt(3, 1);
            for (int i = 0; i < amount; i++)
            {
                // Two metres ahead of the player, half a metre apart, five to a row.
                Vector3 at = me.transform.position + me.transform.forward * 2f + new Vector3(i % 5 * 0.5f, 0f, i / 5 * 0.5f);
                GameObject go = ZNetScene.instance.CreateObject(ZDOMan.instance.CreateNewZDO(at, prefab.name.GetStableHashCode()));
                go.GetComponent<Character>()?.SetLevel(level);
            }
            args.Context.AddString("Spawned " + amount + " " + prefab.name + " at level " + level);
        }, isCheat: true),
    };
}
