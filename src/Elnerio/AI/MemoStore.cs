using System.Collections.Generic;
using System.Linq;

namespace RhinoElnerio.AI
{
    // Store large tool results for later recall instead of
    // truncating. The model gets a compact summary + memo ID, and can call
    // recall_memo when it needs the full data.
    //
    // Lifecycle:
    //   1. Tool result > MemoThresholdChars → stored, summary + ID returned to model
    //   2. Model proactively calls recall_memo if it needs the data
    //   3. Memos never accessed expire after maxAge turns (see Cleanup)

    public class MemoStore
    {
        // Threshold: tool results above this are stored, not truncated.
        public const int MemoThresholdChars = 2000;

        public string Store(string toolName, string fullResult, string summary)
        {
            string id = $"memo:{_nextId++}";
            _memos[id] = new MemoEntry
            {
                ToolName = toolName,
                FullResult = fullResult,
                Summary = summary,
                CreatedAtTurn = _currentTurn,
                AccessCount = 0
            };
            return id;
        }

        public string Recall(string memoId)
        {
            if (_memos.TryGetValue(memoId, out MemoEntry entry))
            {
                entry.AccessCount++;
                return entry.FullResult;
            }
            return null;
        }

        // Called by the agent loop to advance the turn counter.
        public void SetTurn(int turn)
        {
            _currentTurn = turn;
        }

        // Prune expired memos (called at end of agent loop iteration).
        public void Cleanup(int maxAge = 8)
        {
            var stale = _memos.Where(kv =>
                (_currentTurn - kv.Value.CreatedAtTurn) > maxAge &&
                kv.Value.AccessCount == 0
            ).Select(kv => kv.Key).ToList();
            foreach (var id in stale)
                _memos.Remove(id);
        }

        public void Clear()
        {
            _memos.Clear();
            _nextId = 1;
            _currentTurn = 0;
        }

        public int Count => _memos.Count;

        private readonly Dictionary<string, MemoEntry> _memos =
            new Dictionary<string, MemoEntry>();
        private int _nextId = 1;
        private int _currentTurn = 0;

        private class MemoEntry
        {
            public string ToolName;
            public string FullResult;
            public string Summary;
            public int CreatedAtTurn;
            public int AccessCount;
        }
    }
}
