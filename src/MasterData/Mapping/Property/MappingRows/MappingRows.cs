using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.Core.Utils;
using QUADATO.Harness.MathLib.Styling;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows
{
    using Property = QUADATO.Harness.Core.Props.Property;

    /// <summary>
    /// Represents mapping row class of purchase data
    /// </summary>
    public class PurchaseMappingRow : SimpleMappingRowBase
    {
        /// <summary>
        /// Constructor to define this object and get source and destination flex property
        /// </summary>
        /// <param name="source">Table column key values</param>
        /// <param name="destination">Flex property</param>
        public PurchaseMappingRow(TableColumnKey source, FLEX_PROPERTY destination)
            : base(source, destination)
        {
            _currencyFactor = null;
        }

        private string _currency1;
        private string _currency2;
        private double? _currencyFactor;

        /// <summary>
        /// Maps the purchase data specified in the dataDict to part property.
        /// </summary>
        /// <param name="dataDict">Key value map of unmapped data corresponding to 1 row</param>
        /// <param name="part">Mapped object</param>
        /// <returns>If mapping was successful then true else false</returns>
        public override bool Map(MasterDataProcessorDict dataDict, GenericPart part)
        {
            bool success = true;
            object value;
            if (!dataDict.TryGetValue(_source, out value))
            {
                return false;
            }

            ValueHolder vh;
            if (!Convertors.DecimalToVHDouble(value, out vh))
            {
                success = false;
            }

            // The property is stored even when conversion fails, so the invalid value stays
            // visible and can be tagged.
            part.Properties[_destination] = new Property(_destination, vh);
            if (!success)
            {
                part.Properties[_destination].Tag.Add("InvalidProperty", true);
            }

            // An indexer lookup is used here, so dataDict must contain the Options meta key by
            // this point. If it is absent, the lookup throws instead of returning false.
            var options = (Dictionary<string, object>)dataDict[new MetaDataKey(MetaKey.Options)];
            _currency1 = options.GetString(Cpm.OptionsNames.Currency1);
            _currency2 = options.GetString(Cpm.OptionsNames.Currency2);
            // The currency options are cached on this row during Map and read again in RevMap.
            // RevMap therefore depends on Map having run on the same instance, and the values are
            // shared across every row mapped through it.
            _currencyFactor = options.GetValueCast<double>(Cpm.OptionsNames.CurrencyFactor);

            var unitClass = (Common.UNIT_CLASS.UC_PRICE).ToUnitClass();
            Unit unitValue;
            // The unit comes from currency1 when it resolves within the price unit class.
            // Otherwise the platform's default price unit is used.
            if (!_currency1.IsNullOrEmpty() &&
                Common.Singleton<UnitClassHolder>.Instance.ResolveUnit(_currency1, unitClass, out unitValue))
            {
                vh.UNIT = (int)unitValue.UnitID;
            }
            else
            {
                vh.UNIT = (int)Settings.GetUnits().GetDefaultUnit(unitClass).UnitID;
            }

            // This returns true even when the decimal conversion failed. The failure is reported
            // only through the InvalidProperty tag.
            return true;
        }

        /// <summary>
        /// Maps the purchase data specified in the part properties to MasterDataProcessorDict.
        /// </summary>
        /// <param name="part">The one to be mapped</param>
        /// <param name="dataDict">Key value map of purchase data corresponding to 1 row</param>
        /// <returns>If mapping was successful then true else false</returns>
        public override bool RevMap(GenericPart part, MasterDataProcessorDict dataDict)
        {
            var srcProp = part.Properties[_destination];
            if (srcProp == null || srcProp.ValueHolder == null)
            {
                return false;
            }

            // Prices are divided back into the first currency only when all currency options are
            // set, the factor is non-zero, and the property is in currency2. For example, 12.0 in
            // currency2 with a factor of 1.2 becomes 10.0. NumVal is restored after the conversion,
            // so the part keeps its stored value.
            var originalNumVal = srcProp.ValueHolder.NumVal;
            if (!_currency1.IsNullOrEmpty()
                && !_currency2.IsNullOrEmpty()
                && _currencyFactor.HasValue
                && _currencyFactor != 0
                && srcProp.Unit == _currency2)
            {
                srcProp.ValueHolder.NumVal = srcProp.ValueHolder.NumVal / _currencyFactor.Value;
            }

            object converted;
            bool convertedOk = Convertors.VHDoubleToDecimal(srcProp.ValueHolder, out converted);
            srcProp.ValueHolder.NumVal = originalNumVal;
            if (!convertedOk)
            {
                return false;
            }

            // When no source currency was known, the property's own unit is stored as currency1 in
            // the options, creating the options entry if needed. An existing currency1 entry is
            // kept.
            if(_currency1.IsNullOrEmpty())
            {
                Dictionary<string, object> options;
                if (dataDict.TryGetValue(new MetaDataKey(MetaKey.Options), out object t_options))
                {
                    options = (Dictionary<string, object>)t_options;
                }
                else
                {
                    options = new Dictionary<string, object>();
                    dataDict.Add(new MetaDataKey(MetaKey.Options), options);
                }
                if (!options.ContainsKey(Cpm.OptionsNames.Currency1))
                {
                    options.Add(Cpm.OptionsNames.Currency1, srcProp.Unit);
                }
            }

            // Add throws if the source key was already written for this row's dictionary.
            dataDict.Add(_source, converted);

            return true;
        }
    }

    /// <summary>
    /// Represents mapping row class of SI values.
    /// </summary>
    public class SIValueMappingRow : SimpleMappingRowBase
    {
        #region Conversion with a unit
        protected readonly ValueWithUnitConvertor _convertor;

        protected readonly ValueWithUnitRevConvertor _revConvertor;

        protected UNIT_CLASS _unitClass;

        protected UNIT _unit;

        public int? DBStrLen { get; set; }
        #endregion

        /// <summary>
        /// Constructor to define this object and instantiate the source and destination flex property
        /// </summary>
        /// <param name="source">Table column key value</param>
        /// <param name="destination">The destination property for Generic Part</param>
        /// <param name="unitClass">Unit class of sivalue</param>
        /// <param name="unit">Unit of sivalue</param>
        public SIValueMappingRow(TableColumnKey source, FLEX_PROPERTY destination, UNIT_CLASS unitClass, UNIT unit)
           : this(source, destination, unitClass, unit, Convertors.StringToGeneralVH, Convertors.VHDoubleToString)
        {
        }

        /// <summary>
        /// Constructor to define this object and instantiate the source and destination flex property
        /// </summary>
        /// <param name="source">Table column key value</param>
        /// <param name="destination">The destination property for Generic Part</param>
        /// <param name="unitClass">Unit class of sivalue</param>
        /// <param name="unit">Unit of sivalue</param>
        /// <param name="convertor">Value with unit convertor</param>
        /// <param name="revConvertor">Value with unit reverse convertor</param>
        public SIValueMappingRow(TableColumnKey source,
                FLEX_PROPERTY destination,
                UNIT_CLASS unitClass,
                UNIT unit,
                ValueWithUnitConvertor convertor,
                ValueWithUnitRevConvertor revConvertor)
            : base(source, destination)
        {
            _unitClass = unitClass;
            _unit = unit;
            _convertor = convertor;
            _revConvertor = revConvertor;
            DBStrLen = null;
        }

        /// <summary>
        /// Maps the SI values specified in the dataDict to part property.
        /// </summary>
        /// <param name="dataDict">Key value map of unmapped data corresponding to 1 row</param>
        /// <param name="part">Mapped object</param>
        /// <returns>If mapping was successful then true else false</returns>
        public override bool Map(MasterDataProcessorDict dataDict, GenericPart part)
        {
            bool success = true;
            object value;
            if (!dataDict.TryGetValue(_source, out value))
            {
                return false;
            }

            ValueHolder vh;
            if (!_convertor(value, _unit, _unitClass, out vh))
            {
                success = false;
            }

            // A failed conversion still stores the property, tagged as invalid, and Map returns
            // true. Only a missing source column returns false.
            part.Properties[_destination] = new Property(_destination, vh);
            if (!success)
            {
                part.Properties[_destination].Tag.Add("InvalidProperty", true);
            }

            return true;
        }
        /// <summary>
        /// Maps the SI value specified in the part properties to MasterDataProcessorDict.
        /// </summary>
        /// <param name="part">The one to be mapped</param>
        /// <param name="dataDict">Key value map of SI values corresponding to 1 row</param>
        /// <returns>If mapping was successful then true else false</returns>
        public override bool RevMap(GenericPart part, MasterDataProcessorDict dataDict)
        {
            var srcProp = part.Properties[_destination];
            if (srcProp == null || srcProp.ValueHolder == null)
            {
                return false;
            }

            object converted;
            // DBStrLen, when set, is passed to the reverse convertor. Null means no length is
            // supplied.
            if (!_revConvertor(srcProp.ValueHolder, _unit, _unitClass, DBStrLen, out converted))
            {
                return false;
            }

            dataDict.Add(_source, converted);
            return true;
        }
    }

    /// <summary>
    /// Represents mapping row class of creation user and creation date
    /// </summary>
    public class UserAndDateMappingRow : SimpleMappingRowBase
    {
        private readonly TableColumnKey _sourceCombined;
        private readonly TableColumnKey _sourceSingleDate;
        private readonly TableColumnKey _sourceSingleUser;

        private readonly FLEX_PROPERTY _destinationDate;
        private readonly FLEX_PROPERTY _destinationUser;

        // This is the maximum length permissible for p8 Author alias properties
        public const int P8_MAX_USER_LENGTH = 30;

        // This is the maximum length permissible for p8 created / modified date/time properties
        public const int P8_MAX_USERDATE_LENGTH = 40;

        /// <summary>
        /// Source column for single date
        /// </summary>
        public TableColumnKey SourceSingleDate
        {
            get { return _sourceSingleDate; }
        }

        /// <summary>
        /// Source column for single user
        /// </summary>
        public TableColumnKey SourceSingleUser
        {
            get { return _sourceSingleUser; }
        }

        /// <summary>
        /// Source column for combined field of single user and date
        /// </summary>
        public TableColumnKey SourceCombined
        {
            get { return _sourceCombined; }
        }

        /// <summary>
        /// Destination column for creation/modified date
        /// </summary>
        public FLEX_PROPERTY DestinationDate
        {
            get { return _destinationDate; }
        }

        /// <summary>
        /// Destination column for creator/modifier alias
        /// </summary>
        public FLEX_PROPERTY DestinationUser
        {
            get { return _destinationUser; }
        }

        /// <summary>
        /// Construtor to instantiate objects
        /// </summary>
        /// <param name="sourceCombined">Soure column for combined field of single user and date</param>
        /// <param name="sourceSingleDate">Source column for creation/modified date</param>
        /// <param name="sourceSingleUser">Source column for creator/modifier alias</param>
        /// <param name="destinationDate">Destination column for creation/modified date</param>
        /// <param name="destinationUser">Destination column for creator/modifier alias</param>
        public UserAndDateMappingRow(TableColumnKey sourceCombined,
                                     TableColumnKey sourceSingleDate,
                                     TableColumnKey sourceSingleUser,
                                     FLEX_PROPERTY destinationDate,
                                     FLEX_PROPERTY destinationUser)
            : base(new TableColumnKey(string.Empty, string.Empty), 0)
        {
            _sourceCombined = sourceCombined;
            _sourceSingleDate = sourceSingleDate;
            _sourceSingleUser = sourceSingleUser;
            _destinationDate = destinationDate;
            _destinationUser = destinationUser;
        }

        /// <summary>
        /// Maps the creation/update user with creation/update date specified in the dataDict to part property.
        /// </summary>
        /// <param name="dataDict">Key value map of unmapped data corresponding to 1 row</param>
        /// <param name="part">Mapped object</param>
        /// <returns>If mapping was successful then true else false</returns>
        public override bool Map(MasterDataProcessorDict dataDict, GenericPart part)
        {
            bool fieldOneAvailable = false;
            bool fieldTwoAvailable = false;

            #region PREFERRED STORAGE
            // Source preferred data
            if (dataDict.TryGetValue(_sourceSingleDate, out object obj) && obj != null && !(obj is DBNull))
            {
                // This is a direct cast, so the single date column must hold a DateTime. Any other
                // non-null type throws InvalidCastException.
                var date = (DateTime)obj;
                part.Properties[_destinationDate] = new Property(_destinationDate, new ValueHolder(date));
                fieldOneAvailable = true;
            }

            if (dataDict.TryGetValue(_sourceSingleUser, out object obj2) && obj2 != null && !(obj2 is DBNull))
            {
                var userAlias = obj2.ToString();
                part.Properties[_destinationUser] = new Property(_destinationUser, new ValueHolder(userAlias));
                fieldTwoAvailable = true;
            }
            // Only when both single columns are present is the combined field skipped. If only one
            // is present, the fallback below fills in just the missing one.
            if (fieldOneAvailable && fieldTwoAvailable)
            {
                return true;
            }
            #endregion

            #region FALLBACK LOGIC
            // NB: From here below we are trying to parse the combination field (userAlias/date/time)
            if (!dataDict.TryGetValue(_sourceCombined, out object obj3) || obj3 == null || obj3 is DBNull)
            {
                // Returning false here leaves any single column value that was already set on the
                // part in place.
                return false;
            }

            string srcVal = obj3.ToString();

            // At most two segments are produced, so any further '/' characters stay inside the
            // date part. Input with no '/' gives a single segment, and the whole string is then
            // tried as a date below.
            string[] combinedSegments = srcVal.Split(new[] { '/' }, 2);

            ValueHolder date1 = null;
            // The date and the alias are taken from the combined field only when the text after
            // the first '/' parses as a date. Each one is filled only if the preferred single
            // column did not already supply it.
            if (combinedSegments.Length == 2 && Utils.ParseDate(combinedSegments[1].Trim(), ref date1))
            {
                if (!fieldOneAvailable)
                {
                    part.Properties[_destinationDate] = new Property(_destinationDate, date1);
                    fieldOneAvailable = true;
                }
                if (!fieldTwoAvailable)
                {
                    part.Properties[_destinationUser] = new Property(_destinationUser, new ValueHolder(combinedSegments[0].Trim()));
                    fieldTwoAvailable = true;
                }
            }
            ValueHolder date2 = null;
            // This handles a combined field that holds only a date and no alias. The method then
            // returns without marking the user property invalid, even though the user may still be
            // unset.
            if (!fieldOneAvailable && Utils.ParseDate(srcVal, ref date2))
            {
                part.Properties[_destinationDate] = new Property(_destinationDate, date2);
                return true;
            }
            // Neither the single column nor the combined field gave a date. The current time is
            // used as a placeholder, tagged invalid, and the whole part is marked NOT_OK.
            if (!fieldOneAvailable)
            {
                part.ValidationState = PartValidationState.NOT_OK;
                part.Properties[_destinationDate] = new Property(_destinationDate, new ValueHolder(DateTime.Now));
                part.Properties[_destinationDate].Tag.Add("InvalidProperty", true);
            }
            // The user could not be resolved from either source. An empty value is stored and
            // tagged invalid, and the part is marked NOT_OK.
            if (!fieldTwoAvailable)
            {
                part.ValidationState = PartValidationState.NOT_OK;
                part.Properties[_destinationUser] = new Property(_destinationUser, new ValueHolder());
                part.Properties[_destinationUser].Tag.Add("InvalidProperty", true);
            }
            #endregion
            // This returns true even when properties were tagged invalid. Callers must check the
            // tags or ValidationState rather than the return value.
            return true;
        }

        /// <summary>
        /// Maps the creation/update user and creation/update date specified in the part properties to MasterDataProcessorDict.
        /// </summary>
        /// <param name="part">The one to be mapped</param>
        /// <param name="dataDict">
        /// Key value map of creation/update user with creation/update date 
        /// corresponding to 1 row
        /// </param>
        /// <returns>If mapping was successful then true else false</returns>
        public override bool RevMap(GenericPart part, MasterDataProcessorDict dataDict)
        {
            Property dateProp = part.Properties[_destinationDate];
            Property userProp = part.Properties[_destinationUser];
            if (dateProp?.ValueHolder == null || userProp?.ValueHolder == null)
            {
                return false;
            }

            // The date is converted twice: once to a DateTime for the single date column and once
            // to text for the combined column. A failure in either conversion, or in the user
            // conversion, adds nothing to dataDict.
            if (!Convertors.VHDateToDate(dateProp.ValueHolder, out object valDate))
            {
                return false;
            }
            if (!Convertors.VHDateToString(dateProp.ValueHolder, out object valueDateStr))
            {
                return false;
            }
            if (!Convertors.VHStringToString(userProp.ValueHolder, out object valUser))
            {
                return false;
            }

            //a.k.a [Modifier]/[Derniere modification]
            var userAlias = (string)valUser;
            var sDate = (string)valueDateStr;
            var date = (DateTime)valDate;
            // Both the single columns and the combined column are written, so a later Map can read
            // back either form.
            dataDict.Add(_sourceSingleDate, date);
            // The single-user column is capped separately at P8_MAX_USER_LENGTH (30) characters.
            // The combined column below applies its own, tighter limit that depends on the date
            // length.
            dataDict.Add(_sourceSingleUser, userAlias.Length <= P8_MAX_USER_LENGTH ? userAlias : userAlias.Substring(0, P8_MAX_USER_LENGTH));

            // When the combined text would exceed 40 characters the alias is cut to 37 - date
            // length characters. For example, a 19-character date leaves 18 alias characters,
            // giving 18 + 3 + 19 = 40. If the date string alone is longer than 37 characters, the
            // length passed to Substring is negative and the call throws.
            if (userAlias.Length + 3 + sDate.Length > P8_MAX_USERDATE_LENGTH)
            {
                // Truncate the Alias
                userAlias = userAlias.Substring(0, 37 - sDate.Length);
            }

            // The combined column holds "alias / date" with a three-character separator, so alias
            // length + 3 + date length must stay within P8_MAX_USERDATE_LENGTH (40).
            dataDict.Add(_sourceCombined, userAlias + " / " + sDate);
            return true;
        }
    }

    /// <summary>
    /// Represents mapping row class of the 3 abstract map methods in class IMapping
    /// </summary>
    public abstract class MappingRowBase : IMapping
    {
        /// <summary>
        /// Maps the value in MasterDataProcessorDict to part
        /// </summary>
        /// <param name="dataDict">Values with corresponding keys</param>
        /// <param name="part">Objects to populate values in</param>
        /// <returns>If mapping was successful then true else false</returns>
        public abstract bool Map(MasterDataProcessorDict dataDict, GenericPart part);

        /// <summary>
        /// Maps the value in part to MasterDataProcessorDict
        /// </summary>
        /// <param name="part">Object to fetch the values</param>
        /// <param name="dataDict">Key value map of data</param>
        /// <returns></returns>
        public abstract bool RevMap(GenericPart part, MasterDataProcessorDict dataDict);

        /// <summary>
        /// Constructor to check class implements methods
        /// </summary>
        protected MappingRowBase()
        {
        }

        protected static Hpd Hpd => TableList.HpdCpm;     // For reference

        protected static Cpm Cpm => TableList.Cpm;
    }

    /// <summary>
    /// Represents mapping row class of property
    /// </summary>
    public class PropertyMappingRow : MappingRowBase
    {
        protected readonly FLEX_PROPERTY _flexProperty;

        /// <summary>
        /// Constructor to get the source flex property
        /// </summary>
        /// <param name="flexProperty">Source flex property</param>
        public PropertyMappingRow(FLEX_PROPERTY flexProperty)
        {
            _flexProperty = flexProperty;
        }

        /// <summary>
        /// Maps the property specified in the dataDict to part property.
        /// </summary>
        /// <param name="dataDict">Key value map of unmapped data corresponding to 1 row</param>
        /// <param name="part">Mapped object</param>
        /// <returns>If mapping was successful then true else false</returns>
        public override bool Map(MasterDataProcessorDict dataDict, GenericPart part)
        {
            if (!dataDict.TryGetValue(new PropertyKey(_flexProperty), out object value))
            {
                // A missing key counts as success, because the property is optional in the data. A
                // value that is present but is not a ValueHolder fails.
                return true;
            }

            if (!(value is ValueHolder vh))
            {
                return false;
            }

            var property = new Property(_flexProperty, vh);
            // Enum-typed properties need their string value built from the numeric value before
            // use.
            if (property.IsEnumType)
            {
                property.SetUpStrVal();
            }

            part.Properties[_flexProperty] = property;
            return true;
        }

        /// <summary>
        /// Maps the property specified in the part to MasterDataProcessorDict.
        /// </summary>
        /// <param name="part">The one to be mapped</param>
        /// <param name="dataDict">Key value map of property corresponding to 1 row</param>
        /// <returns>If mapping was successful then true else false</returns>
        public override bool RevMap(GenericPart part, MasterDataProcessorDict dataDict)
        {
            var srcProp = part.Properties[_flexProperty];
            if (srcProp == null || srcProp.ValueHolder == null)
            {
                return false;
            }

            dataDict.Add(new PropertyKey(_flexProperty), srcProp.ValueHolder);
            return true;
        }
    }

    /// <summary>
    /// Represents mapping row class of table column key and flex property
    /// </summary>
    public abstract class SimpleMappingRowBase : MappingRowBase
    {
        protected readonly TableColumnKey _source;
        protected readonly FLEX_PROPERTY _destination;

        /// <summary>
        /// Constructor to instantiate object with source and destination strings
        /// </summary>
        /// <param name="source">Table column key</param>
        /// <param name="destination">Flex property</param>
        protected SimpleMappingRowBase(TableColumnKey source, FLEX_PROPERTY destination)
        {
            _source = source;
            _destination = destination;
        }

        internal TableColumnKey Source { get { return _source; } }
        internal FLEX_PROPERTY Destination { get { return _destination; } }
    }

    /// <summary>
    /// Represents mapping row class of string
    /// </summary>
    public class SimpleStringMappingRow : SimpleMappingRow
    {
        /// <summary>
        /// Constructor to instantiate the convertor and reverse convertor for the simple string row
        /// </summary>
        /// <param name="source">Table column key</param>
        /// <param name="destination">Flex property</param>
        public SimpleStringMappingRow(TableColumnKey source, FLEX_PROPERTY destination)
            : base(source, destination, Convertors.StringToVHString, Convertors.VHStringToString)
        {
        }
    }

    /// <summary>
    /// This class mapping of wire colors 
    /// </summary>
    public class WireColorMappingRow : FuncTemplateMappingRowBase
    {
        /// <summary>
        /// Constructor to instantiate object primarily intialising _color and _stripColor with nulls
        /// </summary>
        public WireColorMappingRow() :
            base(FuncTemplateRowTypes.FuncTemplateWire, 
                Cpm.FunctionTemplate.ConnectionDesignation, new FuncTemplateRowDef(FuncDefCategory.WIRING, FuncDefGroup.CONNECTED, FuncDefId.WIRE))
        {
            _color = FLEX_PROPERTY.COLOR;
            _stripColor = FLEX_PROPERTY.STRIP_COLOR;

        }

        private readonly FLEX_PROPERTY _color;
        private readonly FLEX_PROPERTY _stripColor;

        /// <summary>
        /// Fills the one part in the data to part object.
        /// </summary>
        /// <param name="part">The object to be filled</param>
        /// <param name="dataDict">Key value map of unmapped data corresponding to 1 row</param>
        /// <param name="data">Value to be filled in</param>
        /// <returns>If fill was successful then true else false</returns>
        public override bool FillGenericPart(GenericPart part, MasterDataProcessorDict dataDict, object data)
        {
            if (data is DBNull)
            {
                return true;
            }

            if (!(data is string colorWithStripColor))
            {
                return false;
            }

            if (colorWithStripColor.IsNullOrWhiteSpace())
            {
                return true;
            }

            colorWithStripColor = colorWithStripColor.Trim();

            FlexColor? color = null;
            FlexColor? stripColor = null;

            // Text before the first '#' is a colour code. Text after it is an optional 8-digit hex
            // strip colour. RemoveEmptyEntries means that for input such as "#AABBCCDD" the hex
            // value becomes the first part.
            string[] firstSplitResult = colorWithStripColor.Split(new[]{'#'}, 2, StringSplitOptions.RemoveEmptyEntries);
            var firstPart = (firstSplitResult.Length > 0) ? firstSplitResult[0] : "";

            // The length selects the format: 2 = colour code, 4 = colour code plus strip code, 8 =
            // hex colour, 10 = hex colour plus strip code. Any other length leaves the main colour
            // unset.
            if (firstPart.Length == 2)
            {
                color = FlexColor.ParseColorCode(firstPart.ToUpper());

            }
            else if (firstPart.Length == 4)
            {
                color = FlexColor.ParseColorCode(firstPart.Substring(0, 2).ToUpper());
                stripColor = FlexColor.ParseColorCode(firstPart.Substring(2).ToUpper());

            }
            else if (firstPart.Length == 8)
            {
                if (IsColorInHex(firstPart))
                {
                    color = FlexColor.ParseHexStr(firstPart);

                }
            }
            else if (firstPart.Length == 10)
            {
                var colorHex = firstPart.Substring(0, 8);
                var stripColorCode = firstPart.Substring(8);

                if (IsColorInHex(colorHex))
                {
                    color = FlexColor.ParseHexStr(colorHex);
                }

                stripColor = FlexColor.ParseColorCode(stripColorCode.ToUpper());
            }

            // An explicit hex strip colour after '#' overrides any strip code found in the first
            // part.
            if (firstSplitResult.Length == 2 && IsColorInHex(firstSplitResult[1]))
            {
                stripColor = FlexColor.ParseHexStr(firstSplitResult[1]);
            }

            // Properties are only set for colours that parsed, so any existing values stay in
            // place for the parts that did not.
            if (color.HasValue)
            {
                part.Properties[_color] = new Property(_color, new ValueHolder(color.Value));
            }

            if (stripColor.HasValue)
            {
                part.Properties[_stripColor] = new Property(_stripColor, new ValueHolder(stripColor.Value));
            }

            return true;
        }

        /// <summary>
        /// Gets the data for func template from the one part object
        /// </summary>
        /// <param name="part">The object to get data for function template</param>
        /// <param name="data">Value to be filled for object</param>
        /// <returns>If data fetch was successful then true else false</returns>
        public override bool GetDataForFuncTemplate(GenericPart part, out object data)
        {
            data = null;
            var color = part.Properties[_color];
            var stripColor = part.Properties[_stripColor];
            if (color == null || stripColor == null || color.ValueHolder == null || stripColor.ValueHolder == null)
            {
                return false;
            }

            var str = GetColorStr((FlexColor)color);
            // The strip colour is appended only when its alpha is non-zero, which means a
            // transparent strip is written as the main colour alone.
            if (((FlexColor)stripColor).A255() != 0) str += GetColorStr((FlexColor)stripColor);

            data = str;
            return true;
        }

        private bool IsColorInHex(string hexColor)
        {
            // The pattern accepts exactly 8 hex digits in either case.
            var regex = new Regex("^[0-9a-f]{8}$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            return regex.IsMatch(hexColor);
        }

        private string GetColorStr(FlexColor color)
        {
            string colorStr;
            // Known colours are written as their code. Others are written as "#" followed by hex,
            // which FillGenericPart reads back through the '#' split.
            if (!FlexColor.TryGetColorCode(color, out colorStr))
            {
                colorStr = "#" + color.ToHex();
            }

            return colorStr;
        }
    }

    /// <summary>
    /// This class mapping of wire cross section 
    /// </summary>
    public class WireCrossSecMappingRow : FuncTemplateMappingRowBase
    {
        /// <summary>
        /// Constructor to instantiate object primarily intialising _coreDiameterProp with nulls and _DBLength
        /// </summary>
        public WireCrossSecMappingRow() :
            base(FuncTemplateRowTypes.FuncTemplateWire,
                Cpm.FunctionTemplate.TerminalNumber,
                new FuncTemplateRowDef(FuncDefCategory.WIRING, FuncDefGroup.CONNECTED, FuncDefId.WIRE))
        {
            _DBLength = 30;
        }

        private const FLEX_PROPERTY _coreDiameterProp = FLEX_PROPERTY.CORE_DIAMETER;
        private readonly int _DBLength;

        /// <summary>
        /// Fills the one part in the data to part object.
        /// </summary>
        /// <param name="part">The object to be filled</param>
        /// <param name="dataDict">Key value map of unmapped data corresponding to 1 row</param>
        /// <param name="data">Value to be filled in</param>
        /// <returns>If fill was successful then true else false</returns>
        public override bool FillGenericPart(GenericPart part, MasterDataProcessorDict dataDict, object data)
        {
            if (data is DBNull)
            {
                return true;
            }

            if (!(data is string strVal))
            {
                return false;
            }

            if (strVal.IsNullOrWhiteSpace())
            {
                return true;
            }

            // A missing or non-short unit value falls back to 1. The indexer still requires the
            // key to be present in dataDict.
            int unit = dataDict[Cpm.Variant.WireCrossSectionUnit].SafeCastValue<short>() ?? 1;
            CpmWireUnitSettings settings = new CpmWireUnitSettings
            {
                IsCrosssection = FuncTemplateWireDimensionSolver.IsCrosssectionUnit(unit, out string unitFromCpm, out int unitFromCpmMappedToHpdUnit),
                UnitFromCpm = unitFromCpm,
                UnitFromCpmMappedToHpdUnit = unitFromCpmMappedToHpdUnit
            };

            bool success = FuncTemplateWireDimensionSolver.ParseCrosssectionDiameter(strVal, settings, out _, out ValueHolder vh, out FuncTemplateWireDimensionSolver.TypeOfWireDimension type);
            // A parsed unit that the platform does not support is relabelled as mm² and its string
            // value is rebuilt. The numeric value is not rescaled.
            if (success && !FuncTemplateWireDimensionSolver.IsCrossSectionUnitSupportedInPlatform((UNIT)vh.UNIT, out int hpdUnitInput))
            {
                vh.UNIT = (int)UNIT.U_MM2;
                vh.ConvertToStrVal(UNIT_CLASS.UC_WIRE_CROSS_SECTION);
            }

            part.Properties[_coreDiameterProp] = new Property(_coreDiameterProp, vh);
            part.Properties[_coreDiameterProp].SetUpStrVal();

            // On a parse failure the raw input text is kept as the string value, so the user sees
            // what was read, and the property is tagged invalid.
            if (!success)
            {
                vh.StrVal = strVal;
                part.Properties[_coreDiameterProp].Tag.Add("InvalidProperty", true);
            }

            return true;
        }

        /// <summary>
        /// Gets the data for func template from the one part object
        /// </summary>
        /// <param name="part">The object to get data for function template</param>
        /// <param name="data">Value to be filled for object</param>
        /// <returns>If data fetch was successful then true else false</returns>
        public override bool GetDataForFuncTemplate(GenericPart part, out object data)
        {
            data = null;
            var coreDiameterProp = part.Properties[FLEX_PROPERTY.CORE_DIAMETER];
            if (coreDiameterProp == null || coreDiameterProp.ValueHolder == null)
            {
                return false;
            }

            // Units that the platform does not support are flagged so the string conversion can
            // use its handling for values below square units.
            var smallerThanSquare = !FuncTemplateWireDimensionSolver.IsCrossSectionUnitSupportedInPlatform((UNIT)coreDiameterProp.ValueHolder.UNIT, out var _);

            if (!Convertors.VHDoubleToString(coreDiameterProp.ValueHolder, UNIT_CLASS.UC_WIRE_CROSS_SECTION, _DBLength, out data, smallerThanSquare))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps the property specified in the part to MasterDataProcessorDict.
        /// </summary>
        /// <param name="part">The one to be mapped</param>
        /// <param name="dataDict">Key value map of property corresponding to 1 row</param>
        /// <returns>If mapping was successful then true else false</returns>
        public override bool RevMap(GenericPart part, MasterDataProcessorDict dataDict)
        {
            // The cross-section unit is written back only when the base reverse map succeeded and
            // the unit is supported. The method returns true either way.
            if (base.RevMap(part, dataDict) && 
                FuncTemplateWireDimensionSolver.IsCrossSectionUnitSupportedInPlatform((UNIT)part.Properties[_coreDiameterProp].ValueHolder.UNIT, out var hpdUnitOutput))
            {
                dataDict[Cpm.Variant.WireCrossSectionUnit] = hpdUnitOutput;
            }

            return true;
        }
    }
}
