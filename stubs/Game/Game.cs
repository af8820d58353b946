// Stand-in for the game's start screen check on public passwords, the game's sleep loop (Game),
// chat, creature drops and the ZDO field names the plug-ins read.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class ZDOVars
{
    public static readonly int s_inBed = "inBed".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}

public static class CinematicsManager
{
    public static bool m_playing;
    public static bool IsPlaying() => m_playing;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class FejdStartup : MonoBehaviour
{
    // A public server's password must be at least five characters and not hold the world's name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPublicPasswordValid(string password, World world) =>
        password.Length >= 5 && (world == null || !password.Contains(world.m_name));
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public bool m_sleeping;
    public double m_lastSleepTime;

    void Awake()
    {
        instance = this;
        ZRoutedRpc.instance?.Register("SleepStop", sender => Player.m_localPlayer?.AttachStop());
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update() => UpdateSleeping();

    // The game's own rule: when every player is in bed in the afternoon or at night, the night
    // is skipped; once the skip is over everybody wakes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSleeping()
    {
        ZNet net = ZNet.instance;
        if (net == null || !net.IsServer()) return;
        if (m_sleeping)
        {
            if (EnvMan.instance.IsTimeSkipping()) return;
            m_sleeping = false;
            m_lastSleepTime = net.GetTimeSeconds();
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStop");
            return;
        }
        if (EnvMan.instance.IsTimeSkipping() || (!EnvMan.IsAfternoon() && !EnvMan.IsNight())) return;
        int players = 0, inBed = 0;
        foreach (ZDOID id in Characters(net))
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) continue;
            players++;
            if (zdo.GetBool(ZDOVars.s_inBed)) inBed++;
        }
        if (players == 0 || inBed < players) return;
        EnvMan.instance.SkipToMorning();
        m_sleeping = true;
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStart");
    }

    static IEnumerable<ZDOID> Characters(ZNet net)
    {
        if (!net.LocalPlayerCharacterID.IsNone()) yield return net.LocalPlayerCharacterID;
        foreach (ZNetPeer peer in net.GetPeers()) if (peer.IsReady()) yield return peer.m_characterID;
    }
}

public class Talker
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class Chat : Terminal
{
    public static Chat instance;

    void Awake() => instance = this;

    // The local player's line goes to everybody as a chat message: position, talker type, the
    // user's name and gamertag, the text.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text)
    {
        Player me = Player.m_localPlayer;
        if (me == null) return;
        UserInfo user = UserInfo.GetLocalUser();
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", me.transform.position, (int)type, user.Name, string.Empty, text);
    }
}

public class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
    }

    public List<Drop> m_drops = new List<Drop>();
    static readonly System.Random s_random = new System.Random(1);

    // Each row drops by its chance; a one-per-player row drops one for every player on the server.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || s_random.NextDouble() > drop.m_chance) continue;
            int amount = drop.m_onePerPlayer ? ZNet.instance.GetNrOfPlayers() : s_random.Next(drop.m_amountMin, drop.m_amountMax + 1);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }
}

public struct GameVersion
{
    public int m_major, m_minor, m_patch;
    public GameVersion(int major, int minor, int patch) { m_major = major; m_minor = minor; m_patch = patch; }
    public static bool operator ==(GameVersion a, GameVersion b) => a.m_major == b.m_major && a.m_minor == b.m_minor && a.m_patch == b.m_patch;
    public static bool operator !=(GameVersion a, GameVersion b) => !(a == b);
    public override bool Equals(object o) => o is GameVersion v && v == this;
    public override int GetHashCode() => m_major * 10000 + m_minor * 100 + m_patch;
    public override string ToString() => m_major + "." + m_minor + "." + m_patch;
}

public static class Version
{
    /// <summary>The running game's version; a run may set another.</summary>
    public static GameVersion CurrentVersion { get; set; } = new GameVersion(1, 0, 21);
}
