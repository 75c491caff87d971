// Stand-in for Rhino: commands, their events, and how Rhino runs a typed one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Rhino.Commands
{
    public enum Result
    {
        Success
    }

    public enum RunMode
    {
        Interactive
    }

    public sealed class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(Guid commandId, string commandLocalName)
        {
            CommandId = commandId;
            CommandLocalName = commandLocalName;
        }

        public Guid CommandId { get; }

        public string CommandLocalName { get; }
    }

    public abstract class Command
    {
        /// <summary>
        /// The commands of every loaded plug-in, which a typed name is looked up in.
        /// </summary>
        internal static readonly List<Command> Loaded = new List<Command>();

        public static event EventHandler<CommandEventArgs> BeginCommand;

        public static event EventHandler<CommandEventArgs> EndCommand;

        public abstract string EnglishName { get; }

        public Guid Id => GetType().GUID;

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>
        /// Runs a typed command, and the transparent ones typed while it runs inside it. A name that
        /// no loaded plug-in has is one of Rhino's own commands: here it does nothing, under an id
        /// that stays the same for that name.
        /// </summary>
        internal static void Execute(string typed, IEnumerable<string> transparent)
        {
            var name = typed.TrimStart('\'', '_', '-', '!');
            var command = Loaded.FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            var id = command?.Id ?? new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name.ToUpperInvariant())));
            var args = new CommandEventArgs(id, command?.EnglishName ?? name);
            BeginCommand?.Invoke(null, args);
            command?.RunCommand(RhinoDoc.ActiveDoc, RunMode.Interactive);
            foreach (var inner in transparent)
            {
                Execute(inner, Enumerable.Empty<string>());
            }
            EndCommand?.Invoke(null, args);
        }
    }
}
