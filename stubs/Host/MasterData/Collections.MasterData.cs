// Stand-in for the host's indexed list, DOT graph writer and type-name helper used by the master-data mapping table.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace QUADATO.Harness.Core.Collections
{
    /// <summary>A list with lookups by keys computed from its items.</summary>
    public class IndexedList<T> : Collection<T>
    {
        private readonly List<Func<T, object>> _keys = new List<Func<T, object>>();

        public IndexedList() { }
        public IndexedList(int capacity) : base(new List<T>(capacity)) { }

        public int AddIndex(Func<T, object> key) { _keys.Add(key); return _keys.Count - 1; }

        public ILookup<object, T> GetLookup(int idx) { return idx >= 0 && idx < _keys.Count ? this.ToLookup(_keys[idx]) : null; }
    }
}

namespace QUADATO.Harness.MathLib.Graph.Converters.DOT
{
    public class DotNode
    {
        public DotNode(string name) { Name = name; }
        public string Name { get; }
        public System.Drawing.Color Color { get; set; }
    }

    public class DotEdge
    {
        public DotEdge(DotNode from, DotNode to, string label, bool oriented) { NodeFrom = from; NodeTo = to; Label = label; }
        public DotNode NodeFrom { get; set; }
        public DotNode NodeTo { get; set; }
        public string Label { get; }
    }

    /// <summary>A graph written in the DOT language; nodes are unique by name.</summary>
    public class DotGraph
    {
        private readonly Dictionary<string, DotNode> _nodes = new Dictionary<string, DotNode>();
        private readonly List<DotEdge> _edges = new List<DotEdge>();

        public DotGraph(string name) { Name = name; }
        public string Name { get; }
        public bool IsOriented { get; set; }
        public IEnumerable<DotNode> Nodes { get { return _nodes.Values; } }
        public IEnumerable<DotEdge> Edges { get { return _edges; } }

        public DotNode AddNode(DotNode node)
        {
            DotNode known;
            if (_nodes.TryGetValue(node.Name, out known)) return known;
            _nodes[node.Name] = node;
            return node;
        }

        public void AddEdge(DotEdge edge) { _edges.Add(edge); }

        public override string ToString()
        {
            var sb = new StringBuilder((IsOriented ? "digraph" : "graph") + " \"" + Name + "\" {\n");
            foreach (var n in _nodes.Values) sb.AppendLine("  \"" + n.Name + "\" [color=\"" + n.Color.Name + "\"];");
            foreach (var e in _edges) sb.AppendLine("  \"" + e.NodeFrom.Name + "\" " + (IsOriented ? "->" : "--") + " \"" + e.NodeTo.Name + "\" [label=\"" + e.Label + "\"];");
            return sb.Append("}\n").ToString();
        }
    }
}

namespace QUADATO.Harness.Common.Extensions
{
    public static partial class TypeNameExtensions
    {
        public static string GetTypeName(this object obj) { return obj?.GetType().Name; }
    }
}
