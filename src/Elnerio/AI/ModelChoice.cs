namespace RhinoElnerio.AI
{
    /// <summary>
    /// One selectable model in the dropdowns: a Key identifying the model
    /// and a Label for display.
    /// </summary>
    public sealed class ModelChoice
    {
        public ModelChoice(string key, string label)
        {
            Key = key ?? "";
            Label = label ?? "";
        }

        /// <summary>Value identifying the model.</summary>
        public string Key { get; }

        /// <summary>Display text for the model.</summary>
        public string Label { get; }
    }
}
