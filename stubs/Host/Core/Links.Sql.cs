// Stand-in for the host's part links, queries and small types used by the SQL library (QUADATO.Harness.Core.*, QUADATO.Harness.MathLib).
using System;
using System.Collections.Generic;
using QUADATO.Harness.Core.LibEntities.Enums;

namespace QUADATO.Harness.Core.LibEntities.Enums
{
    public enum LinkType { Normal = 0, Optional = 1, RequiredIfUsed = Optional, OPTIONAL = Optional, Required = 2, ALWAYS = Required, Callcenter = 3, BLIND = 4, IS_PART_OF = 5, Alternate = 6 }
    public enum LinkCategory { General = 0, Part = 1, LIBRARY = Part, AccessoriesList = 2, AccessoryList = AccessoriesList, ACCESSORYLIST = AccessoriesList, Document = 3, ControllingPart = 4, AncestorPart = 5, Accessory = 6, Is_it_Article = 7 }
    public enum PartnameType { Name = 0, Supplier = 1, ERP = 2, Manufacturer = 3, Arbitrary = Name, OrderNumber = Supplier, CommercialName = Manufacturer }
    public enum PartValidationState { Unknown = 0, Valid = 1, Invalid = 2, VALID = Valid, INVALID = Invalid, NOT_OK = 3, CanNotUpdate = 4 }
}

namespace QUADATO.Harness.Core.Interfaces
{
    public interface IAddable<in T> { void Add(T item); }
}

namespace QUADATO.Harness.Core.Common
{
    public partial class Version { }
}

namespace QUADATO.Harness.MathLib
{
    public partial struct Point { public double X, Y; }
}
