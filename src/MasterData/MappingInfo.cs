/*
 * Links a master data part type to a category type through one mapping object, and gives this
 * triple value equality so that MappingInfoList can index and compare entries.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.Interfaces;
using QUADATO.Harness.Common.Persistence;
using QUADATO.Harness.Common.Utility;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Attributes;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Logging;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property;

namespace QUADATO.Harness.StdProviders.MasterData
{
    [DebuggerDisplay("{DebuggerDisplay}")]
    public class MappingInfo : IEquatable<MappingInfo>, IDebuggerDisplayable
    {
        private readonly MasterDataPartType _partType;
        private readonly CategoryType _categoryType;
        private readonly MappingBase _mapping;

        public MappingInfo(MasterDataPartType partType, CategoryType categoryType, MappingBase mapping)
        {
            _partType = partType;
            _categoryType = categoryType;
            _mapping = mapping;
        }

        public MasterDataPartType PartType => _partType;

        public CategoryType CategoryType => _categoryType;

        public MappingBase Mapping => _mapping;

        public string DebuggerDisplay
        {
            get { return ("{0} -> {1}").FormatMe(_partType.DebuggerDisplay, _categoryType.ToString()); }
        }

        /// <summary>
        /// Part types must be equal, categories identical, and the mapping the very same instance;
        /// two equal but separate mapping objects do not match.
        /// </summary>
        public bool Equals(MappingInfo other)
        {
            if (other == null)
            {
                return false;
            }
            return _partType.Equals(other._partType) && _categoryType == other._categoryType && ReferenceEquals(_mapping, other._mapping);
        }

        public override bool Equals(object obj)
        {
            MappingInfo other = obj as MappingInfo;
            return Equals(other);
        }

        /// <summary>
        /// Combines the same three fields that Equals compares, weighting the category by 29 and
        /// the mapping by 37.
        /// </summary>
        public override int GetHashCode()
        {
            return _partType.GetHashCode() + (int)_categoryType * 29 + _mapping.GetHashCode() * 37;
        }
    }
}
