/*
 * Keeps MappingInfo entries in an indexed list with two lookups, one by part type and one by
 * category type, and exports them as an undirected DOT graph. Each entry becomes an edge from its
 * category node to its part type node, labelled with the mapping's type name.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Attributes;
using QUADATO.Harness.Common.Persistence;
using QUADATO.Harness.Common.Utility;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Logging;
using QUADATO.Harness.MathLib.Graph.Converters.DOT;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property;
using Microsoft.Win32;
using Stream = System.IO.Stream;

namespace QUADATO.Harness.StdProviders.MasterData
{
    public class MappingInfoList : IndexedList<MappingInfo>
    {
        private readonly int _partTypeLookupIdx;
        private readonly int _categoryTypeLookupIdx;

        /// <summary>
        /// Both constructors register the lookups in the same order; the stored index numbers are
        /// then the keys used by GetListFromLookup.
        /// </summary>
        public MappingInfoList()
        {
            _partTypeLookupIdx = AddIndex(mappingInfo => mappingInfo.PartType);
            _categoryTypeLookupIdx = AddIndex(mappingInfo => mappingInfo.CategoryType);
        }

        public MappingInfoList(int initCapacity) : base(initCapacity)
        {
            _partTypeLookupIdx = AddIndex(mappingInfo => mappingInfo.PartType);
            _categoryTypeLookupIdx = AddIndex(mappingInfo => mappingInfo.CategoryType);
        }

        public void Add(MasterDataPartType partType, CategoryType categoryType, MappingBase mapping)
        {
            Add(new MappingInfo(partType, categoryType, mapping));
        }

        /// <summary>
        /// Returns a new list that the caller may change without touching the index. An index that
        /// is absent or has no keys yields an empty list rather than a lookup failure.
        /// </summary>
        private List<MappingInfo> GetListFromLookup(int idx, object key)
        {
            var lookup = GetLookup(idx);
            return lookup != null && lookup.Count > 0 ? lookup[key].ToList() : new List<MappingInfo>();
        }

        public List<MappingInfo> GetByPartType(MasterDataPartType partType)
        {
            return GetListFromLookup(_partTypeLookupIdx, partType);
        }

        public List<MappingInfo> GetByCategoryType(CategoryType categoryType)
        {
            return GetListFromLookup(_categoryTypeLookupIdx, categoryType);
        }

        /// <summary>
        /// A new converter is made on each call, so the graph reflects the list's entries at the
        /// time of the call.
        /// </summary>
        public DotGraph ToDotGraph()
        {
            return new DotGraphConverter(this).CreateDotGraph();
        }

        #region DotGraphConverter

        private class DotGraphConverter
        {
            private readonly MappingInfoList _mappingInfos;
            private DotGraph _graph;

            public DotGraphConverter(MappingInfoList mappingInfos)
            {
                _mappingInfos = mappingInfos;
            }

            /// <summary>
            /// The graph is built once for each converter and then reused.
            /// </summary>
            public DotGraph CreateDotGraph()
            {
                if (_graph == null)
                {
                    _graph = new DotGraph("MappingInfoList") {IsOriented = false};
                    _mappingInfos.ForEach(mi => AddEdgeToGraph(CreateEdge(mi)));
                }
                return _graph;
            }

            private DotNode CreateNode(CategoryType miCategoryType)
            {
                return new DotNode(miCategoryType.ToString()) {Color = System.Drawing.Color.MediumOrchid};
            }

            /// <summary>
            /// Part type nodes are drawn in red and named by their debugger text; category nodes
            /// are drawn in orchid.
            /// </summary>
            private DotNode CreateNode(MasterDataPartType p8Type)
            {
                return new DotNode(p8Type.DebuggerDisplay) {Color = System.Drawing.Color.Red};
            }

            private DotEdge CreateEdge(MappingInfo mi)
            {
                var nodeFrom = CreateNode(mi.CategoryType);
                var nodeTo = CreateNode(mi.PartType);
                // An empty label is used when the mapping gives no type name.
                var edgeLabel = mi.Mapping.GetTypeName() ?? "";

                return new DotEdge(nodeFrom, nodeTo, edgeLabel, false);
            }

            /// <summary>
            /// Edge ends are replaced by the nodes that AddNode returns, so the edge is attached to
            /// the nodes the graph holds.
            /// </summary>
            private void AddEdgeToGraph(DotEdge edge)
            {
                edge.NodeFrom = _graph.AddNode(edge.NodeFrom);
                edge.NodeTo = _graph.AddNode(edge.NodeTo);
                _graph.AddEdge(edge);
            }
        }
        #endregion
    }
}
