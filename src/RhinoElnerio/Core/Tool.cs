namespace RhinoElnerio
{
    /// <summary>Tool names that are referenced from code as constants.</summary>
    public static class Tool
    {
        /// <summary>Copy several objects by one translation ({ids, translation}).</summary>
        public const string CopyObjects = "copy_objects";
    }
}
