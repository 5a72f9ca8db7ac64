// Stand-in for the CAD host's command-line prompts: options are read from the words typed after
// the command's name.
namespace Rhino.Input
{
    public enum GetResult { Nothing, Option, Cancel }
}

namespace Rhino.Input.Custom
{
    public sealed class GetOption : IDisposable
    {
        readonly List<string> options = [];
        bool acceptNothing;
        int optionIndex;

        public void SetCommandPrompt(string prompt) => RhinoApp.WriteLine(prompt + ":");
        public int AddOption(string englishName)
        {
            options.Add(englishName);
            return options.Count;
        }
        public void AcceptNothing(bool enable) => acceptNothing = enable;

        /// <summary>
        /// Takes the next typed word: an option's name (its '_' prefix aside) gives Option, a line
        /// that is used up gives Nothing where that is accepted, anything else Cancel.
        /// </summary>
        public GetResult Get()
        {
            if (!Commands.Command.Typed.TryDequeue(out var word)) return acceptNothing ? GetResult.Nothing : GetResult.Cancel;
            optionIndex = options.FindIndex(o => o.Equals(word.TrimStart('_'), StringComparison.OrdinalIgnoreCase)) + 1;
            return optionIndex > 0 ? GetResult.Option : GetResult.Cancel;
        }

        /// <summary>The chosen option, counting from one.</summary>
        public int OptionIndex() => optionIndex;
        public void Dispose() { }
    }
}
