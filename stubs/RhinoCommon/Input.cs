// Stand-in for RhinoCommon's Rhino.Input and Rhino.Input.Custom: command-line prompts.
// A prompt prints its text and takes the next typed line (or the next token of a script run by RunScript)
// through RhinoApp.ReadPromptLine, which keeps the UI loop turning while it waits.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Input
{
    /// <summary>
    /// Only five of RhinoCommon's GetResult values exist in this stub; the library's enum has many
    /// more, such as Point, Number and Object.
    /// </summary>
    public enum GetResult { NoResult, Cancel, Nothing, Option, String }
}

namespace Rhino.Input.Custom
{
    using Rhino.Input;

    public class CommandLineOption
    {
        internal CommandLineOption(int index, string englishName) { Index = index; EnglishName = englishName; }
        public int Index { get; }
        public string EnglishName { get; }
        /// <summary>
        /// LocalName is always the English name in this stub, whereas in RhinoCommon it is the
        /// localized name and can differ.
        /// </summary>
        public string LocalName => EnglishName;
    }

    public abstract class GetBaseClass : IDisposable
    {
        private readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        private string _prompt = "";
        private bool _acceptNothing;
        private CommandLineOption _option;
        private string _string;
        private GetResult _result = GetResult.NoResult;

        public void SetCommandPrompt(string prompt) => _prompt = prompt ?? "";
        public void AcceptNothing(bool enable) => _acceptNothing = enable;

        /// <summary>Adds an option; returns its index (1 for the first).</summary>
        public int AddOption(string englishOption)
        {
            var o = new CommandLineOption(_options.Count + 1, englishOption);
            _options.Add(o);
            return o.Index;
        }

        public CommandLineOption Option() => _option;
        public int OptionIndex() => _option?.Index ?? -1;
        public string StringResult() => _string;
        public GetResult Result() => _result;
        public Commands.Result CommandResult() =>
            _result == GetResult.Cancel ? Commands.Result.Cancel :
            _result == GetResult.Nothing ? Commands.Result.Nothing : Commands.Result.Success;

        /// <summary>
        /// Dispose does nothing in this stub; in RhinoCommon it releases the native getter that the
        /// object wraps.
        /// </summary>
        public void Dispose() { }

        /// <summary>Prompts until the answer is accepted; acceptString tells whether free text counts.</summary>
        protected GetResult Ask(bool acceptString)
        {
            _option = null;
            _string = null;
            var text = _prompt;
            if (_options.Count > 0) text += " ( " + string.Join("  ", _options.Select(o => o.EnglishName)) + " )";
            while (true)
            {
                var line = RhinoApp.ReadPromptLine(text + ":");
                if (line == null) return _result = GetResult.Cancel;
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || IsWord(trimmed, "Enter"))
                {
                    if (_acceptNothing || !acceptString) return _result = _acceptNothing ? GetResult.Nothing : GetResult.Cancel;
                    return _result = GetResult.Nothing;
                }
                if (IsWord(trimmed, "Cancel") || IsWord(trimmed, "Escape")) return _result = GetResult.Cancel;

                var bare = trimmed.TrimStart('_', '-');
                var match = _options.Where(o => string.Equals(o.EnglishName, bare, StringComparison.OrdinalIgnoreCase)).ToList();
                if (match.Count == 0)
                    match = _options.Where(o => o.EnglishName.StartsWith(bare, StringComparison.OrdinalIgnoreCase)).ToList();
                if (match.Count == 1)
                {
                    _option = match[0];
                    return _result = GetResult.Option;
                }
                if (acceptString)
                {
                    _string = line;
                    return _result = GetResult.String;
                }
                RhinoApp.WriteLine("Unknown command option: " + trimmed);
            }
        }

        private static bool IsWord(string s, string word) =>
            string.Equals(s.TrimStart('_', '-'), word, StringComparison.OrdinalIgnoreCase);
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => Ask(acceptString: false);
    }

    public class GetString : GetBaseClass
    {
        public GetResult Get() => Ask(acceptString: true);
    }
}
