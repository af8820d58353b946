// Starts the plug-ins once, as the loader does, and sets up the stand-in world for each test.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Run
{
    static bool s_started;

    public static void Start()
    {
        if (s_started) return;
        s_started = true;
        ManualLogSource.Echo = false;
        // A folder of this process's own: the two test projects run at the same time.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "highseat-tests", System.Environment.ProcessId.ToString(), "config");
        if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
#if BATCHMODE
        Application.isBatchMode = true;
#endif
        Chainloader.Start<BRATAVIK.Highseat.HighseatPlugin>();
        Chainloader.Start<HighSeat.HighSeatPlugin>();
    }

    /// <summary>Sets a plug-in's setting as its config entry does.</summary>
    public static void Set<T>(string guid, string key, T value)
    {
        Start();
        foreach (ConfigEntryBase entry in Chainloader.PluginInfos[guid].Instance.Config.Values)
            if (entry.Definition.Key == key) ((ConfigEntry<T>)entry).Value = value;
    }

    /// <summary>
    /// Leaves any world (a frame runs, so the plug-ins see it go), then enters a new one and gives
    /// it a second: the panel reads admin status at most once a second.
    /// </summary>
    public static ZNet World(System.Func<ZNet> enter)
    {
        Start();
        StandIn.Leave();
        Frames.Run(2);
        ZNet net = enter();
        Frames.Wait(1.1f);
        return net;
    }

    /// <summary>Log lines written from here on.</summary>
    public static int Mark() => ManualLogSource.Kept.Count;
    public static List<string> Since(int mark) => ManualLogSource.Kept.GetRange(mark, ManualLogSource.Kept.Count - mark);
}

/// <summary>A test's networked prefabs: made once under an inactive root, so none of them wakes, and
/// loaded into each world's scene.</summary>
sealed class Prefabs
{
    readonly GameObject m_root;

    public Prefabs(string root)
    {
        m_root = new GameObject(root);
        m_root.SetActive(false);
    }

    public GameObject Add(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(m_root.transform);
        go.AddComponent<ZNetView>();
        return go;
    }

    public void Load()
    {
        for (int i = 0; i < m_root.transform.childCount; i++) ZNetScene.instance.m_prefabs.Add(m_root.transform.GetChild(i).gameObject);
    }
}
