/*
 * Builds ordered lists of property validators for different part types and runs them against a
 * GenericPart. Each validation class appends to one shared rule list in its constructor. Base
 * constructors run first, so ancestor rules come before the derived class's rules, and Validate
 * reports failures in that order. The ManufacturingValidation flag decides which cost and length
 * rules a part type receives. Validate collects every failure the rules report and, for most
 * properties, marks the failing property once by storing its current display text as its string
 * value and tagging it as invalid.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Boms.Validation;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Validation.Validators;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUADATO.Harness.StdProviders.MasterData.Validation
{
    public abstract class ValidationBase
    {
        #region Fields
        /// <summary>
        /// Ordered rule list shared by the whole constructor chain. The field is readonly, so
        /// subclasses only append to the list built in the base constructor and never replace it.
        /// </summary>
        protected readonly List<IValidator> _validationRules;
        /// <summary>
        /// Returns the live list instance, not a copy, so rules a caller adds or removes here take
        /// effect on later Validate calls.
        /// </summary>
        public List<IValidator> ValidationRules => _validationRules;
        #endregion Fields

        #region Constructors
        protected ValidationBase()
        {
            // Created here, before any derived constructor body runs, so every subclass
            // constructor can append to it straight away.
            _validationRules = new List<IValidator>();
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Runs every rule in list order. A rule returns null to pass, or a tuple of the failing
        /// property and its reason. The result is empty when there are no rules or all of them
        /// pass. Each failing rule adds its own entry, so a property checked by two rules can
        /// appear twice.
        /// </summary>
        public virtual List<Tuple<FLEX_PROPERTY, FailureReason>> Validate(GenericPart part)
        {
            List<Tuple<FLEX_PROPERTY, FailureReason>> res = new List<Tuple<FLEX_PROPERTY, FailureReason>>();
            foreach (IValidator validator in _validationRules)
            {
                Tuple<FLEX_PROPERTY, FailureReason> r = validator.Validate(part);
                if (r != null)
                {
                    // Failures on PN_committed_int and PN_change are still returned, but the
                    // property itself is left unmarked.
                    if (r.Item1 != FLEX_PROPERTY.PN_committed_int &&
                        r.Item1 != FLEX_PROPERTY.PN_change)
                    {
                        // The lookup can yield null. The failure is then still reported, just
                        // without marking a property.
                        Property prop = part.Properties[r.Item1];
                        // Expects the property's Tag to hold a Dictionary<string, object>. Once
                        // the marker key is present, repeated Validate calls keep the string that
                        // was stored the first time.
                        if (prop != null && !((Dictionary<string, object>)prop.Tag).ContainsKey("InvalidProperty")) //prevent from setting value again
                        {
                            prop.ValueHolder.StrVal = prop.ValueString(); //set not validated value as string to prevent conversion from FlexValue to Svalue (setting root/raw value).
                            ((Dictionary<string, object>)prop.Tag).Add("InvalidProperty", true);
                        }
                    }
                    // Added whether or not the property was found or already marked.
                    res.Add(r);
                }
            }
            return res;
        }
        #endregion Methods
    }

    /// <summary>
    /// Passes true to the manufacturing base, which selects the supply-unit length and
    /// per-supply-unit price rules.
    /// </summary>
    public class WireValidation : ManufacturingValidation
    {
        #region Constructors
        public WireValidation() : base(true)
        {
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_FW_Diameter_Max)
            {
                NotEmpty = true,
                AllowedNumbers = AllowedNumbers.Positive,
                UnitClass = UNIT_CLASS.UC_DIAMETER,
                ValidationRule = (gp) =>
                {

                    // The ValidationRule lambda receives the whole part, so it can check the
                    // maximum diameter against the minimum cross section.
                    Property p = gp.Properties[FLEX_PROPERTY.Sp_FW_Diameter_Max];
                    Property p2 = gp.Properties[FLEX_PROPERTY.Sp_FW_CrossSection_Min];

                    //invalid if one of the properties are missing
                    if (p == null || p2 == null)
                    {
                        // A missing cross-section property makes the diameter rule fail, even when
                        // the diameter itself is filled in and positive.
                        return false;
                    }
                    else
                    {
                        double pValue;
                        // The out value is discarded. Only the boolean returned by
                        // Wire.CheckOuterDiameterVSCoreSize decides the outcome.
                        bool isValid = Wire.CheckOuterDiameterVSCoreSize(p.ValueHolder.NumVal, p2.ValueHolder.NumVal, out pValue);
                        return isValid;
                    }
                }
            }
            );

            _validationRules.Add(new BooleanPropValidator(FLEX_PROPERTY.Sp_FW_RangeProperty) { NotEmpty = true });

            // The maximum cross section may be zero and has no NotEmpty, unlike the minimum below,
            // which must be filled in and strictly positive.
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_FW_CrossSection_max)
            {
                AllowedNumbers = AllowedNumbers.PositiveWithZero
            });

            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_FW_CrossSection_Min)
            {
                NotEmpty = true,
                AllowedNumbers = AllowedNumbers.Positive,
                UnitClass = UNIT_CLASS.UC_AREA,
            });

            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_FW_Resistance_PerMeter)
            {
                UnitClass = UNIT_CLASS.UC_RESISTANCE_PER_LENGTH
            });

            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_FW_ShielDiameter_Max)
            {
                AllowedNumbers = AllowedNumbers.PositiveWithZero,
                UnitClass = UNIT_CLASS.UC_DIAMETER_SMALL,
            });

            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_FW_Shield_Admissible_Resistance_PerMeter)
            {
                UnitClass = UNIT_CLASS.UC_RESISTANCE_PER_LENGTH_SMALL
            });

            // A plain PropertyValidator with no number, unit or emptiness options set.
            _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.Sp_FW_ShieldType));
            _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.Sp_FW_CableConstruction));
            _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.Sp_FW_ProtectionType));
            // The main colour is required. The colour pattern on the next line is optional.
            _validationRules.Add(new ColorPropValidator(FLEX_PROPERTY.Sp_FW_Color) { NotEmpty = true });
            _validationRules.Add(new ColorPropValidator(FLEX_PROPERTY.Sp_FW_ColorPattern));
            _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.Sp_FW_SincetyOfCore));
        }
        #endregion Constructors
    }

    /// <summary>
    /// Passes true to the manufacturing base. ShrinkTubeValidation and LoomValidation inherit this
    /// choice.
    /// </summary>
    public class SurfProtectionValidation : ManufacturingValidation
    {
        public SurfProtectionValidation() : base(true)
        {
            _validationRules.Add(new ColorPropValidator(FLEX_PROPERTY.Sp_FW_Color) { NotEmpty = true });
            _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.Sp_FW_Course));
            _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.Sp_FW_MinimumBendRadius));
        }
    }

    /// <summary>
    /// The implicit call to SurfProtectionValidation's constructor means common, manufacturing and
    /// surface-protection rules all precede the three rules added here.
    /// </summary>
    public class ShrinkTubeValidation : SurfProtectionValidation
    {
        public ShrinkTubeValidation()
        {
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_IS_InnerDiameter)
            {
                NotEmpty = true,
                AllowedNumbers = AllowedNumbers.Positive,
                UnitClass = UNIT_CLASS.UC_DIAMETER_SMALL,
                ValidationRule = (gp) =>
                {
                    //invalid if one of the properties are missing
                    Property propID = gp.Properties[FLEX_PROPERTY.Sp_IS_InnerDiameter];
                    // The inner diameter is compared against the wire diameter, so both properties
                    // must exist.
                    Property propWD = gp.Properties[FLEX_PROPERTY.Sp_IS_WireDiameter];
                    // Example: inner diameter 5 with wire diameter 4 passes, equal values pass,
                    // and wire diameter 6 fails.
                    if (propID == null || propWD == null)
                        return false;
                    //valid if wire diameter is less or equal to inner diameter
                    return propWD.ValueHolder.NumVal <= propID.ValueHolder.NumVal;
                }
            } );
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_IS_WireDiameter) { NotEmpty = true, AllowedNumbers = AllowedNumbers.Positive, UnitClass = UNIT_CLASS.UC_DIAMETER_SMALL });
            // The shrinking ratio must be filled in and lie within the -100 to 100 range. Unlike
            // the diameters, negative values are allowed.
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_IS_ShrinkingRatio) { NotEmpty = true, Range = new MathLib.Range<double>(-100, 100), UnitClass = UNIT_CLASS.UC_SHRINKING_RATIO });
        }
    }

    /// <summary>
    /// Passes false, so ties get the delivery-unit price and conductor-length rules instead of the
    /// supply-unit ones.
    /// </summary>
    public class TieValidation : ManufacturingValidation
    {
        public TieValidation() : base(false)
        {
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_CT_Width) { NotEmpty = true, AllowedNumbers = AllowedNumbers.Positive, UnitClass = UNIT_CLASS.UC_LENGTH_SMALL });
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_CT_length_projection) { NotEmpty = true, AllowedNumbers = AllowedNumbers.Positive, UnitClass = UNIT_CLASS.UC_LENGTH_SMALL });
            _validationRules.Add(new ColorPropValidator(FLEX_PROPERTY.Sp_CT_Color) { NotEmpty = true });
        }
    }

    /// <summary>
    /// Adds a required SpliceType enum value and an optional, non-negative maximum cross section to
    /// the rules set up by its base class.
    /// </summary>
    public class SpliceValidation : SpecialComponentValidation
    {
        public SpliceValidation()
        {
            _validationRules.Add(new EnumPropValidator<SpliceType>(FLEX_PROPERTY.Sp_MT_Type) { NotEmpty = true });
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_MT_Cross_Section_max) { AllowedNumbers = AllowedNumbers.PositiveWithZero, UnitClass = UNIT_CLASS.UC_AREA });
        }
    }

    /// <summary>
    /// Passes false to the manufacturing base. The cross-section rules below depend on the
    /// Sp_WT_RangeProperty flag.
    /// </summary>
    public class WireTerminalValidation : ManufacturingValidation
    {
        public WireTerminalValidation() : base(false)
        {
            _validationRules.Add(new EnumPropValidator<Gender>(FLEX_PROPERTY.Sp_WT_Gender) { NotEmpty = true });
            _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.Sp_WT_BUILDING_METHOD));
            _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.Sp_WT_Detection));

            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_WT_PullForceTerminal) { AllowedNumbers = AllowedNumbers.PositiveWithZero, UnitClass = UNIT_CLASS.UC_FORCE });

            _validationRules.Add(new BooleanPropValidator(FLEX_PROPERTY.Sp_WT_RangeProperty) { NotEmpty = true });

            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_WT_Cross_Section_min)
            {
                NotEmpty = true,
                AllowedNumbers = AllowedNumbers.Positive,
                UnitClass= UNIT_CLASS.UC_CROSS_SECTION,
                ValidationRule= (gp) =>
                {
                    Property flagProp = gp.Properties[FLEX_PROPERTY.Sp_WT_RangeProperty];
                    Property outerDiameterProp = gp.Properties[FLEX_PROPERTY.Sp_WT_Cross_Section_max];
                    Property coreSizeProp = gp.Properties[FLEX_PROPERTY.Sp_WT_Cross_Section_min];

                    // All three properties must exist, or the minimum cross section fails
                    // regardless of its value.
                    if (flagProp == null || outerDiameterProp == null || coreSizeProp == null)
                        return false;

                    // isValid is never changed, so reaching the end of the lambda means the check
                    // passed.
                    bool isValid = true;
                    // Uses the explicit bool conversion of the range flag property. When the flag
                    // is false, no comparison is made and the rule passes.
                    if ((bool)flagProp)
                    {
                        // The value held in Sp_WT_Cross_Section_max is converted with
                        // Wire.ConvertDiameterToCoreSize. Example: if that yields 2.5 and the
                        // minimum is 3, the rule fails here.
                        double coreSize = Wire.ConvertDiameterToCoreSize(outerDiameterProp.ValueHolder.NumVal);
                        if (coreSizeProp.ValueHolder.NumVal > coreSize)
                        {
                            return false;
                        }
                        // The same comparison is repeated on the lower bounds (NumVal_Lower), so
                        // both ends of a range must fit.
                        coreSize = Wire.ConvertDiameterToCoreSize(outerDiameterProp.ValueHolder.NumVal_Lower);
                        if (coreSizeProp.ValueHolder.NumVal_Lower > coreSize)
                        {
                            return false;
                        }
                    }
                    return isValid;
                }
            });
            // Not marked NotEmpty. Whether an empty maximum is allowed is decided by the lambda,
            // depending on the range flag.
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_WT_Cross_Section_max)
            {
                AllowedNumbers = AllowedNumbers.Positive,
                UnitClass = UNIT_CLASS.UC_DIAMETER_SMALL,
                ValidationRule = (gp) =>
                {
                    Property flagProp = gp.Properties[FLEX_PROPERTY.Sp_WT_RangeProperty];
                    Property prop = gp.Properties[FLEX_PROPERTY.Sp_WT_Cross_Section_max];
                    if (flagProp == null || prop == null)
                        return false;

                    // An empty maximum fails only when the range flag is set. Otherwise an empty
                    // maximum passes this rule.
                    if ((bool)flagProp && prop.ValueHolder.IsStrValEmpty())
                    {
                        return false;
                    }
                    return true;
                }
            });
            // A second validator on the range flag. A failing flag therefore appears twice in
            // Validate's result.
            _validationRules.Add(new BooleanPropValidator(FLEX_PROPERTY.Sp_WT_RangeProperty) { NotEmpty = true });
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_WT_Max_Wire_Diameter) { AllowedNumbers = AllowedNumbers.PositiveWithZero, UnitClass = UNIT_CLASS.UC_DIAMETER_SMALL });
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_WT_Min_Wire_Diameter) { AllowedNumbers = AllowedNumbers.PositiveWithZero, UnitClass = UNIT_CLASS.UC_DIAMETER_SMALL });
        }
    }

    public class ManufacturingValidation : CommonValidation
    {
        #region Constructors
        /// <summary>
        /// isCountableInUnits picks one of two rule pairs: supply-unit length and price when true,
        /// delivery-unit price and conductor length when false.
        /// </summary>
        public ManufacturingValidation(bool isCountableInUnits)
        {
            // Added first in every manufacturing type, so it precedes all type-specific rules.
            _validationRules.Add(new BooleanPropValidator(FLEX_PROPERTY.Sp_FW_CountableInUnits) { NotEmpty = true }); //valid always be filled in.

            if (isCountableInUnits)
            {
                _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_FW_SupplyUnitLength) { AllowedNumbers = AllowedNumbers.PositiveWithZero, UnitClass = UNIT_CLASS.UC_COST_METER });
                _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_FW_LeadMaterialPricePerSupplyUnitQty) { AllowedNumbers = AllowedNumbers.PositiveWithZero, UnitClass = UNIT_CLASS.UC_COST_UNIT });
            }
            else
            {
                _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_FW_LeadMaterialPricePerDeliveryUnitQty) { AllowedNumbers = AllowedNumbers.PositiveWithZero, UnitClass = UNIT_CLASS.UC_COST_METER });
                _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_FW_ConductorLength) { AllowedNumbers = AllowedNumbers.PositiveWithZero, UnitClass = UNIT_CLASS.UC_WEIGHT });
            }

            // Rules from here on apply whichever value the flag has.
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_structure_LeadRequired) { AllowedNumbers = AllowedNumbers.PositiveWithZero, UnitClass = UNIT_CLASS.UC_LENGTH_SMALL });
            // Marked as a range property with a density unit, and no sign restriction.
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_FW_SpecificConductorMass) { IsRangeProperty = true, UnitClass = UNIT_CLASS.UC_DENSITY });
            _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.Sp_FW_WireType));
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_FW_LeadMaterial_AdditionalCosts) { AllowedNumbers = AllowedNumbers.PositiveWithZero });
        }
        #endregion Constructors
    }

    /// <summary>
    /// Both the diameter and the cross section must be filled in and strictly positive. These rules
    /// follow those of its base class.
    /// </summary>
    public class RibbonCableValidation : CableBaseValidation
    {
        #region Constructors
        public RibbonCableValidation()
        {
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_FW_Diameter_Max) { NotEmpty = true, AllowedNumbers = AllowedNumbers.Positive, UnitClass = UNIT_CLASS.UC_DIAMETER_SMALL });
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_FW_Cross_Section) { NotEmpty = true, AllowedNumbers = AllowedNumbers.Positive, UnitClass = UNIT_CLASS.UC_AREA });
        }
        #endregion Constructors
    }

    /// <summary>
    /// Passes false. The inner and outer diameters here may be empty or zero, unlike in
    /// ShrinkTubeValidation and LoomValidation.
    /// </summary>
    public class PinBaseValidation : ManufacturingValidation
    {
        #region Constructors
        public PinBaseValidation() : base(false)
        {
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_IS_InnerDiameter) { AllowedNumbers = AllowedNumbers.PositiveWithZero, UnitClass = UNIT_CLASS.UC_DIAMETER });
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_IS_OuterDiameter) { AllowedNumbers = AllowedNumbers.PositiveWithZero, UnitClass = UNIT_CLASS.UC_DIAMETER });

            _validationRules.Add(new PropertyValidator(FLEX_PROPERTY.Sp_IS_ColorNumber));
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_BS_Duration) { AllowedNumbers = AllowedNumbers.PositiveWithZero, UnitClass = UNIT_CLASS.UC_DIAMETER });
            // Optional enum check against ConnectorOptions, without NotEmpty.
            _validationRules.Add(new EnumPropValidator<ConnectorOptions>(FLEX_PROPERTY.Sp_PIN_Connection_Option));
        }
        #endregion Constructors
    }

    /// <summary>
    /// Inherits the surface-protection rules and the manufacturing rules built with true.
    /// </summary>
    public class LoomValidation : SurfProtectionValidation
    {
        #region Constructors
        public LoomValidation()
        {
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_IS_Width) { AllowedNumbers = AllowedNumbers.PositiveWithZero, UnitClass = UNIT_CLASS.UC_DIAMETER_SMALL });
            // The inner diameter is required and strictly positive here, whereas the width above
            // may be empty or zero.
            _validationRules.Add(new NumericPropValidator(FLEX_PROPERTY.Sp_IS_InnerDiameter) { NotEmpty=true, AllowedNumbers = AllowedNumbers.Positive, UnitClass = UNIT_CLASS.UC_DIAMETER_SMALL });
        }
        #endregion Constructors
    }



}
