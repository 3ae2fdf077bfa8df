// Stand-in for RhinoCommon's Rhino.Commands: only the members Rhino Elnerio calls.
// Each Command registers itself when created; RhinoApp's command line finds it by EnglishName.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    [Flags]
    public enum Style { None = 0, Hidden = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public Style Styles { get; }
        public CommandStyleAttribute(Style styles) { Styles = styles; }
    }

    public abstract class Command
    {
        private static readonly List<Command> s_commands = new List<Command>();

        protected Command() { lock (s_commands) s_commands.Add(this); }

        public abstract string EnglishName { get; }
        public virtual string LocalName => EnglishName;

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>The commands created so far.</summary>
        public static Command[] GetCommands() { lock (s_commands) return s_commands.ToArray(); }

        /// <summary>Finds a command by English name, ignoring case and the "_" / "-" prefixes.</summary>
        public static Command Find(string name)
        {
            var bare = (name ?? "").Trim().TrimStart('_', '-', '!', ' ');
            return GetCommands().LastOrDefault(c => string.Equals(c.EnglishName, bare, StringComparison.OrdinalIgnoreCase));
        }

        internal Result Execute(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}
