// Stand-in for the host's part links, queries and small types used by the SQL library (QUADATO.Harness.Core.*, QUADATO.Harness.MathLib).
using System;
using System.Collections.Generic;
using QUADATO.Harness.Core.LibEntities.Enums;

namespace QUADATO.Harness.Core.LibEntities.Enums
{
    public enum LinkType { Normal = 0, Optional = 1 }
    public enum LinkCategory { General = 0, Part = 1, AccessoriesList = 2, AccessoryList = AccessoriesList, Document = 3, ControllingPart = 4, AncestorPart = 5 }
    public enum PartnameType { Name = 0, Supplier = 1, ERP = 2, Manufacturer = 3 }
    public enum PartValidationState { Unknown = 0, Valid = 1, Invalid = 2 }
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
