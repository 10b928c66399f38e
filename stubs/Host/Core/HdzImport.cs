// Stand-in for the host's part-XML import (QUADATO.Harness.Core.Library.ImportExport.HdzImport):
// the parser of the cloud service's part XML and the converter to a GenericPart.
//   <Part name="..." category="Connector">
//     <Property name="WIDTH" value="10"/> ...
//     <Structure name="S_PINS"><Property name="NAME" value="1"/><Structure name="S_PIN">...</Structure></Structure>
//     <Document fileName="sheet.txt" extension=".txt">BASE64</Document>
//   </Part>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.LibEntities;

namespace QUADATO.Harness.Core.Library.ImportExport.HdzImport
{
    /// <summary>A named value; NumVal is the value read as an invariant number (0 when it is none).</summary>
    public partial class HdzProperty
    {
        public string Name { get; set; }
        public string StrVal { get; set; }
        public double NumVal { get; set; }
    }

    public partial class HdzPropertyList : List<HdzProperty>
    {
        public HdzProperty FirstWhereNameIs(string name) { return this.FirstOrDefault(p => p.Name == name); }
    }

    /// <summary>A named group of properties and sub-groups.</summary>
    public partial class StructuralHdzProperty
    {
        public string Name { get; set; }
        public HdzPropertyList Properties { get; } = new HdzPropertyList();
        public List<StructuralHdzProperty> StructuralProperties { get; } = new List<StructuralHdzProperty>();
        public HdzProperty GetFirstProperty(string name) { return Properties.FirstWhereNameIs(name); }
        public IEnumerable<StructuralHdzProperty> GetStructuralProperties(string name) { return StructuralProperties.Where(s => s.Name == name); }
    }

    public partial class HdzDocument
    {
        public string FileName { get; set; }
        public string Extension { get; set; }
        public byte[] Data { get; set; }
    }

    public partial class HdzPart
    {
        public GUIDVer GuidVer { get; set; }
        public string Name { get; set; }
        public CategoryType CategoryType { get; set; }
        public HdzPropertyList Properties { get; } = new HdzPropertyList();
        public List<StructuralHdzProperty> StructuralProperties { get; } = new List<StructuralHdzProperty>();
        public List<HdzDocument> Documents { get; } = new List<HdzDocument>();
    }

    public static partial class HdzPartParser
    {
        /// <summary>Reads the part XML for the given GUIDVer; no document gives no part (null).</summary>
        public static HdzPart ParsePart(XDocument xml, GUIDVer guidVer)
        {
            var root = xml?.Root;
            if (root == null)
                return null;
            CategoryType type;
            var part = new HdzPart
            {
                GuidVer = guidVer,
                Name = (string)root.Attribute("name"),
                CategoryType = Enum.TryParse((string)root.Attribute("category"), true, out type) ? type : CategoryType.None
            };
            part.Properties.AddRange(root.Elements("Property").Select(ParseProperty));
            part.StructuralProperties.AddRange(root.Elements("Structure").Select(ParseStructure));
            part.Documents.AddRange(root.Elements("Document").Select(d => new HdzDocument
            {
                FileName = (string)d.Attribute("fileName"),
                Extension = (string)d.Attribute("extension"),
                Data = Convert.FromBase64String(d.Value.Trim())
            }));
            return part;
        }

        private static HdzProperty ParseProperty(XElement e)
        {
            var value = (string)e.Attribute("value") ?? e.Value;
            double num;
            double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out num);
            return new HdzProperty { Name = (string)e.Attribute("name"), StrVal = value, NumVal = num };
        }

        private static StructuralHdzProperty ParseStructure(XElement e)
        {
            var s = new StructuralHdzProperty { Name = (string)e.Attribute("name") };
            s.Properties.AddRange(e.Elements("Property").Select(ParseProperty));
            s.StructuralProperties.AddRange(e.Elements("Structure").Select(ParseStructure));
            return s;
        }
    }
}

namespace QUADATO.Harness.Core.Library.ImportExport.HdzImport.Conversion
{
    using QUADATO.Harness.Core.Props;

    public partial class PartConverter
    {
        /// <summary>The library part of a parsed part: its GUIDVer, name, category and properties (null for none).</summary>
        public GenericPart GetPart(HdzPart hdzPart)
        {
            if (hdzPart == null)
                return null;
            var part = new GenericPart(hdzPart.GuidVer.GUID, hdzPart.GuidVer.Version)
            {
                Name = hdzPart.Name,
                Category = new Category(hdzPart.CategoryType.ToString(), hdzPart.CategoryType)
            };
            foreach (var p in hdzPart.Properties)
                part.Properties.Add(new Property(new PropDef(p.Name), new ValueHolder(p.StrVal) { NumVal = p.NumVal }));
            return part;
        }
    }
}
