// Stand-in for the game's commands on the local player (its modes, health, food, skills and
// position) and on the creatures and item drops around it.
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal
{
    static readonly ConsoleCommand[] s_playerCommands =
    {
        new ConsoleCommand("god", "toggles god mode", args => OnPlayer(args, me =>
        {
            me.SetGodMode(!me.InGodMode());
            args.Context.AddString("God mode: " + me.InGodMode());
        }), isCheat: true),
        new ConsoleCommand("ghost", "toggles ghost mode", args => OnPlayer(args, me =>
        {
            me.SetGhostMode(!me.InGhostMode());
            args.Context.AddString("Ghost mode: " + me.InGhostMode());
        }), isCheat: true),
        new ConsoleCommand("fly", "toggles flying", args => OnPlayer(args, me =>
        {
            me.ToggleDebugFly();
            args.Context.AddString("Fly: " + me.IsDebugFlying());
        }), isCheat: true),
        new ConsoleCommand("debugmode", "toggles debug mode", args =>
        {
            Player.m_debugMode = !Player.m_debugMode;
            args.Context.AddString("Debug mode: " + Player.m_debugMode);
        }, isCheat: true),
        new ConsoleCommand("nocost", "toggles building without cost", args => OnPlayer(args, me =>
        {
            me.ToggleNoPlacementCost();
            args.Context.AddString("No placement cost: " + me.NoCostCheat());
        }), isCheat: true),
        new ConsoleCommand("heal", "heals you fully", args => OnPlayer(args, me =>
        {
            // The game's own heal goes through the player's Heal method; this stub writes the
            // health field straight to the maximum.
            me.m_health = me.m_maxHealth;
            args.Context.AddString("Healed: " + me.m_health);
        }), isCheat: true),
        new ConsoleCommand("puke", "empties your stomach", args => OnPlayer(args, me =>
        {
            me.ClearFood();
            args.Context.AddString("Food cleared.");
        }), isCheat: true),
        new ConsoleCommand("killall", "kills every creature", args =>
        {
            int killed = 0;
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c.IsPlayer()) continue;
                // This stub destroys every non-player creature outright, tamed ones included; the
                // game's own killall damages untamed creatures so they die as in play.
                c.m_health = 0f;
                ZNetScene.instance.Destroy(c.gameObject);
                killed++;
            }
            args.Context.AddString("Killed " + killed + " creatures.");
        }, isCheat: true),
        new ConsoleCommand("removedrops", "removes every item lying in the world", args =>
        {
            int removed = ItemDrop.s_instances.Count;
            foreach (ItemDrop drop in new List<ItemDrop>(ItemDrop.s_instances)) ZNetScene.instance.Destroy(drop.gameObject);
            args.Context.AddString("Removed " + removed + " item drops.");
        }, isCheat: true),
        new ConsoleCommand("pos", "prints your position", args => OnPlayer(args, me =>
            args.Context.AddString("Player position (X,Y,Z): " + me.transform.position))),
        new ConsoleCommand("raiseskill", "[skill] [amount] raises a skill", args => OnPlayer(args, me =>
        {
            string skill = args.Length > 1 ? args[1] : "";
            float amount = args.TryParameterFloat(2, 1f);
            args.Context.AddString(me.GetSkills().CheatRaiseSkill(skill, amount)
                ? "Raised " + skill + " by " + amount : "Unknown skill " + skill);
        }), isCheat: true),
        new ConsoleCommand("goto", "[x] [z] teleports you", args => OnPlayer(args, me =>
        {
            if (args.Length < 3)
            {
                args.Context.AddString("goto [x] [z]");
                return;
            }
            Vector3 to = new Vector3(args.TryParameterFloat(1, 0f), me.transform.position.y, args.TryParameterFloat(2, 0f));
            me.TeleportTo(to, me.transform.rotation, true);
            args.Context.AddString("Teleported to " + to);
        }), isCheat: true),
    };

    // These act on the local player, so with none (a dedicated server) they only say so.
    static void OnPlayer(ConsoleEventArgs args, System.Action<Player> action)
    {
        if (Player.m_localPlayer == null) args.Context.AddString("No local player.");
        else action(Player.m_localPlayer);
    }
}
