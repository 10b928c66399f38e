// Stand-in for the host's enums the master-data library uses (product groups, part types, function definitions, units, link and validation states); names spelled two ways share one value.
namespace QUADATO.Harness.PlatformCore.Enums
{
    public enum ProductTopGroups { Und = 0, Electric = 1, Harness = 2, Kabels = 3 }
    public enum ProductGroups { Und = 0, ElecContact = 1, Coax_KabelStil = 2, Litze = 3, Spleiss = 4, Gerätetechnik = 5, Verbindungstechnik = 6, Kontaktierung = 7, Fixiermittel = 8, Schlauch_Isolierschlauch = 9, Dichtung = 10, Netzwerk_Stromeinspeisung = 11, Microelektronik = 12, Kondensator = 13, Widerstand = 14, Bracket = 15, Clip = 16, DoorProtection = 17, FoamSponge = 18, Kleber_Compound = 19, KeyKeyway = 20, Extruder = 21, Title_Schild_Label = 22, WireCircuit = 23, Default = 24, progmotorsgenerators = 25, cmpplcs = 26 }
    public enum ProductSubGroups { Und = 0, Plug = 1, RibonCable = 2, Untypisiert = 3, Aderendhülse = 4, Kabelschuh = 5, Quetschverbinder = 6, Lötverbinder = 7, Kabelbinder = 8, Klebeband = 9, Wellrohr = 10, Schrumpfschlauch = 11, Isolierschlauch = 12, Gewebeschlauch = 13, Einzeladerdichtung = 14, Blindstopfen = 15, Tülle = 16, Mattendichtung = 17, Gehäusedichtung = 18, Kappe = 19, Dichtring = 20, Sicherung = 21, Konfektionszentrum = 22, LokalerUntergruppenNamenWird_1017_zugeordnet = 23, Attachement = 24, PlugInClip = 25, EdgeClip = 26, TieClip = 27, ScrewClip = 28, Plastic = 29, Rubber = 30, Primer = 31, Resin = 32, Other = 33, Sealant = 34, Paste = 35, Tape = 36, Adhesive = 37, CoverCap = 38, Cap = 39, Boot = 40, Nozzle = 41, Sleeve = 42, Grommet = 43, Buchse = 44, Stift = 45, Kupplung = 46, Einbaustecker = 47, Steckdose = 48, Adapter = 49, Gehäuse = 50, Zubehör = 51, Special = 52, RibbonCable_drawing = 53, Connection = 54 }
    public enum PlatformPartType { None = 0, Part = 1, Unspecified = 2, Harness = 3, CMPROVE = 4, Connector = 5, INVALID = 6, ACCESSORYLIST = 7, ADDRESS = 8, AccessoryList = ACCESSORYLIST, Accessory_List = ACCESSORYLIST }
    public enum FuncDefCategory { Electrical = 0, WIRING = 1, Plug = 2, PushButton = 3, Fuse = 4, RelayContactor = 5, Pin = Connector, GenderAndMechanicalDesign = 7, Motor = 8, Splice = 9, Wire = 10, Wire_Shield = 11, Terminal = 12, PLC = 13, SignalDevice = 14, Connector = 15, Connector_Cavity = 16, Housing = 17, ComponentCompress = 18, ComponentCompress_Special = 19, PLC_Contact = 20, SwitchSensor = 21, SwitchAuxiliaryContact = 22, SwitchMainContact = 23, SwitchPotentiometer = 24, SwitchResistor = 25, SwitchSelector = 26, RelayContactor_MasterDone = 27, RelayContactor_ParallelCoils = 28, RelayContactor_SeparateCoils = 29, RelayContactor_SeriesCoils = 30, SignalDevice_Buzzer = 31, SignalDevice_Bell = 32, SignalDevice_Horn = 33, SignalDevice_Siren = 34 }
    public enum FuncDefId { ANY_ID = 0, ShieldAdvanced = 1, WIRE = 2, ConnectorMale = 3, CreateNewFuncDef = 4, ConnectorFemale = 5, ConnectorHermaphrodite = 6, Cce = 7 }
    public enum FuncDefGroup { RoutingFt = 0, Shield = 1, CONNECTED = 2, PhysicalObject = 3, Empty = 4, Basic = 5 }
    public enum FuncDefCharacteristics { None = 0, Shield = 1 }
}

namespace QUADATO.Harness.Common
{
    public enum UNIT { UNIT_INVALID = 0, UNDEF = 1, MM = 2, MM2 = 3, AWG = 4, DUIM_SIGN = 5, Piece = 6, DIMENSIONLESS = 7, KG = 8, METER = 9, U_MM2 = MM2, EUR = 10, USD = 11 }
}

namespace QUADATO.Harness.Core.LibEntities.Enums
{
    public enum PartStatus { NONE = 0, Obsolete = 1, Released = 2, LIBRARY = 3 }
    public enum PartValidationRule { ConnectableObjectMustHaveNoPoleGreater0 = 0, CableBaseMustHaveNumberOfCoresGreater0 = 1, WireCrosssectionUnit = 2, ManufacturerNameDuplico = 3, CableStrandsDifferentUnit = 4, InvalidCoreSize = 5, InvalidOutDiameter = 6, MissingPinFunctionDefinition = 7, InvalidPinFunctionDefinitionGender = 8, ConnectorWithoutPinError = 9 }
    public enum Gender { Undefined = 0, Male = 1, Female = 2, Default = 3 }
    public enum ConnectorType { INVALID = 0, SINGLE = 1 }
}

namespace QUADATO.Harness.Core.Interfaces
{
    public enum GeometryImportStatus { NotTried = 0, ImportedOnlyFallbackGeometry = 1, ImportedSuccessfuly = 2, ImportRetirementInProcess = 3, NotImported = 4, MaybeAlreadyImported = 5, Failed = 6, GeometryImported = ImportedSuccessfuly, GeometryNotImported = NotImported }
}

