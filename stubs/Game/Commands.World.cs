// Stand-in for the game's commands on the world's time and weather: a forced time of day, a skip of
// the world's clock, a forced environment and its reset.
using System.Globalization;
using UnityEngine;

public partial class Terminal
{
    static readonly ConsoleCommand[] s_worldCommands =
    {
        new ConsoleCommand("tod", "[0-1] sets the time of day, -1 for normal time", args =>
        {
            float tod = args.TryParameterFloat(1, -1f);
            EnvMan.instance.m_debugTimeOfDay = tod >= 0f;
            if (tod >= 0f) EnvMan.instance.m_debugTime = Mathf.Clamp01(tod);
            args.Context.AddString(tod >= 0f ? "Time of day: " + EnvMan.instance.m_debugTime.ToString(CultureInfo.InvariantCulture) : "Time of day: normal");
        }, isCheat: true),
        new ConsoleCommand("skiptime", "[seconds] moves the world's clock on", args =>
        {
            // With no seconds given, this stub only prints its usage; the game's own skiptime then
            // skips 240 seconds.
            if (args.Length < 2)
            {
                args.Context.AddString("skiptime [seconds]");
                return;
            }
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + args.TryParameterFloat(1, 0f));
            args.Context.AddString("Time: " + ZNet.instance.GetTimeSeconds().ToString(CultureInfo.InvariantCulture));
        }, isCheat: true),
        new ConsoleCommand("env", "[name] forces a weather", args =>
        {
            EnvMan.instance.m_debugEnv = args.Length > 1 ? args[1] : "";
            args.Context.AddString("Environment: " + EnvMan.instance.m_debugEnv);
        }, isCheat: true),
        new ConsoleCommand("resetenv", "gives the world its own weather back", args =>
        {
            EnvMan.instance.m_debugEnv = "";
            args.Context.AddString("Environment reset.");
        }, isCheat: true),
    };
}
