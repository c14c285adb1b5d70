using System;
using System.Collections.Generic;
using System.Linq;

namespace IxraRio.Core
{
    // 'tp' parsing and 'tp help' text - the pure half of the chat-command handler:
    // the handler does the find/notify/start, the interpreter decides what was asked.
    public readonly struct TeleportCommand
    {
        public enum Kind { Help, List, Create, Delete, Player, Bring, Go }

        public readonly Kind What;
        public readonly string Name; // cleaned

        public TeleportCommand(Kind what, string name)
        {
            What = what;
            Name = name;
        }

        // Words after 'tp'. No words: help. First word is 'list'/'save'/'rm'/'player'/'bring', else go.
        public static TeleportCommand Parse(IList<string> words)
        {
            // No words at all means help, so a bare 'tp' never tries to go to a marker with an
            // empty name.
            if (words == null || words.Count == 0) return new TeleportCommand(Kind.Help, "");
            var verb = words[0].ToLowerInvariant();
            // The name is cleaned from every word after the verb, so for 'save my base' it holds
            // the cleaned form of 'my base'.
            var name = TeleportMarkerStore.CleanName(string.Join(" ", words.Skip(1)));
            switch (verb)
            {
                case "help":
                case "?":
                    return new TeleportCommand(Kind.Help, "");
                case "list":
                case "ls":
                    return new TeleportCommand(Kind.List, "");
                case "save":
                case "create":
                case "add":
                case "set":
                    return new TeleportCommand(Kind.Create, name);
                case "rm":
                case "delete":
                case "remove":
                case "del":
                    return new TeleportCommand(Kind.Delete, name);
                case "player":
                case "p":
                    return new TeleportCommand(Kind.Player, name);
                case "pull":
                case "summon":
                case "bring":
                    return new TeleportCommand(Kind.Bring, name);
                // An unknown first word is part of the marker name, so 'tp my base' goes to the
                // cleaned form of 'my base' and not to 'base'.
                default:
                    return new TeleportCommand(Kind.Go, TeleportMarkerStore.CleanName(string.Join(" ", words)));
            }
        }
    }
}
