/*
 * Reads pins from a part's S_PINS structural properties and pairs each one with a newly created
 * PinInfo. ConvertCloudPins walks every S_PINS group and uses the group's NAME as the pin name. It
 * builds one CloudPinRepresentation per nested S_PIN entry and drops entries that fail IsValid.
 * ConvertToPinInfo then gives each pin a PinInfo with a fresh GUID and its connection point
 * designation, in the tuple shape that Convert3D takes as a list.
 */
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Library.ImportExport.HdzImport;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Utils;
using System;

namespace QUADATO.Harness.StdProviders.Cloud.Conversion.BinaryConversion
{
    /// <summary>
    /// Finds pins in a PartsHdzPart and translates it to the s_pins section of a part.
    /// </summary>
    public class PinConverter
    {
        /// <summary>
        /// Parses the pins from a part.
        /// </summary>
        /// <param name="pins">The pins to parse.</param>
        /// <returns>The converted pins.</returns>
        public IEnumerable<Tuple<PinInfo, CloudPinRepresentation>> ConvertToPinInfo(IEnumerable<CloudPinRepresentation> pins)
        {
            // The Select is lazy, so every enumeration calls CreatePinInfo again and generates new
            // GUIDs. Materialize the result once before using the IDs.
            return pins.Select(pin => new Tuple<PinInfo, CloudPinRepresentation>(CreatePinInfo(pin), pin));
        }

        /// <summary>
        /// Translates PartsHdzPart part to CloudPinRepresentations.
        /// </summary>
        /// <param name="part">The part in question.</param>
        /// <returns>The translated pins.</returns>
        public IEnumerable<CloudPinRepresentation> ConvertCloudPins(HdzPart part)
        {
            List<CloudPinRepresentation> pins = new List<CloudPinRepresentation>();
            // The match on "S_PINS" uses string.Equals, which is ordinal and case-sensitive.
            foreach (StructuralHdzProperty pinsProperty in part.StructuralProperties.Where(property => property.Name.Equals("S_PINS")))
            {
                // Every S_PIN entry in this group shares this name. A missing NAME gives an empty
                // string.
                string pinName = pinsProperty.GetFirstProperty("NAME")?.StrVal ?? string.Empty;
                pins.AddRange(pinsProperty.GetStructuralProperties("S_PIN")
                    .Select(connectionPoint => ConvertCloudPin(pinName, connectionPoint))
                    .WhereNotNull().ToList());
            }
            return pins;
        }

        private CloudPinRepresentation? ConvertCloudPin(string pinName, StructuralHdzProperty connectionPoint)
        {
            CloudPinRepresentation pin = new CloudPinRepresentation
            {
                Name = pinName,
                ConnectionPoint = connectionPoint.GetFirstProperty("NAME")?.StrVal ?? string.Empty,
                Position = new Vector3(NumericPropertyConverter.ConvertToFloat(connectionPoint.GetFirstProperty("XPOSITION")),
                    NumericPropertyConverter.ConvertToFloat(connectionPoint.GetFirstProperty("YPOSITION")),
                    NumericPropertyConverter.ConvertToFloat(connectionPoint.GetFirstProperty("ZPOSITION"))),
            };

            // Entries that fail IsValid return null and are removed by WhereNotNull in
            // ConvertCloudPins.
            if (!pin.IsValid())
            {
                return null;
            }

            return pin;
        }

        private PinInfo CreatePinInfo(CloudPinRepresentation cloudPin)
        {
            PinInfo pinInfo = new PinInfo
            {
                Name = cloudPin.Name,
                ID = GuidUtils.GenerateGUID()
            };
            // Each PinInfo gets exactly one designation, which is its pin's connection point name.
            pinInfo.ConnectionPointDesignations.Add(cloudPin.ConnectionPoint);

            return pinInfo;
        }
    }
}
