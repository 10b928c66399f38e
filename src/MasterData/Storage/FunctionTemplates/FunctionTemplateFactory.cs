/*
 * Chooses the storage-logic object that reads and writes function templates for a function
 * definition, based on its category. A null definition gets a plain connector logic. A category
 * missing from FuncTemplatePinBaseEntity is reported through RedPillMod.Fail, and the switch still
 * runs if that call returns. Related categories share one logic type; for example, every switch,
 * sensor and push-button category gets StorageLogicForSensorSwitchAndPushButton. Every constructor
 * taking a flag receives false.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.PlatformCore.FunctionDefinitions;
using QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.FunctionTemplates
{
    public static class FunctionTemplateFactory
    {
        public static StorageLogicForConnector GetFunctionTemplateUpdater(FunctionDefinition fd)
        {
            if (fd == null)
                return new StorageLogicForConnector(false);

            // The integer Category is cast to the enum without a range check, so an undefined
            // value falls to the default branch.
            var category = (FuncDefCategory)fd.Category;
            if (!PlatformCore.FuncTemplateRowTypes.FuncTemplatePinBaseEntity.ContainsKey(category))
                RedPillMod.Fail("dev.reviewer", "Wooooohooooo, pin based function definition is required here. ");
            switch (category)
            {
                case FuncDefCategory.Connector:
                case FuncDefCategory.Connector_Cavity:
                    return new StorageLogicForConnector(false);
                case FuncDefCategory.Splice:
                    return new StorageLogicForSplice();
                case FuncDefCategory.Housing:
                    return new StorageLogicForSimpleComponent(CategoryType.Housing);
                case FuncDefCategory.ComponentCompress:
                    return new StorageLogicForSimpleComponent(CategoryType.CompressPart);
                case FuncDefCategory.ComponentCompress_Special:
                    return new StorageLogicForSimpleComponent(CategoryType.CompressPartSpecial);
                // Fuse uses the shared simple-component logic tagged with CategoryType.Fuse, the
                // same path as Housing and the compress parts.
                case FuncDefCategory.Fuse:
                    return new StorageLogicForSimpleComponent(CategoryType.Fuse);
                case FuncDefCategory.Terminal:
                    return new StorageLogicForTerminal(false);
                case FuncDefCategory.PLC:
                case FuncDefCategory.PLC_Contact:
                    return new StorageLogicForPlc(false);
                case FuncDefCategory.SwitchSensor:
                case FuncDefCategory.SwitchAuxiliaryContact:
                case FuncDefCategory.SwitchMainContact:
                case FuncDefCategory.SwitchPotentiometer:
                case FuncDefCategory.SwitchResistor:
                case FuncDefCategory.SwitchSelector:
                case FuncDefCategory.PushButton:
                    return new StorageLogicForSensorSwitchAndPushButton(false);
                case FuncDefCategory.RelayContactor:
                case FuncDefCategory.RelayContactor_MasterDone:
                case FuncDefCategory.RelayContactor_ParallelCoils:
                case FuncDefCategory.RelayContactor_SeparateCoils:
                case FuncDefCategory.RelayContactor_SeriesCoils:
                    return new StorageLogicForRelayContactor(false);
                case FuncDefCategory.SignalDevice:
                case FuncDefCategory.SignalDevice_Buzzer:
                case FuncDefCategory.SignalDevice_Bell:
                case FuncDefCategory.SignalDevice_Horn:
                case FuncDefCategory.SignalDevice_Siren:
                    return new StorageLogicForSignalDevice(false);
                case FuncDefCategory.Motor:
                    return new StorageLogicForMotors(false);
                // An unmatched category is reported, and the caller receives null if the report
                // returns.
                default:
                    RedPillMod.Fail("dev.reviewer", "Unknown Function definition category passed to FunctionTemplateFactory.");
                    return null;
            }
        }
    }
}
