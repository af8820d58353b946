// Stand-in for the game's console: Terminal with its command table and Console (the text console
// the game opens on its key). The commands live beside it (Commands.*.cs), each doing the plain
// state change its name says and printing through AddString.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public static bool m_cheat;
    static Dictionary<string, ConsoleCommand> commands;
    public readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
        public int TryParameterInt(int i, int defaultValue = 1) =>
            i < Args.Length && int.TryParse(Args[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue;
        public float TryParameterFloat(int i, float defaultValue = 1f) =>
            i < Args.Length && float.TryParse(Args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool RemoteCommand;
        public bool OnlyServer;
        readonly Action<ConsoleEventArgs> m_action;
        readonly Func<List<string>> m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action, bool isCheat = false,
            bool onlyServer = false, bool remoteCommand = false, Func<List<string>> optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            OnlyServer = onlyServer;
            RemoteCommand = remoteCommand;
            m_tabOptionsFetcher = optionsFetcher;
            (commands ??= new Dictionary<string, ConsoleCommand>())[Command] = this;
        }

        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke();

        // A cheat needs cheats on; a server command needs the server.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            // skipAllowedCheck is ignored in this stub, so only the cheat and server checks apply;
            // the game's IsValid also refuses a command the context does not allow, unless
            // skipAllowedCheck is set.
            if (IsCheat && !IsCheatsEnabled()) return false;
            if (OnlyServer && (ZNet.instance == null || !ZNet.instance.IsServer())) return false;
            return true;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    // Cheats count on a server with cheats switched on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsCheatsEnabled() => m_cheat && ZNet.instance != null && ZNet.instance.IsServer();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > 200) m_chatBuffer.RemoveAt(0);
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] args = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("'" + args[0] + "' is not a recognized command. Type 'help' to see a list of valid commands.");
            return;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail) AddString("'" + args[0] + "' is not allowed: " + (command.IsCheat ? "cheats are off." : "this needs the server."));
            return;
        }
        command.RunAction(new ConsoleEventArgs { Args = args, FullLine = text, Context = this });
    }
}

public class Console : Terminal
{
    public static Console instance;
    public static bool m_consoleEnabled = true;
    bool m_visible;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsConsoleEnabled() => m_consoleEnabled;

    public static bool IsVisible() => instance != null && instance.m_visible;

    // The game opens its text console on F5 when the console is enabled.
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5) && IsConsoleEnabled()) m_visible = !m_visible;
    }
}
