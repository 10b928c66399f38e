/*
 * Translates part names between a master-data row dictionary and a GenericPart in both directions.
 * Once a part number is present, Map rebuilds the name list with the part number as an
 * arbitrary-type main entry. When part names are enabled, it also adds the manufacturer/type pair,
 * the supplier/order pair and any extra name rows stored under a metadata key. RevMap does the
 * reverse: it writes the first name back as the part number and spreads the rest over the same
 * keys, so it relies on the main name staying at index 0.
 */
using System.Collections.Generic;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.StdProviders.Constants;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows
{
    public class PartnameMappingRow : MappingRowBase
    {
        /// <summary>
        /// When false, only the main part number is mapped in either direction and all secondary
        /// names are skipped.
        /// </summary>
        private readonly bool _withPartnames;

        // Metadata keys
        private static readonly MetaDataKey MetaKeyPartNames = new MetaDataKey(MetaKey.PartNames);

        public PartnameMappingRow(bool withPartnames)
        {
            _withPartnames = withPartnames;
        }

        public override bool Map(MasterDataProcessorDict dataDict, GenericPart part)
        {
            // Without a part number nothing is mapped and the caller gets false; a present but
            // non-string value becomes an empty name.
            if (!dataDict.TryGetValue(Cpm.Part.PartNumber, out object partNumber))
                return false;

            var partNumberStr = (partNumber as string) ?? "";

            // The list is replaced rather than appended to, so names from an earlier mapping of
            // the same part do not survive.
            part.PartNames = new PartNameList
            {
                new PartnameValue(partNumberStr, PartnameType.Arbitrary, "*")
            };

            if (!_withPartnames)
                return true;

            // The non-short-circuit | makes both lookups run, so both out variables are filled
            // even when the first key is found; a missing key leaves its variable null, which is
            // then turned into an empty string.
            if (dataDict.TryGetValue(Cpm.Part.TypeNr, out object typeNr) |
                dataDict.TryGetValue(Cpm.Part.Manufacturer, out object manufacturer))
            {
                if (manufacturer == null)
                    manufacturer = string.Empty;
                if (typeNr == null)
                    typeNr = string.Empty;
                // The pair is skipped only when both values are empty; e.g. manufacturer "" with
                // type "X1" still adds a commercial name X1 with an empty company.
                if (!(manufacturer.ToString().Equals(string.Empty) && typeNr.ToString().Equals(string.Empty)))
                    part.PartNames.Add(typeNr.ToString(), PartnameType.CommercialName, manufacturer.ToString());
            }
            if (dataDict.TryGetValue(Cpm.Part.OrderNr, out object orderNr) |
                dataDict.TryGetValue(Cpm.Part.Supplier, out object supplier))
            {
                if (orderNr == null)
                    orderNr = string.Empty;
                if (supplier == null)
                    supplier = string.Empty;
                if (!(orderNr.ToString().Equals(string.Empty) && supplier.ToString().Equals(string.Empty)))
                    part.PartNames.Add(orderNr.ToString(), PartnameType.OrderNumber, supplier.ToString());
            }

            // HPD names
            if (!dataDict.TryGetValue(MetaKeyPartNames, out partNumber))
                return true;

            // Anything other than a list of SqlData rows under the metadata key is ignored rather
            // than treated as an error.
            if (!(partNumber is List<SqlData> partnames))
                return true;

            foreach (var partnameRow in partnames)
            {
                // The casts expect a string name and company and an int type code in each row.
                var partnameRecord = new PartnameValue
                {
                    Name = (string)partnameRow[Hpd.PartName.Name],
                    Company = (string)partnameRow[Cpm.Address.ShortName],
                    Type = (PartnameType)(int)partnameRow[Hpd.PartName.Type]
                };
                part.PartNames.Add(partnameRecord);
            }

            return true;
        }

        public override bool RevMap(GenericPart part, MasterDataProcessorDict dataDict)
        {
            // A part without names cannot supply a part number, so nothing is written and false is
            // returned.
            if (part.PartNames == null || part.PartNames.Count <= 0)
                return false;

            var mainPartnameRecord = part.PartNames[0];
            dataDict[Cpm.Part.PartNumber] = mainPartnameRecord.Name;

            if (!_withPartnames)
                return true;

            // The four plain columns start as empty strings so they are present even when no
            // matching name exists; the loop below overwrites them.
            var partnames = new List<SqlData>();
            dataDict.Add(Cpm.Part.Manufacturer, "");
            dataDict.Add(Cpm.Part.Supplier, "");
            dataDict.Add(Cpm.Part.OrderNr, "");
            dataDict.Add(Cpm.Part.TypeNr, "");

            var commercialNameSet = false;
            var orderNumberSet = false;
            // Index 0 is the main name already stored as the part number. Only the first
            // CommercialName and first OrderNumber fill the plain columns, and every other entry
            // becomes an extra row with Main set to 0. E.g. [main, Commercial A, Commercial B,
            // Order C] gives Manufacturer/TypeNr from A, Supplier/OrderNr from C and one extra row
            // for B.
            for (var i = 1; i < part.PartNames.Count; i++)
            {
                var partname = part.PartNames[i];

                if (partname.Type == PartnameType.CommercialName && !commercialNameSet)
                {
                    dataDict[Cpm.Part.Manufacturer] = partname.Company;
                    dataDict[Cpm.Part.TypeNr] = partname.Name;
                    commercialNameSet = true;
                }
                else if (partname.Type == PartnameType.OrderNumber && !orderNumberSet)
                {
                    dataDict[Cpm.Part.Supplier] = partname.Company;
                    dataDict[Cpm.Part.OrderNr] = partname.Name;
                    orderNumberSet = true;
                }
                else
                {
                    var partname1 = new SqlData
                    {
                        { Hpd.PartName.Name, partname.Name },
                        { Cpm.Address.ShortName, partname.Company },
                        { Hpd.PartName.Type, (int)partname.Type },
                        { Hpd.PartName.Main, 0 }
                    };
                    partnames.Add(partname1);
                }
            }

            // The extra rows go under the same metadata key that Map reads, even when the list is
            // empty.
            dataDict.Add(MetaKeyPartNames, partnames);

            return true;
        }
    }
}
