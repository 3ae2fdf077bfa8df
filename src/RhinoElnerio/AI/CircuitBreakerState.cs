using System;
using System.Collections.Generic;

namespace RhinoElnerio.AI
{
    /// <summary>The agentic loop's circuit breaker, extracted as a pure
    /// state machine so the trip semantics — the one place every failure mode
    /// co-locates — can be proven without an Rhino, HTTP or WebView2 host.</summary>
    public class CircuitBreakerState
    {
        private const int CooldownTurns = 2;
        private const int GlobalErrorLimit = 5;

        private readonly Func<string, bool> _isIterativeTool;
        private readonly Dictionary<string, int> _consecutiveFailures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _cooldown = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <param name="isIterativeTool">Tools that may legitimately fail several
        /// times before succeeding (Elnerio geometry operations) get the larger
        /// trip budget 5; every other tool trips at 3.</param>
        public CircuitBreakerState(Func<string, bool> isIterativeTool)
        {
            _isIterativeTool = isIterativeTool ?? (_ => false);
        }

        /// <summary>Turns elapsed since the last successful tool call (0 after a success).</summary>
        public int ConsecutiveErrorTurns { get; private set; }

        /// <summary>Whole-batch trip: the model has spent too many consecutive
        /// turns erroring; the caller must stop with a visible message.</summary>
        public bool GlobalTripped => ConsecutiveErrorTurns >= GlobalErrorLimit;

        /// <summary>The consecutive-failure count at which a tool trips.</summary>
        public int Threshold(string toolName) => _isIterativeTool(toolName) ? 5 : 3;

        /// <summary>The consecutive-failure count at which a failure is
        /// <see cref="CircuitBreakerVerdict.Warning"/> (one short of a trip).</summary>
        public int WarnThreshold(string toolName) => _isIterativeTool(toolName) ? 3 : 2;

        /// <summary>Current consecutive-failure count for a tool (0 for unseen).</summary>
        public int FailureCount(string toolName) => _consecutiveFailures.TryGetValue(toolName, out int count) ? count : 0;

        /// <summary>Advances the cooldown clock one turn.  A cooled-down tool
        /// re-closes as HALF-OPEN — one failure away from re-tripping — rather
        /// than fully healthy, so a still-broken tool pays the cooldown again.</summary>
        public void BeginTurn()
        {
            if (_cooldown.Count == 0) return;
            foreach (string name in new List<string>(_cooldown.Keys))
            {
                int remaining = _cooldown[name] - 1;
                if (remaining <= 0)
                {
                    _cooldown.Remove(name);
                    _consecutiveFailures[name] = Threshold(name) - 1;
                }
                else
                {
                    _cooldown[name] = remaining;
                }
            }
        }

        /// <summary>True while the tool is tripped and its cooldown has not lapsed.</summary>
        public bool IsBlocked(string toolName) =>
            _cooldown.ContainsKey(toolName) && FailureCount(toolName) >= Threshold(toolName);

        /// <summary>A successful call fully heals the tool and clears the batch error count.</summary>
        public void RecordSuccess(string toolName)
        {
            _consecutiveFailures.Remove(toolName);
            _cooldown.Remove(toolName);
            ConsecutiveErrorTurns = 0;
        }

        /// <summary>Records a failed call and says whether it just tripped, just
        /// warned, or did neither.  A trip arms the cooldown clock.</summary>
        public CircuitBreakerVerdict RecordFailure(string toolName)
        {
            _consecutiveFailures[toolName] = FailureCount(toolName) + 1;
            ConsecutiveErrorTurns++;
            if (FailureCount(toolName) >= Threshold(toolName))
            {
                _cooldown[toolName] = CooldownTurns;
                return CircuitBreakerVerdict.Tripped;
            }
            return FailureCount(toolName) >= WarnThreshold(toolName)
                ? CircuitBreakerVerdict.Warning
                : CircuitBreakerVerdict.None;
        }
    }

    public enum CircuitBreakerVerdict { None, Warning, Tripped }
}
