/*
 * Supports Grasshopper handlers with a catalog cache and pure helpers: GhCatalogSearch keeps one
 * collected catalog per revision string and ranks matches, GhEndpointResolver maps ids and names
 * to wire endpoints, and GhWireGraph decides which requested wires would close a cycle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Components;
using Newtonsoft.Json.Linq;
using Rhino;

namespace RhinoElnerio
{
    internal static class GhCatalogSearch
    {
        private static string _revision;
        private static object _catalog;

        internal static T[] Snapshot<T>(string revision, Func<T[]> collect)
        {
            // One shared slot: the catalog is recollected when the revision differs or the cached
            // array has another element type, so alternating types rebuild every time.
            if (_revision != revision || !(_catalog is T[])) { _catalog = collect(); _revision = revision; }
            return (T[])_catalog;
        }

        /// <summary>
        /// Lower is better: 0 exact name, 1 every query token inside the name, 2 every token inside
        /// name plus fields or a blank query, -1 no match; "num slider" against "Number Slider"
        /// gives 1.
        /// </summary>
        internal static int Score(string query, string name, params string[] fields)
        {
            if (string.IsNullOrWhiteSpace(query)) return 2;
            query = query.Trim().ToLowerInvariant();
            name = (name ?? "").ToLowerInvariant();
            if (query == name) return 0;
            var tokens = query.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.All(name.Contains)) return 1;
            var all = name + " " + string.Join(" ", fields).ToLowerInvariant();
            return tokens.All(all.Contains) ? 2 : -1;
        }
    }

    internal static class GhEndpointResolver
    {
        internal static void AddName<T>(IDictionary<string, T> names, string name, T value) where T : class
        {
            if (string.IsNullOrEmpty(name)) return;
            // A name seen again with a different value is stored as null, marking it ambiguous so
            // Resolve returns null for it.
            if (names.TryGetValue(name, out var existing) && !ReferenceEquals(existing, value))
                names[name] = null;
            else
                names[name] = value;
        }

        internal static T Resolve<T>(int? id, string name, IDictionary<int, T> ids, IDictionary<string, T> names) where T : class
        {
            // A given id decides alone: a miss returns null without trying the name.
            if (id.HasValue) return ids.TryGetValue(id.Value, out var byId) ? byId : null;
            if (!string.IsNullOrEmpty(name) && names.TryGetValue(name, out var byName)) return byName;
            return null;
        }
    }

    internal static class GhWireGraph
    {
        internal sealed class Edge { internal string From, To, Input; internal int Index; }

        /// <summary>
        /// Each pass rebuilds the graph from existing edges (minus those into inputs a retained
        /// request replaces, when replace is set) plus retained requests; the latest request whose
        /// To reaches its From without itself is rejected, and passes repeat until none does.
        /// </summary>
        internal static HashSet<int> Rejected(IEnumerable<Edge> existing, IList<Edge> requested, bool replace)
        {
            var rejected = new HashSet<int>();
            bool changed;
            do
            {
                changed = false;
                var retained = requested.Where(e => !rejected.Contains(e.Index)).ToArray();
                var removed = new HashSet<string>(replace ? retained.Select(e => e.Input) : Enumerable.Empty<string>());
                var graph = existing.Where(e => !removed.Contains(e.Input)).Concat(retained).ToArray();
                foreach (var edge in Enumerable.Reverse(retained))
                {
                    if (!Reachable(graph.Where(e => e != edge), edge.To, edge.From)) continue;
                    rejected.Add(edge.Index);
                    changed = true;
                    break;
                }
            } while (changed);
            return rejected;
        }

        /// <summary>
        /// Breadth-first search over From-to-To links; a start equal to the goal is reachable at
        /// once.
        /// </summary>
        private static bool Reachable(IEnumerable<Edge> edges, string start, string goal)
        {
            var outgoing = edges.GroupBy(e => e.From).ToDictionary(g => g.Key, g => g.Select(e => e.To).ToArray());
            var seen = new HashSet<string>();
            var queue = new Queue<string>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (current == goal) return true;
                if (!seen.Add(current) || !outgoing.TryGetValue(current, out var next)) continue;
                foreach (var target in next) queue.Enqueue(target);
            }
            return false;
        }
    }
}
