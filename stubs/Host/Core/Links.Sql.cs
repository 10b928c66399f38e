// Stand-in for the host's part links, queries and small types used by the SQL library (QUADATO.Harness.Core.*, QUADATO.Harness.MathLib).
using System;
using System.Collections.Generic;
using QUADATO.Harness.Core.LibEntities.Enums;

namespace QUADATO.Harness.Core.LibEntities.Enums
{
    public enum LinkType { Normal = 0, Optional = 1, RequiredIfUsed = Optional, OPTIONAL = Optional, Required = 2, ALWAYS = Required, Callcenter = 3, BLIND = 4, IS_PART_OF = 5, Alternate = 6 }
    public enum PartnameType { Name = 0, Supplier = 1, ERP = 2, Manufacturer = 3, Arbitrary = Name, OrderNumber = Supplier, CommercialName = Manufacturer }
    public enum PartValidationState { Unknown = 0, Valid = 1, Invalid = 2, VALID = Valid, INVALID = Invalid, NOT_OK = 3, CanNotUpdate = 4 }
}

namespace QUADATO.Harness.Core.Library
{
    /// <summary>A link from a part to another part, named by part name, variant and version.</summary>
    [Serializable]
    public partial class GUIDVerLinkEntry
    {
        public GUIDVerLinkEntry(string guid, string partName, string variant, int version, LinkCategory category, LinkType type, double count, int unit, string placement)
        {
            GUID = guid; PartName = partName; Variant = variant; Version = version; Category = category; Type = type; Count_Unit = count; Unit = unit; Placement = placement;
        }
        public string GUID { get; set; }
        public string PartName { get; set; }
        public string Variant { get; set; }
        public int Version { get; set; }
        public LinkCategory Category { get; set; }
        public LinkType Type { get; set; }
        public double Count_Unit { get; set; }
        public int Unit { get; set; }
        public string Placement { get; set; }
    }
}

namespace QUADATO.Harness.Core.Interfaces
{
    public interface IAddable<in T> { void Add(T item); }
}

namespace QUADATO.Harness.Core.Library.Interfaces
{
    /// <summary>A part search: run a filter, then read the found categories and parts.</summary>
    public interface ILibraryQuery
    {
        void BeginQuery(QUADATO.Harness.Core.Logic.PartQueryExpression query);
        void ReloadQuery();
        IEnumerable<LibEntities.Category> GetCategories();
        IEnumerable<GenericPart> QueryParts(LibEntities.Category cat);
    }
}

namespace QUADATO.Harness.Core.Common
{
    public partial class Version { }
}

namespace QUADATO.Harness.MathLib
{
    public partial struct Point { public double X, Y; }
}
