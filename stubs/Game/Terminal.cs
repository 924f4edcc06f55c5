// Stand-in for the game's console: registered console commands (the 13-argument form), a typed
// command line run against them, the printed lines, and the built-in "find" command whose local
// function lists matching location instances.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool OnlyServer;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool hiddenFromHelp = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            // Only the name, description, cheat and server flags and the action are kept; the
            // other constructor arguments are ignored in this stub, while the game's command
            // stores them.
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            OnlyServer = onlyServer;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    public readonly List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake() => InitTerminal();

    public void AddString(string text) => m_chatBuffer.Add(text);

    /// <summary>Runs a typed command line: the first word names the command.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // Every registered command runs, cheats included, because skipAllowedCheck and IsCheat are
        // never read here; the game's console first checks that a command is allowed in the
        // current context.
        string[] args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0)
            return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
            command.RunAction(new ConsoleEventArgs { Args = args, FullLine = text, Context = this });
        else if (!silentFail)
            AddString("Unknown command: " + args[0]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void InitTerminal()
    {
        if (commands.ContainsKey("find"))
            return;
        new ConsoleCommand("find", "[text] - lists the nearest locations whose name contains the text", args =>
        {
            if (args.Length < 2)
                return;
            List<Tuple<object, Vector3>> found = find(args[1]);
            Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            foreach (Tuple<object, Vector3> item in found.OrderBy(t => Vector3.Distance(t.Item2, from)).Take(10))
                args.Context.AddString(item.Item1 + " " + item.Item2 + " " + Vector3.Distance(item.Item2, from).ToString("0") + "m");
            args.Context.AddString("Found " + found.Count + ".");
        }, isCheat: true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        static List<Tuple<object, Vector3>> find(string text)
        {
            var result = new List<Tuple<object, Vector3>>();
            if (ZoneSystem.instance == null)
                return result;
            foreach (ZoneSystem.LocationInstance location in ZoneSystem.instance.GetLocationList())
                if (location.m_location.m_prefabName.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    result.Add(new Tuple<object, Vector3>(location, location.m_position));
            return result;
        }
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
