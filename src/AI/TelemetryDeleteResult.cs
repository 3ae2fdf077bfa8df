/*
 * Reports a delete's outcome: success flag, deleted count, error text.
 */
namespace RhinoElnerio.AI
{
    public class TelemetryDeleteResult
    {
        public bool Success { get; set; }
        public int RecordsDeleted { get; set; }
        public string Error { get; set; }
    }
}
