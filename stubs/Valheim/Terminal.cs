// Stand-in for Valheim's Terminal: console commands by name, running a typed line and the console's output.
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_chatBuffer = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command; Description = description; m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }
        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    /// <summary>Splits the line on spaces; the first word picks the command and is Args[0].</summary>
    public void TryRunCommand(string text)
    {
        var args = text.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var command))
            command.RunAction(new ConsoleEventArgs { Args = args, FullLine = text, Context = this });
        else AddString("Unknown command: " + args[0]);
    }

    public void AddString(string text) => m_chatBuffer.Add(text);
}
