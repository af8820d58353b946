// The host's part, and no more: the game sets up a hosted world with a local admin player and a
// remote peer and loads its prefabs, the loader starts the plug-ins, the engine runs frames. The
// panel's hotkey is pressed once and what the panel draws is printed.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

static class Program
{
    static void Main()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "highseat-example", "config");
        Directory.CreateDirectory(Paths.ConfigPath);

        Chainloader.Start<BRATAVIK.Highseat.HighseatPlugin>();
        Chainloader.Start<HighSeat.HighSeatPlugin>();

        StandIn.Host("Ragnhild", "Steam_76561190000000001", "Steam_76561190000000001");
        StandIn.LoadPrefabs();
        StandIn.AddPeer("Torvald", "Steam_76561190000000002", new Vector3(40f, 0f, 25f));
        Frames.Run(5);

        Frames.Press(KeyCode.F5);
        Frames.Run(2);
        System.Console.WriteLine();
        System.Console.WriteLine("--- the panel as drawn ---");
        foreach (GUI.Drawn d in Frames.Drawn)
        {
            if (d.Kind != "Label" || !string.IsNullOrEmpty(d.Text)) System.Console.WriteLine(d);
        }
    }
}
