using Xunit;

namespace RhinoElnerio.Tests
{
    /// <summary>Tests that drive Rhino's UI loop and active document run one at a time.</summary>
    [CollectionDefinition("Rhino", DisableParallelization = true)]
    public class RhinoCollection { }
}
