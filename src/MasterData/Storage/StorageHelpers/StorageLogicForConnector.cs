/*
 * Stores connector pins and super pins between per-part binary chunks, the CPM function-template
 * table and the 3D scene of a master-data part. Reading a chunk (GetChunk) rebuilds pin lists from
 * CPM rows, loads a connection-point pattern from a local macro or from the terminal tables, and
 * places or refreshes pin renderables before saving the results under the fake fid. Saving
 * (SavePart, UpdateCPMFunctionTemplate, IterateParts) groups pins into one function-template row
 * per plug and keeps the "FT_map" HpdLink-to-guid mapping in step with those rows. The static
 * _masterGender, set by the constructor, BeforeUpdate or GetDefaultFunctionDefinition, decides
 * which function definition ids are written for pins without their own definition.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.LrsSystem;
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Platform;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.Core.Utils;
using QUADATO.Harness.Graphics.Geometrics;
using QUADATO.Harness.Graphics.LoadContext;
using QUADATO.Harness.Graphics.Renderables;
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.Graphics.Renderables.Lib3D;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Geometries;
using QUADATO.Harness.MathLib.Utils;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.PlatformCore.FunctionDefinitions;
using QUADATO.Harness.PlatformCore.FunctionDefinitions.Generated;
using QUADATO.Harness.PlatformCore.PlatformApi;
using QUADATO.Harness.StdProviders.HelperClasses;
using QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows;
using QUADATO.Harness.StdProviders.MasterData.Storage.FunctionTemplates;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.StdProviders.Storage;
using QUADATO.Harness.StdProviders.Constants;
using MasterDataConstants = QUADATO.Harness.StdProviders.Constants.MasterDataConstants;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    /// <summary>
    /// Storage logic for PinInfo parts. It also tracks the bounding box and import status of
    /// imported geometry, and can create fallback geometry.
    /// </summary>
    public class StorageLogicForConnector : StorageLogicFuncTemplate<PinInfo>,
        IStorageLogicWithImportableGeometryBBoxCached,
        IStorageLogicWithImportableGeometry,
        IStorageLogicWithImportableGeometryFallbackGeometry<BaseRenderable_New>
    {
        /// <summary>
        /// Category-to-id map of function-definition rows that SelectFTForSpecificRows and
        /// GetExprForSpecificRowsOfFT use to pick this part's function-template rows.
        /// </summary>
        protected override Dictionary<FuncDefCategory, List<FuncDefId>> FunctionRowID => FuncTemplateRowTypes.FuncTemplatePinBaseEntity;

        /// <summary>
        /// Static switch shared by every instance: when true, UpdatedPart returns the existing pins
        /// unchanged instead of rebuilding them from the CPM row.
        /// </summary>
        public static bool DoNotSynchronizeWithCpm = false;

        /// <summary>
        /// First lookup of ChangePinGenderViaMasterGender: maps a pin gender id to a base group in
        /// steps of 1000. The master gender times 100 is then added to that base to form a key into
        /// _cpmPinGenders.
        /// </summary>
        protected static readonly Dictionary<int, int> _pinGroups = new()
        {
            { 5, 1000 },
            { 4, 1000 },
            { 1, 1000 },
            { 11, 2000 },
            { 10, 2000 },
            { 9, 2000 },
            { 14, 3000 },
            { 13, 3000 },
            { 12, 3000 },
            { 7, 4000 },
            { 6, 4000 },
            { 2, 4000 },
            { 3, 5000 },
            { 0, 5000 },
        };

        /// <summary>
        /// Second lookup of ChangePinGenderViaMasterGender, keyed by group + masterGender * 100.
        /// For example, pin gender 10 gives group 2000, and master gender 3 gives key 2300, which
        /// yields 11. A key that is missing yields 0.
        /// </summary>
        private static readonly Dictionary<int, int> _cpmPinGenders = new()
        {
            { 1100, 1 },
            { 1200, 4 },
            { 1300, 5 },
            { 2100, 9 },
            { 2200, 10 },
            { 2300, 11 },
            { 3100, 12 },
            { 3200, 13 },
            { 3300, 14 },
            { 4100, 2 },
            { 4200, 6 },
            { 4300, 7 },
            { 5100, 0 },
            { 5200, 4 },
            { 5300, 5 },
        };

        /// <summary>
        /// Pattern entries keyed by CreatePinKey. A key can repeat when several connection points
        /// share a name, level and plug designation. FillConnectionPointPattern appends to the list
        /// and StructureConnectionPattern later groups it.
        /// </summary>
        private List<KeyValuePair<string, ConnectorPinPatternItem>> _connectorPinPattern = new();
        private readonly bool _isSuperPin;
        /// <summary>
        /// Overall cross-section from a local connection-point pattern. When set,
        /// CreatePinRenderable derives the pin radius from it instead of from the library pin size.
        /// </summary>
        private ValueHolder _macroCrossSection;
        /// <summary>
        /// Bidirectional group mapping used by GetFuncDefGroupAndId. The base GetFuncRowTypeDict
        /// returns an empty one, so the lookup there only takes effect in subclasses that fill it.
        /// </summary>
        private readonly DictionaryBidirectional<int, int> _funcRowTypeDict;

        private enum PlugType
        {
            Unknown,
            Connector,
            ConnectableObject,
            Terminal
        };

        /// <summary>
        /// Set in GetChunkPin from the type of the first master-data row. CreatePinKey and
        /// ExtractNameFromPinInfo depend on it, so it must be set before the pattern is filled or
        /// queried.
        /// </summary>
        private PlugType _typeOfImportedPlug = PlugType.Unknown;

        /// <summary>
        /// Static, so the value is shared by all instances. The last constructor, BeforeUpdate or
        /// GetDefaultFunctionDefinition call decides which gender AddDefaultFuncDef and AddFuncDef
        /// see.
        /// </summary>
        protected static int _masterGender;

        public StorageLogicForConnector(bool isSuperPin = false)
        {
            _isSuperPin = isSuperPin;
            // Each construction resets the shared master gender to SocketPin. A later BeforeUpdate
            // overrides it with the gender stored in CPM.
            _masterGender = (int)PinGender.SocketPin;
            _funcRowTypeDict = GetFuncRowTypeDict();
            // An invalid box marks the imported-geometry bounds as not yet computed.
            // UpdatePinsPositionsForImportedGeometry computes and caches them on first use.
            _bbox = Box.Invalid;
        }

        internal virtual bool HasConnectionPointPattern => true;

        protected virtual FuncDefCategory FunctionDefCategory => FuncDefCategory.Pin;

        protected int DefaultFuncDefId => 1;

        /// <summary>
        /// The base ignores the CPD count and always returns 2. Subclasses can pick a group from
        /// the number of connection-point designations.
        /// </summary>
        protected virtual int DefaultFuncDefGroup(int numberOfCpds = -1) => 2;

        protected virtual DictionaryBidirectional<int, int> GetFuncRowTypeDict() => new();

        protected struct FuncDefGroupAndId
        {
            public int FunctionGroup;
            public int FunctionId;
        }

        /// <summary>
        /// Resolves the function-definition group for a pin with cpdcount designations and writes
        /// the result back through the ref parameter. It starts from ReducePin and keeps the
        /// incoming id. Only when cpdcount is non-zero and the group map is non-empty does it look
        /// the group up. It rounds the mapped value down to the thousand and adds cpdcount * 10,
        /// then maps back. For example, a mapped value of 2150 with 3 CPDs gives 2030. GetFuncDefId
        /// then decides whether the id survives.
        /// </summary>
        protected void GetFuncDefGroupAndId(int cpdcount, ref FuncDefGroupAndId funcDefGroupAndId)
        {
            var groupAndIdFromDB = new FuncDefGroupAndId
            {
                FunctionId = funcDefGroupAndId.FunctionId,
                FunctionGroup = (int)PhyType.ReducePin,
            };

            bool found = false;

            if (cpdcount != 0 && _funcRowTypeDict.Count != 0)
            {
                // because of different then default gender
                var groupOrDefault = funcDefGroupAndId.FunctionGroup == (int)PhyType.ReducePin ? DefaultFuncDefGroup(cpdcount) : funcDefGroupAndId.FunctionGroup;

                // If either lookup fails, the group stays ReducePin and found stays false.
                if (_funcRowTypeDict.TryGetByFirst(groupOrDefault, out int group))
                {
                    int realGroup = (int)Math.Floor(group / 1000d) * 1000 + cpdcount * 10;

                    if (_funcRowTypeDict.TryGetBySecond(realGroup, out realGroup))
                    {
                        groupAndIdFromDB.FunctionGroup = realGroup;
                        found = true;
                    }
                }
            }

            groupAndIdFromDB = GetFuncDefId(funcDefGroupAndId, groupAndIdFromDB, found);

            funcDefGroupAndId = groupAndIdFromDB;
        }

        /// <summary>
        /// In both branches of the condition, the id is reset to DefaultFuncDefId (1) exactly when
        /// the resolved group differs from the requested group. Otherwise the requested id is kept.
        /// </summary>
        protected virtual FuncDefGroupAndId GetFuncDefId(FuncDefGroupAndId funcDefGroupAndId, FuncDefGroupAndId groupAndId, bool found)
        {
            // update fd id only if the fd group is the same
            if (groupAndId.FunctionGroup != funcDefGroupAndId.FunctionGroup && funcDefGroupAndId.FunctionGroup != (int)PhyType.ReducePin ||
                (funcDefGroupAndId.FunctionGroup == (int)PhyType.ReducePin && funcDefGroupAndId.FunctionGroup != groupAndId.FunctionGroup))
            {
                groupAndId.FunctionId = DefaultFuncDefId;
            }

            return groupAndId;
        }
        /// <summary>
        /// Pins that share name, plug designation, contact coil index, level and row order form one
        /// plug and become one function-template row. Groups are ordered by their highest
        /// FunctionDefinitionRowOrder, so rows are processed in CPM row order.
        /// </summary>
        public IEnumerable<IGrouping<PinInfoGroupingKey, PinInfo>> GetGroupedPins(IEnumerable<PinInfo> pinInfos)
        {
            return pinInfos.GroupBy(GetGroupingKeys, p => p).OrderBy(part => part.Max(pin => pin.FunctionDefinitionRowOrder));
        }

        /// <summary>
        /// Sets the shared _masterGender to gender as a side effect. It builds the same group and
        /// id that AddDefaultFuncDef would write for cpdCount designations, then asserts that the
        /// factory knows that definition. It can still return null if the definition is not found.
        /// </summary>
        public FunctionDefinition GetDefaultFunctionDefinition(int cpdCount, int gender)
        {
            var funcDef = new SqlData();
            _masterGender = gender;
            AddDefaultFuncDef(funcDef, cpdCount);
            var fd = FunctionDefinitionFactory.GetFunctionDefinition((int)FunctionDefCategory,
            (int)funcDef[Cpm.FunctionTemplate.FunctionDefGroup],
            (int)funcDef[Cpm.FunctionTemplate.FunctionDefId],
            true);
            RedPillMod.Assert(fd != null, "developer.one", "Ouha, oh no, default function definition were not found. ");

            return fd;
        }

        internal override string GetGuid(PinInfo part) => part.ID;

        /// <summary>
        /// Builds the insert row for a new function-template row. The designations are joined into
        /// one column. A part with its own function definition keeps it; otherwise this logic's
        /// category is used, and the group and id come from AddDefaultFuncDef based on the
        /// designation count and master gender.
        /// </summary>
        internal override SqlData GetDefaultCpmRow(int cpmPartId, string cpmVariantId, int position, int hpdLink, PinInfo part)
        {
            var rowData = new SqlData
            {
                { Cpm.FunctionTemplate.Id, cpmPartId },
                { Cpm.FunctionTemplate.HpdLink, hpdLink },
                { Cpm.FunctionTemplate.Position, position },
                { Cpm.FunctionTemplate.TerminalNumber, part.Name },
                { Cpm.FunctionTemplate.ConnectionDesignation, GenerateConnectionPointDesignation(part.ConnectionPointDesignations) },
                { Cpm.FunctionTemplate.VariantId, cpmVariantId }
            };

            if (part.HasAssignedFunctionDefinition())
            {
                rowData.Add(Cpm.FunctionTemplate.FunctionDefCategory, part.FunctionDefinitionCategory);
                rowData.Add(Cpm.FunctionTemplate.FunctionDefGroup, part.FunctionDefinitionGroup);
                rowData.Add(Cpm.FunctionTemplate.FunctionDefId, part.FunctionDefinitionId);
            }
            else
            {
                rowData.Add(Cpm.FunctionTemplate.FunctionDefCategory, (int)FunctionDefCategory);
                AddDefaultFuncDef(rowData, part.ConnectionPointDesignations.Count);
            }

            return rowData;
        }

        /// <summary>
        /// Builds the update row for an existing function-template row. The position column is
        /// written only when the part carries its own function definition; otherwise the row keeps
        /// its position and receives default group and id values.
        /// </summary>
        internal override SqlData UpdateCpmRow(IDbTransaction transaction, MappingInfoRecord mir, int position, PinInfo part)
        {
            var rowData = new SqlData
            {
                { Cpm.FunctionTemplate.TerminalNumber, part.Name },
                { Cpm.FunctionTemplate.ConnectionDesignation, GenerateConnectionPointDesignation(part.ConnectionPointDesignations) },
            };

            if (part.HasAssignedFunctionDefinition())
            {
                rowData.Add(Cpm.FunctionTemplate.FunctionDefCategory, part.FunctionDefinitionCategory);
                rowData.Add(Cpm.FunctionTemplate.FunctionDefGroup, part.FunctionDefinitionGroup);
                rowData.Add(Cpm.FunctionTemplate.FunctionDefId, part.FunctionDefinitionId);
                rowData.Add(Cpm.FunctionTemplate.Position, position);
            }
            else
            {
                rowData.Add(Cpm.FunctionTemplate.FunctionDefCategory, (int)FunctionDefCategory);
                AddDefaultFuncDef(rowData, part.ConnectionPointDesignations.Count);
            }

            return rowData;
        }

        /// <summary>
        /// Copies the CPM HpdLink onto the part. Designations from CPM are taken only when the part
        /// has none, so designations already on the part win.
        /// </summary>
        protected override void FillMissingDataFromCpm(MasterDataFuncTemplateRow row, PinInfo part)
        {
            var plugRow = (PlugRow)row;
            part.HpdLink = plugRow.HpdLink;
            if (part.ConnectionPointDesignations.IsNullOrEmpty() && plugRow.ConnectionPointDesignations != null)
            {
                part.ConnectionPointDesignations = new StringList(plugRow.ConnectionPointDesignations);
            }
        }

        /// <summary>
        /// Starts a blank pin for a CPM row: the ID is the row guid, the name is empty, and all
        /// collections are new. The function-definition fields and row order come from the row.
        /// UpdatePartProperties later fills the name and resets the designations.
        /// </summary>
        protected override PinInfo GetDefaultHpdPart(MasterDataRow p8PartData)
        {
            var plugP8Data = (PlugRow)p8PartData;
            return new PinInfo
            {
                ID = p8PartData.Guid,
                Name = "",
                WireTerminals = new GUIDVerList(),
                Seals = new GUIDVerList(),
                Plug = new GUIDVerClass(),
                Color = LibrarySettings.Instance.PinColor,
                ConnectionPointDesignations = new StringList(),
                HpdLink = plugP8Data.HpdLink,
                FunctionDefinitionCategory = plugP8Data.FunctionDefinitionCategory,
                FunctionDefinitionGroup = plugP8Data.FunctionDefinitionGroup,
                FunctionDefinitionId = plugP8Data.FunctionDefinitionId,
                FunctionDefinitionRowOrder = plugP8Data.FunctionDefinitionRowOrder
            };
        }

        /// <summary>
        /// Converts a CPM function-template record into a PlugRow, creating one for the given guids
        /// when no instance is passed. The function-definition columns are unboxed as short, so the
        /// record must hold them as 16-bit values.
        /// </summary>
        protected override MasterDataRow GetMasterDataRow(SqlData record, List<string> guids, MasterDataRow createdConcreteInstance = null)
        {
            var connectionPointDesignations = record[Cpm.FunctionTemplate.ConnectionDesignation].ToString().Split(MasterDataConstants.CpmConnPointSeparator).ToList();

            if (createdConcreteInstance == null)
            {
                createdConcreteInstance = new PlugRow(guids);
            }

            if (createdConcreteInstance is PlugRow plugRowInstance)
            {
                plugRowInstance.Name = record[Cpm.FunctionTemplate.TerminalNumber].ToString();
                plugRowInstance.FunctionDefinitionCategory = (short)record[Cpm.FunctionTemplate.FunctionDefCategory];
                plugRowInstance.FunctionDefinitionGroup = (short)record[Cpm.FunctionTemplate.FunctionDefGroup];
                plugRowInstance.FunctionDefinitionId = (short)record[Cpm.FunctionTemplate.FunctionDefId];
                plugRowInstance.FunctionDefinitionRowOrder = (short)record[Cpm.FunctionTemplate.Position];

                var fd = FunctionDefinitionFactory.GetFunctionDefinition(plugRowInstance.FunctionDefinitionCategory, plugRowInstance.FunctionDefinitionGroup, plugRowInstance.FunctionDefinitionId, true);
                //Fill CPD with blank Strings for each untracked Pin to make the number of CPDs consitent with number of pins.
                if (fd != null)
                {
                    // Pads with empty designations up to the definition's connection-point count.
                    // For example, a definition with 4 connection points and 2 stored designations
                    // gets 2 blanks appended. When there are as many or more designations than
                    // points, the difference is zero or negative and nothing is added.
                    var numPinsFromFd = fd.ConnectionPoints.Length - connectionPointDesignations.Count;
                    for (int i = 0; i < numPinsFromFd; i++)
                    {
                        connectionPointDesignations.Add(string.Empty);
                    }
                }

                plugRowInstance.ConnectionPointDesignations = connectionPointDesignations;
            }

            return createdConcreteInstance;
        }

        /// <summary>
        /// Overwrites the part's name, HpdLink and function-definition fields from the CPM row. It
        /// replaces the designations with an empty list, so callers must add designations
        /// afterwards.
        /// </summary>
        protected override void UpdatePartProperties(PinInfo updatedPart, MasterDataRow p8Part)
        {
            var plugP8Part = (PlugRow)p8Part;
            updatedPart.Name = plugP8Part.Name;
            updatedPart.HpdLink = plugP8Part.HpdLink;
            updatedPart.ConnectionPointDesignations = new StringList();
            updatedPart.FunctionDefinitionCategory = plugP8Part.FunctionDefinitionCategory;
            updatedPart.FunctionDefinitionGroup = plugP8Part.FunctionDefinitionGroup;
            updatedPart.FunctionDefinitionId = plugP8Part.FunctionDefinitionId;
            updatedPart.FunctionDefinitionRowOrder = plugP8Part.FunctionDefinitionRowOrder;
        }

        /// <summary>
        /// Super-pin logic and plain pin logic keep different chunks ("superpin_info" versus
        /// "pin_list"), so the read path is chosen by the constructor flag.
        /// </summary>
        public override byte[] GetChunk(MasterDataStorage storage, int fid, string name, bool onlyQuickAccess, int currentFid, int fakeFid, Connection connection)
        {
            if (_isSuperPin)
            {
                return GetChunkSuperPin(storage, fid, name, onlyQuickAccess, currentFid, fakeFid, connection);
            }

            return GetChunkPin(storage, fid, name, onlyQuickAccess, currentFid, fakeFid, connection);
        }

        protected override void BeforeUpdate(IDbTransaction transaction, MappingInfoRecord mir, List<PinInfo> parts)
        {
            // Must run before rows are written: AddDefaultFuncDef and AddFuncDef read the gender
            // that this stores in the shared _masterGender.
            _masterGender = GetMasterGender(transaction, mir);
        }

        /// <summary>
        /// Fills _connectorPinPattern for the part behind currentFid. A local macro pattern is used
        /// when its UseLocal flag is set. Its overall cross-section is kept even when UseLocal is
        /// false. The terminal tables in the database are read when there is no pattern or it is
        /// not local.
        /// </summary>
        protected void FillConnectionPointPattern(IDbTransaction transaction, int currentFid)
        {
            if (HasConnectionPointPattern)
            {
                var mir = GetIdentifiers(transaction, currentFid);
                if (mir != null)
                {
                    var cpPattern = GetLocalConnectionPointsPattern(mir.CpmPartId, transaction);

                    if (cpPattern != null)
                    {
                        if (cpPattern.UseLocal)
                        {
                            foreach (var item in cpPattern?.ConnectionPoints ?? Enumerable.Empty<ConnectorPinPatternItem>())
                            {
                                // A negative level is keyed as "0", matching how PlacePins keys
                                // pins with an empty level.
                                var key = CreatePinKey(item.ConnectionPointDesignation, item.Level > -1 ? @$"{item.Level}" : "0", item.PlugDesignation);

                                _connectorPinPattern.Add(new KeyValuePair<string, ConnectorPinPatternItem>(key, item));
                            }
                        }

                        if (cpPattern.OverallCrossSection != null)
                        {
                            _macroCrossSection = cpPattern.OverallCrossSection;
                        }
                    }

                    if (cpPattern == null || !cpPattern.UseLocal)
                    {
                        FillDatabaseConnectionPointPattern(mir.CpmPartId, transaction);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves part id to part number to macro, and asks the platform bridge for that macro's
        /// local connection points. It returns null when either the part number or the macro is
        /// missing.
        /// </summary>
        private ConnectionPointsPattern GetLocalConnectionPointsPattern(int cpmPartId, IDbTransaction transaction)
        {
            var partNumber = GetPartNumberFromId(cpmPartId, transaction);
            if (partNumber != null)
            {
                var macro = GetMacro(partNumber, transaction);
                if (macro != null)
                {
                    return Singleton<PlatformBridgeApi>.Instance.GetLocalConnectionPoints(macro);
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the part's terminal name and X/Y offsets, finds the terminal by name, and adds one
        /// pattern item per terminal position in ascending Position order. It returns without
        /// adding anything when the part has no terminal name or the terminal is not found.
        /// </summary>
        private void FillDatabaseConnectionPointPattern(int cpmPartId, IDbTransaction transaction)
        {
            var pin = new Select(Cpm.Part.Terminal, //0
                                 Cpm.Part.TerminalOffsetX,
                                 Cpm.Part.TerminalOffsetY)
            {
                Top = 1,
                From = Cpm.Part.TableName,
                Where = Cpm.Part.Id == cpmPartId,
            }.GetRow(transaction);

            string tName = pin[Cpm.Part.Terminal] as string ?? "";
            if (tName.IsNullOrEmpty())
            {
                return;
            }

            float xOffset = pin[Cpm.Part.TerminalOffsetX].SafeCastValue<float>() ?? 0;
            float yOffset = pin[Cpm.Part.TerminalOffsetY].SafeCastValue<float>() ?? 0;
            SqlData Terminal = new Select(Cpm.Terminal.Id, Cpm.Terminal.AdditionalLength)
            {
                Top = 1,
                From = Cpm.Terminal.TableName,
                Where = Cpm.Terminal.Name == tName
            }.GetRow(transaction);

            if (Terminal == null)
            {
                return;
            }

            int terminalId = Terminal[Cpm.Terminal.Id].SafeCastValue<int>() ?? -1;
            // The terminal-level additional length serves as a default. It is copied into each
            // position whose own additional length is zero.
            float additionalLengthValue = (float)(Terminal[Cpm.Terminal.AdditionalLength].SafeCastValue<double>() ?? 0);

            string sql = $"SELECT * FROM {Cpm.TerminalPosition.TableName} AS QR1 WHERE QR1.{Cpm.TerminalPosition.Id.Column}={terminalId} ORDER BY {Cpm.TerminalPosition.Position.Column} ASC";
            var macroPattern = new ConnectionPointsPattern(false, null);
            foreach (var terminalPositionRow in SqlHelper.GetRecords(transaction, sql).ToList())
            {
                var itemPatt = ReadPatternItem(terminalId, terminalPositionRow, xOffset, yOffset);

                if (!additionalLengthValue.IsZero() && itemPatt.AdditionalLength.IsZero())
                {
                    itemPatt.AdditionalLength = additionalLengthValue;
                }

                macroPattern.AddConnectionPoint(itemPatt);

                var key = CreatePinKey(itemPatt.ConnectionPointDesignation, itemPatt.Level > -1 ? @$"{itemPatt.Level}" : "0", itemPatt.PlugDesignation);
                _connectorPinPattern.Add(new KeyValuePair<string, ConnectorPinPatternItem>(key, itemPatt));
            }
        }

        /// <summary>
        /// Maps one terminal-position record to a pattern item, with a zero, empty or -1 default
        /// for each missing column. The part's X/Y offset is stored separately from the position,
        /// and PositionWithOffset later combines the two.
        /// </summary>
        private ConnectorPinPatternItem ReadPatternItem(int id, SqlData pin, float xOffset, float yOffset)
        {
            var item = new ConnectorPinPatternItem
            {
                Id = id
            };

            item.ConnectionPointDesignation = pin[Cpm.TerminalPosition.Name] as string ?? string.Empty;
            item.PlugDesignation = pin[Cpm.TerminalPosition.DeviceTag] as string ?? string.Empty;
            item.Level = pin[Cpm.TerminalPosition.Level].SafeCastValue<short>() ?? -1;
            // The stored connection type is shifted down by one before the cast to the enum.
            item.ConnectionType = (ConnectionType)((pin[Cpm.TerminalPosition.ConnectionType].SafeCastValue<short>() ?? (int)ConnectionType.Electrical) - 1);
            // Stored coordinates are multiplied by 0.001, so a stored 2500 becomes 2.5. Direction
            // values are taken unscaled.
            item.Position = new Point3((float)(pin[Cpm.TerminalPosition.XPosition].SafeCastValue<double>() * 0.001 ?? 0),
                                       (float)(pin[Cpm.TerminalPosition.YPosition].SafeCastValue<double>() * 0.001 ?? 0),
                                       (float)(pin[Cpm.TerminalPosition.ZPosition].SafeCastValue<double>() * 0.001 ?? 0));
            item.Offset = new Point3(xOffset, yOffset, 0);
            item.RoutingDirection = (RoutingDirection)(pin[Cpm.TerminalPosition.RoutingDirection].SafeCastValue<int>() ?? (int)RoutingDirection.Straight);
            item.Direction = new Vector3((float)(pin[Cpm.TerminalPosition.XDirection].SafeCastValue<double>() ?? 0),
                                         (float)(pin[Cpm.TerminalPosition.YDirection].SafeCastValue<double>() ?? 0),
                                         (float)(pin[Cpm.TerminalPosition.ZDirection].SafeCastValue<double>() ?? 0));
            item.AdditionalLength = (float)(pin[Cpm.TerminalPosition.AdditionalLength].SafeCastValue<double>() ?? 0);
            item.ConnectionCategory = (ConnectionCategory)(pin[Cpm.TerminalPosition.ConnectionCategory].SafeCastValue<int>() ?? 0);
            item.ConnectionDimension = pin[Cpm.TerminalPosition.ConnectionDimenstion] as string ?? string.Empty;
            item.MinCrossSection = (float)(pin[Cpm.TerminalPosition.MinCrossSection].SafeCastValue<double>() ?? 0);
            item.MaxCrossSection = (float)(pin[Cpm.TerminalPosition.MaxCrossSection].SafeCastValue<double>() ?? 0);
            item.MaxNumberOfConnections = pin[Cpm.TerminalPosition.MaxNumberOfConnections].SafeCastValue<int>() ?? 0;
            item.DualSleevePrescribed = pin[Cpm.TerminalPosition.DualSleevePrescribed].SafeCastValue<bool>() ?? false;
            item.MinAWG = pin[Cpm.TerminalPosition.MinAWG] as string ?? string.Empty;
            item.MaxAWG = pin[Cpm.TerminalPosition.MaxAWG] as string ?? string.Empty;
            item.SocketSize = pin[Cpm.TerminalPosition.SocketSize] as string ?? string.Empty;
            item.MinTighteningTorque = (float)(pin[Cpm.TerminalPosition.MinTighteningTorque].SafeCastValue<double>() ?? 0);
            item.MaxTighteningTorque = (float)(pin[Cpm.TerminalPosition.MaxTighteningTorque].SafeCastValue<double>() ?? 0);
            item.StrippingLength = (float)(pin[Cpm.TerminalPosition.StrippingLength].SafeCastValue<double>() ?? 0);
            item.BusInterfaceName = pin[Cpm.TerminalPosition.BusInterfaceName] as string ?? string.Empty;
            return item;
        }

        /// <summary>
        /// Builds the key that matches pattern items to pins. Only terminals include the level, so
        /// for name "1", level "2" and plug "X1" a terminal gets "[1][2][X1]" and any other plug
        /// type gets "[1][][X1]".
        /// </summary>
        private string CreatePinKey(string name, string level, string plugDt)
        {
            if (_typeOfImportedPlug == PlugType.Terminal)
            {
                return $"[{name}][{level}][{plugDt}]";
            }

            return $"[{name}][][{plugDt}]";
        }

        /// <summary>
        /// Writes a pin chunk to CPM and may replace the bytes that the caller stores. For super
        /// pins, the CPM rows are written only when there is no non-empty "pin_list"; otherwise the
        /// super-pin data is emptied.
        /// </summary>
        internal override void SavePart(MasterDataStorage storage, int fid, ref byte[] data, bool fastAccess, int currentFid, Connection connection)
        {
            if (_isSuperPin)
            {
                var oldData = storage.GetDataBuffer(fid, "pin_list", false);
                PinInfoList pinList = null;
                if (IsDataBufferOK(oldData))
                {
                    pinList = (PinInfoList)FileManager.DeserializeObject(oldData);
                }

                if (pinList == null || pinList.Count == 0)
                {
                    // The super-pin chunk is expected to deserialize as SuperPinInfo; its Pins
                    // list is what goes to CPM.
                    var superPinInfo = (SuperPinInfo)FileManager.DeserializeObject(data);
                    SaveDataToCpm(storage, fid, fastAccess, currentFid, connection, superPinInfo.Pins);
                }
                else
                {
                    data = new byte[0];
                }
            }
            else
            {
                if (IsDataBufferOK(data))
                {
                    var pinList = FileManager.DeserializeObject(data) as PinInfoList;

                    // Bytes that do not deserialize to a PinInfoList are left as passed in, and
                    // nothing is written to CPM.
                    if (pinList == null)
                    {
                        return;
                    }

                    if (pinList.Count > 0)
                    {
                        SaveDataToCpm(storage, fid, fastAccess, currentFid, connection, pinList);
                        // Re-serializes after SaveDataToCpm, so the stored bytes reflect the pin
                        // list as that call left it.
                        data = FileManager.SerializeObject(pinList);
                    }

                    if (pinList.Count == 0)
                    {
                        data = new byte[0];
                    }
                }
            }
        }

        /// <summary>
        /// Reconciles CPM function-template rows with pinInfos. It returns false when the part has
        /// no mapping record. With an existing "FT_map" each plug group either updates the row of
        /// its single existing HpdLink or inserts a new row. Rows no longer referenced are removed
        /// afterwards. Without a mapping, all rows are rewritten by OverwriteFTWithNewRows.
        /// </summary>
        internal override bool UpdateCPMFunctionTemplate(MasterDataStorage storage, int fid, bool fastAccess, int currentFid, IDbTransaction transaction, List<PinInfo> pinInfos)
        {
            var mappingInfoRecord = GetIdentifiers(transaction, currentFid);
            if (mappingInfoRecord == null)
            {
                return false;
            }

            var sqlDatas = SelectFTForSpecificRows(transaction, mappingInfoRecord, FunctionRowID, -1);

            // Rows still in this dictionary after the loop belong to no current plug and are
            // deleted by RemoveOldFTRowsFromCpm.
            Dictionary<int, MasterDataRow> cpmPinsGroupedByHpdLink = GetCpmFunctionDataByHpdLink(sqlDatas);

            var allUsedPositions = GetAllUsedPositionsFromFunctionTemplates(transaction,
                mappingInfoRecord.CpmPartId,
                mappingInfoRecord.CpmVariantId);
            var freePosition = allUsedPositions.FirstUnusedValue(); //Free position for pins
            // New plugs get HpdLinks counting up from one past the highest link already used for
            // this part and variant.
            var nextPinHpdLink = GetMaximumHpdLink(transaction, mappingInfoRecord.CpmPartId, mappingInfoRecord.CpmVariantId) + 1;

            BeforeUpdate(transaction, mappingInfoRecord, pinInfos);

            var mappingData = storage.GetDataBuffer(fid, "FT_map", false);
            if (IsDataBufferOK(mappingData))
            {
                var mapping = (MappingLinkData)FileManager.DeserializeObject(mappingData);

                ClearMappingLinkData(mapping, cpmPinsGroupedByHpdLink);

                foreach (var pinInfosForOnePlug in GetGroupedPins(pinInfos))
                {
                    var representativePin = pinInfosForOnePlug.FirstOrDefault();

                    if (representativePin == null)
                    {
                        RedPillMod.Fail("developer.two", "(UpdateCPMFunctionTemplate) PinInfo is null, nothing to copy, " +
                            "this indicates that something is super wrong and should be remedied!");
                        continue;
                    }

                    var fd = FunctionDefinitionFactory.GetFunctionDefinition(representativePin, true);
                    var functionTemplateUpdater = FunctionTemplateFactory.GetFunctionTemplateUpdater(fd);
                    var representantivePinCopy = functionTemplateUpdater.CopyHpdPart(representativePin); //Copies name and FD so we can create new pins safely.

                    // Partitions the group's pins by the HpdLink they already have in the mapping.
                    // Unmapped pins are collected under key 0.
                    var mappingLinkDataWithoutThisPinInfo = new DictionaryMultiMap<int, PinInfo>();
                    var isPinNew = false;
                    //Check which HPD links exist from mapping data.
                    foreach (var pinInfoForOnePlug in pinInfosForOnePlug)
                    {
                        if (mapping.TryGetBySecond(GetGuid(pinInfoForOnePlug), out int fetchedHpdLink))
                        {
                            pinInfoForOnePlug.HpdLink = fetchedHpdLink;
                            mappingLinkDataWithoutThisPinInfo.Add(pinInfoForOnePlug.HpdLink, pinInfoForOnePlug);
                        }
                        else
                        {
                            mappingLinkDataWithoutThisPinInfo.Add(0, pinInfoForOnePlug);
                            isPinNew = true;
                        }
                    }

                    FillPartWithConnectionPointDesignations(representantivePinCopy, pinInfosForOnePlug);

                    // True when the group's pins point to exactly one existing HpdLink, with or
                    // without some new pins. For example, keys {7} or {7, 0} give 1 and reuse link
                    // 7. Keys {7, 8} give 2, and {0} alone gives 0, so both of those allocate a
                    // fresh link.
                    var hasSomeExistingPin = mappingLinkDataWithoutThisPinInfo.GetCountOfKeys() - (isPinNew ? 1 : 0) == 1;
                    int hpdLinkForInsertion = hasSomeExistingPin ? mappingLinkDataWithoutThisPinInfo.GetAllFirst().First(p => p != 0) : nextPinHpdLink++;



                    // Remaps every pin of the group, old and new, to the one chosen link. All
                    // previous mapping entries of the links involved are dropped first.
                    foreach (var hpdLink in mappingLinkDataWithoutThisPinInfo.GetAllFirst())
                    {
                        if (hpdLink != 0)
                        {
                            mapping.RemoveByFirst(hpdLink); //Remove ALL pins for a specified plug, new set will be inserted anyway.
                        }

                        mappingLinkDataWithoutThisPinInfo.TryGetByFirst(hpdLink, out var pinInfoGrp);

                        foreach (var pinInfo in pinInfoGrp)
                        {
                            mapping.Add(hpdLinkForInsertion, GetGuid(pinInfo));
                        }

                    }

                    if (hasSomeExistingPin)
                    {
                        //Update CPM
                        new Update(GetCpmTable().TableName, functionTemplateUpdater.UpdateCpmRow(transaction, mappingInfoRecord, freePosition, representantivePinCopy))
                        {
                            Where = GetExprForSpecificRowsOfFT(mappingInfoRecord, FunctionRowID, hpdLinkForInsertion)
                        }.Execute(transaction);
                        cpmPinsGroupedByHpdLink.Remove(hpdLinkForInsertion);
                    }
                    else
                    {
                        //Insert CPM
                        new Insert(GetCpmTable().TableName, functionTemplateUpdater.GetDefaultCpmRow(mappingInfoRecord.CpmPartId, mappingInfoRecord.CpmVariantId, freePosition, hpdLinkForInsertion, representantivePinCopy))
                            .Execute(transaction);
                        // Newly inserted rows hand their link back to the pins so later saves find
                        // them in the mapping.
                        pinInfosForOnePlug.ForEach(p => p.HpdLink = hpdLinkForInsertion);
                    }

                    // Each group consumes the free position, even on update. The next group then
                    // takes the next unused position.
                    allUsedPositions.Add(freePosition);
                    freePosition = allUsedPositions.FirstUnusedValue();
                }

                RemoveOldFTRowsFromCpm(transaction, cpmPinsGroupedByHpdLink, mappingInfoRecord, mapping);

                mappingData = FileManager.SerializeObject(mapping);
            }
            else
            {
                mappingData = OverwriteFTWithNewRows(transaction, pinInfos, mappingInfoRecord);
            }

            // The updated mapping is saved at once under "FT_map" in both paths.
            storage.StorageSaveImmediately(fid, "FT_map", mappingData, fastAccess);
            return true;
        }

        /// <summary>
        /// Writes one function-template row per plug group, starting at availablePosition and
        /// availableHpdLink and incrementing both per group. It also records each pin's guid under
        /// its group's HpdLink in mappingLinkData.
        /// </summary>
        protected override void IterateParts(IDbTransaction transaction, IEnumerable<PinInfo> parts, MappingInfoRecord mir, int availablePosition, int availableHpdLink, MappingLinkData mappingLinkData)
        {

            foreach (var pinInfosForOnePlug in GetGroupedPins(parts))
            {
                var representativePin = pinInfosForOnePlug.FirstOrDefault();

                if (representativePin == null)
                {
                    RedPillMod.Fail("developer.two", "(IterateParts) PinInfo is null, nothing to copy, " +
                        "this indicates that something is super wrong and should be remedied!");
                    continue;
                }

                var fd = FunctionDefinitionFactory.GetFunctionDefinition(representativePin, true);
                // The factory returns the storage logic matching the representative pin's function
                // definition. That logic builds the row, except for pins without a definition, as
                // handled below.
                StorageLogicForConnector sltPin = FunctionTemplateFactory.GetFunctionTemplateUpdater(fd);

                PinInfo representantivePinCopy = sltPin.CopyHpdPart(representativePin);

                var availableHpdLinkForPlug = availableHpdLink;

                foreach (var pin in pinInfosForOnePlug.OrderBy(pi => pi.FunctionDefinitionPinOrder))
                {
                    mappingLinkData.Add(availableHpdLinkForPlug, GetGuid(pin));
                    pin.HpdLink = availableHpdLinkForPlug;
                }

                // Called after the mapping loop, so the loop above sees the pin order from before
                // any repair.
                CheckAndRepairPinOrder(pinInfosForOnePlug);

                // Pins without an assigned definition get their properties fused for the
                // category's naming pin type. The copy then takes over the naming fields that
                // CopyHpdPart does not copy. Unless the naming type is Terminal, this instance
                // builds the row instead of the factory's logic.
                if (!representativePin.HasAssignedFunctionDefinition())
                {
                    var pinTypeForNaming = FunctionDefinition.GetPinTypeForNamingFromCategory((int)FunctionDefCategory);

                    foreach (var pinInfo in pinInfosForOnePlug)
                    {
                        pinInfo.FuseProperties(pinTypeForNaming);
                    }
                    //Bugfixing Pin properties lost for pins without defined Function Definition
                    representantivePinCopy.Name = representativePin.Name;
                    representantivePinCopy.PlugDesignation = representativePin.PlugDesignation;
                    representantivePinCopy.ContactCoilIndex = representativePin.ContactCoilIndex;
                    representantivePinCopy.Level = representativePin.Level;
                    representantivePinCopy.PinType = pinTypeForNaming;
                    if (pinTypeForNaming != PinType.Terminal)
                    {
                        sltPin = this;
                    }
                }

                FillPartWithConnectionPointDesignations(representantivePinCopy, pinInfosForOnePlug);

                var sqlData = sltPin.GetDefaultCpmRow(mir.CpmPartId, mir.CpmVariantId, availablePosition, availableHpdLink, representantivePinCopy);
                new Insert(Cpm.FunctionTemplate.TableName, sqlData)
                    .Execute(transaction);

                availablePosition++;
                availableHpdLink++;
            }
        }

        /// <summary>
        /// When all pins share one pin order, they are renumbered 0..n-1 in enumeration order. For
        /// example, three pins all at order 0 become 0, 1 and 2. A single pin is set to 0, and an
        /// empty sequence is left alone.
        /// </summary>
        private static void CheckAndRepairPinOrder(IEnumerable<PinInfo> pinInfos)
        {
            var pinPositionsAreIdentical = pinInfos.Distinct(pi => pi.FunctionDefinitionPinOrder).Count() == 1;
            if (pinPositionsAreIdentical)
            {
                for (int i = 0; i < pinInfos.Count(); i++)
                {
                    pinInfos.ElementAt(i).FunctionDefinitionPinOrder = i;
                }
            }
        }

        /// <summary>
        /// Appends the group's designations to part in pin order. With a known definition, each
        /// slot up to the larger of the connection-point count and the highest pin order + 1 gets
        /// that pin's designations, or one blank. Without one, the pins' designations are simply
        /// concatenated.
        /// </summary>
        private void FillPartWithConnectionPointDesignations(PinInfo part, IEnumerable<PinInfo> groupedPinInfos)
        {
            var groupedPins = groupedPinInfos as PinInfo[] ?? groupedPinInfos.ToArray();
            var firstPin = groupedPins.FirstOrDefault();
            var fd = FunctionDefinitionFactory.GetFunctionDefinition(firstPin, true);
            if (fd != null)
            {
                //Fill CPD with blank Strings for each untracked Pin to make the number of CPDs consitent with number of pins.

                var maxPinPosition = groupedPins.Max(p => p.FunctionDefinitionPinOrder);

                for (int i = 0; i < Math.Max(fd.ConnectionPoints.Length, maxPinPosition + 1); i++)
                {
                    var pinWithSpecifiedOrder = groupedPins.FirstOrDefault(pi => pi.FunctionDefinitionPinOrder == i);
                    var cpdsToAdd = part.ConnectionPointDesignations;
                    var cpdsFromPinOrPlaceholders = pinWithSpecifiedOrder != null && pinWithSpecifiedOrder.ConnectionPointDesignations.Any()
                          ? pinWithSpecifiedOrder.ConnectionPointDesignations
                          : new StringList { string.Empty };
                    cpdsToAdd.AddRange(cpdsFromPinOrPlaceholders);
                    // Skips the slots covered by a multi-designation pin. For example, with 4
                    // connection points, order 0 holding A and B, and order 2 holding C, the
                    // result is A, B, C and one blank.
                    i += Math.Max(pinWithSpecifiedOrder?.ConnectionPointDesignations.Count ?? 1, 1) - 1; //Subtract 1 because of for-cycle continuation.
                }
            }
            else
            {
                foreach (var pinInfo in groupedPins.OrderBy(pi => pi.FunctionDefinitionPinOrder))
                {
                    pinInfo.ConnectionPointDesignations.ForEach(cpd => part.ConnectionPointDesignations.Add(cpd));
                }
            }
        }

        /// <summary>
        /// Rebuilds the pins of one CPM row into pins. There is one pin per designation slot of the
        /// row. An existing pin matched by pin order is reused, and a missing pin is created from
        /// the row. The row's function definition wins, and the pins' own definition is used when
        /// the row's cannot be resolved.
        /// </summary>
        protected override void UpdatedPart(ILookup<string, PinInfo> hpdPinsInfo, MasterDataRow p8Data, List<PinInfo> pins)
        {
            var plugp8Data = (PlugRow)p8Data;
            // The designations are cloned, so filling pins below does not alter the row's own
            // list.
            var cpdsFromP8Data = plugp8Data.ConnectionPointDesignations.CloneAllInMemory().ToList();

            var fd = FunctionDefinitionFactory.GetFunctionDefinition(plugp8Data.FunctionDefinitionCategory, plugp8Data.FunctionDefinitionGroup, plugp8Data.FunctionDefinitionId, true);
            var existingPinsforUpdate = hpdPinsInfo.SelectMany(group => group).Where(pi => plugp8Data.Guids.Contains(pi.ID)).ToList();

            if (DoNotSynchronizeWithCpm)
            {
                pins.AddRange(existingPinsforUpdate);
                return;
            }

            CheckAndRepairPinOrder(existingPinsforUpdate);

            var fdForDiscoveredPins = FunctionDefinitionFactory.GetFunctionDefinition(existingPinsforUpdate.FirstOrDefault(), true);

            if (fd == null)
            {
                if (fdForDiscoveredPins == null)
                {
                    RedPillMod.Fail("developer.two", "Invalid function definition in CPM database and/or pin chunk.");
                    pins.AddRange(existingPinsforUpdate);
                    return;
                }

                fd = fdForDiscoveredPins;
            }

            RedPillMod.Assert(fd.ConnectionPoints.Length <= cpdsFromP8Data.Count, "developer.one",
                "Missing CPDs from P8 to create new pins.");

            // True when the row's definition differs from the one the pins carry. Only then are
            // existing pins re-enabled or disabled.
            var wtfIsTheFDFromPinInfos = !fd.Equals(fdForDiscoveredPins);

            StorageLogicForConnector UpdatedPinInfoTransformer = FunctionTemplateFactory.GetFunctionTemplateUpdater(fd);
            for (int i = 0; i < cpdsFromP8Data.Count; i++)
            {
                var existingPin = existingPinsforUpdate.FirstOrDefault(pi => pi.FunctionDefinitionPinOrder == i);
                // A slot is enabled for a variable definition, or when it lies within the
                // definition's connection points and that point is standard. Extra designations
                // beyond the points stay disabled unless the definition is variable.
                bool shouldPinBeEnabled = fd.IsVariable || (i < fd.ConnectionPoints.Length && fd.ConnectionPoints[i].Type == PlatformCore.FunctionDefinitions.Generated.Pin.ConnPointType.ConnPointStandard);

                if (existingPin == null)
                {
                    existingPin = UpdatedPinInfoTransformer.GetDefaultHpdPart(p8Data).Clone(false);
                    UpdatedPinInfoTransformer.UpdatePartProperties(existingPin, p8Data);
                    existingPin.FunctionDefinitionPinOrder = i;
                    existingPin.Enabled = shouldPinBeEnabled;
                    existingPin.ConnectionPointDesignations.Add(cpdsFromP8Data[i]);

                    //Overriding functiond definition for new pins from pin info
                    var pinName = ExtractNameFromPinInfo(existingPin);
                    var pinnKey = CreatePinKey(pinName, existingPin.Level, existingPin.PlugDesignation);
                    // When nothing matches, FirstOrDefault gives a default pair with a null key.
                    // The key comparison then rejects it, and only a matching pattern item marks
                    // the new pin customized with its lengths.
                    var foundItem = _connectorPinPattern?.FirstOrDefault(item => item.Key == pinnKey);
                    if (foundItem != null && foundItem?.Key == pinnKey)
                    {
                        existingPin.Customized = true;
                        existingPin.WireAddOnLen = foundItem.Value.Value.AdditionalLengthVH;
                        existingPin.StripLength = foundItem.Value.Value.StrippingLengthVH;
                    }

                }
                else
                {
                    if (wtfIsTheFDFromPinInfos)
                    {
                        existingPin.Enabled = shouldPinBeEnabled;
                    }

                    // An existing pin takes as many consecutive designations as it had before, at
                    // least one, and the index jumps past them. For example, a pin that had 2
                    // designations, with row designations A, B and C, gets A and B, and the next
                    // slot is 2.
                    var cpdsToTake = Math.Max(existingPin.ConnectionPointDesignations.Count, 1);
                    UpdatedPinInfoTransformer.UpdatePartProperties(existingPin, plugp8Data);
                    existingPin.ConnectionPointDesignations.Clear();
                    for (int cpdIndex = i; cpdIndex < (cpdsToTake + i) && cpdIndex < cpdsFromP8Data.Count; cpdIndex++)
                    {
                        existingPin.ConnectionPointDesignations.Add(cpdsFromP8Data[cpdIndex]);
                    }

                    i += cpdsToTake - 1;
                }

                existingPin.FunctionDefinitionRowOrder = plugp8Data.FunctionDefinitionRowOrder;
                existingPin.PinType = FunctionDefinition.GetPinTypeForNamingFromCategory(fd.Category);
                pins.Add(existingPin);
            }

        }

        protected override string GetHpdName(PinInfo pin) => pin.Name;

        /// <summary>
        /// Reads the super-pin chunk inside a serializable transaction. It updates the existing
        /// super-pin renderable, or creates one when none is recorded but CPM rows exist. It writes
        /// the scene, the mapping when GetMasterDataRows reported changes, and "superpin_info"
        /// under fakeFid, then commits.
        /// </summary>
        private byte[] GetChunkSuperPin(MasterDataStorage storage, int fid, string name, bool onlyQuickAccess, int currentFid, int fakeFid, Connection connection)
        {
            using (var transaction = SqlHelper.BeginTransaction(connection, IsolationLevel.Serializable))
            {
                bool tainted = false;
                var mapping = storage.DeserializeMappingLinkData(fid, onlyQuickAccess);
                var masterDataRows = GetMasterDataRows(currentFid, transaction, ref tainted, onlyQuickAccess, mapping);

                var originalData = storage.GetDataBuffer(fid, name, onlyQuickAccess);
                SuperPinInfo superpininfo = null;
                if (IsDataBufferOK(originalData))
                {
                    superpininfo = FileManager.DeserializeObject(originalData) as SuperPinInfo;
                }

                byte[] data;
                using (var context = new LoadingContext("ExchangeGeomtetrics-SaveCreateConnectorNodes"))
                {
                    if (superpininfo != null && superpininfo.ID != null && !superpininfo.ID.IsEmpty())
                    {
                        var subSupers = storage.DeserializeScene(fid, context);
                        UpdateSuperpin(GetUpdatedEntities(superpininfo.Pins, masterDataRows), superpininfo, subSupers, context);
                        storage.SerializeScene(fakeFid, subSupers);
                    }
                    else if (masterDataRows.Any())
                    {
                        var subSupers = storage.DeserializeScene(fid, context);
                        CreateSuperpin(GetUpdatedEntities(new List<PinInfo>(), masterDataRows), out superpininfo, subSupers, context);
                        storage.SerializeScene(fakeFid, subSupers);
                    }
                }

                if (tainted)
                {
                    storage.SaveDataBuffer(fakeFid, "FT_map", FileManager.SerializeObject(mapping), false);
                }

                data = FileManager.SerializeObject(superpininfo);
                storage.SaveDataBuffer(fakeFid, "superpin_info", data, false);
                transaction.Commit();
                return data;
            }
        }

        /// <summary>
        /// Creates a fresh super-pin renderable under root, gives it the pins and records its ID
        /// and pins in the new info. Null pins yield an info with no ID.
        /// </summary>
        private void CreateSuperpin(List<PinInfo> pins, out SuperPinInfo superpininfo, SceneNode root, LoadingContext context)
        {
            superpininfo = new SuperPinInfo();
            if (pins == null)
            {
                return;
            }

            var r = GetNewSuperPinR(new RenderableParams { LoadingContext = context });
            root.Renderable.Add(r);
            r.SetPins(pins);

            superpininfo.ID = r.ID;

            superpininfo.Pins = new PinInfoList(pins);
        }

        private void UpdateSuperpin(List<PinInfo> pins, SuperPinInfo superpin, SceneNode root, LoadingContext context)
        {
            R3DSuperPin r;
            // Reuses the first super-pin-typed node whose renderable really is an R3DSuperPin.
            // Otherwise it adds a new one and updates the recorded ID to match.
            if (root.AllSubNodes().ToArray().FirstOrDefault(n => n.RenderableType == RENDERABLE_TYPE.R3DSuperPin || n.RenderableType == RENDERABLE_TYPE.R3DLibFileCon)?.Renderable is R3DSuperPin rr)
            {
                r = rr;
            }
            else
            {
                r = GetNewSuperPinR(new RenderableParams { LoadingContext = context });
                root.Renderable.Add(r);
                superpin.ID = r.ID;
            }

            r.SetPins(pins);

            superpin.Pins = new PinInfoList(pins);
        }

        /// <summary>
        /// Reads the pin chunk inside a serializable transaction. It returns null when the part
        /// keeps a super-pin chunk instead, or when the stored bytes are not a PinInfoList.
        /// Otherwise it merges CPM rows into the pins, rebuilds renderables, saves "pin_list", and
        /// saves the mapping if GetMasterDataRows changed it, all under fakeFid.
        /// </summary>
        protected byte[] GetChunkPin(MasterDataStorage storage, int fid, string name, bool onlyQuickAccess, int currentFid, int fakeFid, Connection connection)
        {
            using (var transaction = SqlHelper.BeginTransaction(connection, IsolationLevel.Serializable))
            {
                var originalData = storage.GetDataBuffer(fid, name, onlyQuickAccess);

                PinInfoList originalPins;
                if (!IsDataBufferOK(originalData))
                {
                    if (IsDataBufferOK(storage.GetDataBuffer(fid, "superpin_info", onlyQuickAccess)))
                    {
                        return null;
                    }
                    originalPins = new PinInfoList(); //No original pins
                }
                else
                {
                    originalPins = FileManager.DeserializeObject(originalData) as PinInfoList;
                    if (originalPins == null)
                    {
                        //Something is wrong, we can't do anything about it. Just "Houston, we have a problem!"
                        return null;
                    }
                }

                var mapping = storage.DeserializeMappingLinkData(fid, onlyQuickAccess);

                bool tainted = false;
                var masterDataRows = GetMasterDataRows(currentFid, transaction, ref tainted, onlyQuickAccess, mapping);
                var masterDataRow = masterDataRows.FirstOrDefault();
                // The first row's type decides the plug kind for the whole chunk. No rows at all
                // counts as Connector. This must come before FillConnectionPointPattern, because
                // pattern keys depend on it.
                _typeOfImportedPlug = masterDataRow is TerminalRow ? PlugType.Terminal
                    : (masterDataRow is PlcRow ? PlugType.ConnectableObject : PlugType.Connector);
                
                var importStatus = storage.GetImportStatus(currentFid);
                // The pattern is loaded both for imported geometry and while an import is being
                // retired. Rotation in CreateRenderables happens only for imported geometry.
                if (importStatus == GeometryImportStatus.GeometryImported || importStatus == GeometryImportStatus.ImportRetirementInProcess)
                {
                    FillConnectionPointPattern(transaction, currentFid);
                }

                var pinsToUpdate = GetUpdatedEntities(originalPins, masterDataRows);

                CreateRenderables(storage, fid, fakeFid, pinsToUpdate, currentFid, transaction);

                if (tainted)
                {
                    storage.SaveDataBuffer(fakeFid, "FT_map", FileManager.SerializeObject(mapping), false);
                }

                originalData = FileManager.SerializeObject(new PinInfoList(pinsToUpdate));

                storage.SaveDataBuffer(fakeFid, "pin_list", originalData, onlyQuickAccess);
                transaction.Commit();

                return originalData;
            }
        }

        /// <summary>
        /// Loads the scene of fid, undoes the macro's main-handle rotation when geometry is
        /// imported, syncs pin renderables with pins, and writes the scene under fakeFid.
        /// </summary>
        protected virtual void CreateRenderables(MasterDataStorage storage, int fid, int fakeFid, List<PinInfo> pins, int currentFid, IDbTransaction transaction)
        {
            using (var context = new LoadingContext("ExchangeGeomtetrics-SaveCreateConnectorNodes"))
            {
                context.InstanceMaterialResolver = new StdSystemMaterialStyleResolver();
                var root = storage.DeserializeScene(fid, context);

                if (storage.GetImportStatus(currentFid) == GeometryImportStatus.GeometryImported)
                {
                    var macro = ObtainQuadato3DMacro(storage, currentFid, transaction);
                    if (macro != null)
                    {
                        RotateConnector(root, macro);
                    }
                }

                UpdatePinRenderables(storage, currentFid, root, pins, context);

                storage.SerializeScene(fakeFid, root);
            }
        }

        /// <summary>
        /// Applies the inverse of the macro's main-handle orientation to every node, leaving
        /// translation and scale out. Handle nodes get an extra rotation about their own
        /// translation, T(t) * R * T(-t), composed before their existing matrix. File groups nested
        /// in a file group are skipped, so only top-level groups rotate.
        /// </summary>
        private void RotateConnector(SceneNode root, Quadato3DMacro macro)
        {
            macro.MainHandleTransformation.Decompose(out var position, out var orientation, out var scale);
            foreach (var node in root.ChildrenFlat())
            {
                if (node.Renderable is R3DFileGroup childNode)
                {
                    if (childNode?.Parent is R3DFileGroup) //needs to be checked just for 3D handle
                    {
                        continue;
                    }
                }

                var transform = Matrix4.FromQuaternion(orientation).Inverse();
                if (node.Renderable is R3DHandleBase)
                {
                    var centeredRotation = Matrix4.FromTranslation(node.Translation)
                        * Matrix4.FromQuaternion(orientation)
                        * Matrix4.FromTranslation(-node.Translation);
                    transform = transform * centeredRotation * node.MatrixTransform.Matrix;
                }
                else
                {
                    transform = transform * node.MatrixTransform.Matrix;
                }

                node.MatrixTransform = new Matrix4Transform(transform);
            }
        }

        /// <summary>
        /// Prefers the macro cached in storage. Otherwise it reads the macro by part number from
        /// the actual library file, and returns null when the part number is empty.
        /// </summary>
        private Quadato3DMacro ObtainQuadato3DMacro(MasterDataStorage masterDataStorage, int currentFid, IDbTransaction transaction)
        {
            //We don't keep this macro. Result of this function is used only for determination of connector rotation
            var macro = masterDataStorage.Get3DMacro(currentFid);
            if (macro != null)
            {
                return macro;
            }

            var partNumber = GetPartNumberFromFid(currentFid, transaction);

            if (!partNumber.IsNullOrEmpty())
            {
                return Singleton<PlatformBridgeApi>.Instance.ReadQuadatoMacro(partNumber, GetMacro(partNumber, transaction), Connection.LoadFromFile(Core.Settings.Settings.GetActualLibrary()));
            }

            return null;
        }

        private void UpdatePinRenderables(MasterDataStorage storage, int currentFid, SceneNode root, List<PinInfo> pinsForUpdate, LoadingContext context)
        {
            // Keyed by pin ID, so IDs must be unique: ToDictionary throws on duplicates. Pins
            // still left after the loop have no renderable yet and are placed by PlacePins.
            var cachedPinOnPosition = pinsForUpdate.ToDictionary(pin => pin.ID, pin => pin); //Existing cached pins
            var pinRenderables = root.AllSubNodes().Where(n => n.RenderableType == RENDERABLE_TYPE.R3DPin).ToList();
            var noPinsToReuse = pinRenderables.IsEmpty();

            foreach (var pin in pinRenderables)
            {
                if (pin.Renderable is R3DPinBase r)
                {
                    // A renderable whose ID matches a pin is refreshed with that pin's name, color
                    // and info. A renderable with no matching pin is disposed.
                    if (cachedPinOnPosition.TryGetValue(r.ID, out var oldPinInfo))
                    {
                        r.Name = oldPinInfo.Name;
                        if (r is R3DPin r3DPinFixedSize)
                        {
                            r3DPinFixedSize.SetColorSpec(oldPinInfo.Color);
                            r3DPinFixedSize.PinInfo = oldPinInfo;
                        }
                        cachedPinOnPosition.Remove(r.ID);
                    }
                    else
                    {
                        r.Dispose();
                    }
                }
            }

            PlacePins(cachedPinOnPosition, root, context);

            //Here we update pin positions because new Imported geometry must be placed according to bounding box of original geometry
            //Update position of and only of the PinInfos which were creted because there were no existing Renderables
            if (noPinsToReuse && pinsForUpdate.Any() && storage.GetImportStatus(currentFid) == GeometryImportStatus.GeometryImported)
            {
                UpdatePinsPositionsForImportedGeometry(root, pinsForUpdate);
            }
        }

        /// <summary>
        /// Creates renderables for the pins not matched to existing ones. With a pattern, pins
        /// whose key matches take that entry's position and direction. The rest take the leftover
        /// pattern entries in pattern order while they last, if enabled. Disabled pins, or pins
        /// left after the entries run out, are laid out at placeholder vertices.
        /// </summary>
        private void PlacePins(Dictionary<string, PinInfo> updatedPins, SceneNode root, LoadingContext context)
        {
            var rp = new RenderableParams { LoadingContext = context };

            LinkedList<ConnectorPinPatternItem> connItems = null;

            var pinsToPlaceFallback = new List<PinInfo>();

            if (HasConnectionPointPattern)
            {
                var patternSctructured = StructureConnectionPattern(_connectorPinPattern);

                foreach (var pinInfo in updatedPins)
                {
                    var pinKey = CreatePinKey(pinInfo.Value.Name, pinInfo.Value.Level.IsNullOrEmpty() ? "0" : pinInfo.Value.Level, pinInfo.Value.PlugDesignation);

                    if (GetDataFromStructuredPattern(patternSctructured, pinKey, out var position, out var direction))
                    {
                        CreatePinRenderable(root, pinInfo.Value, rp, position, direction);
                    }
                    else
                    {
                        pinsToPlaceFallback.Add(pinInfo.Value);
                    }
                }

                connItems = PrepareFallbackPatternItems(patternSctructured);
            }
            else
            {
                connItems = _connectorPinPattern.Select(item => item.Value).ToLinkedList();
                pinsToPlaceFallback.AddRange(updatedPins.Values);
            }

            var pinCount = updatedPins.Count();

            var index = 0;

            foreach (var pinInfo in pinsToPlaceFallback)
            {
                if (connItems.Count > 0 && pinInfo.Enabled)
                {
                    var point = connItems.First().PositionWithOffset;
                    var direction = connItems.First().Direction;
                    CreatePinRenderable(root, pinInfo, rp, point, direction);
                    connItems.RemoveFirst();
                }
                else
                {
                    var pinRadius = (float)LibrarySettings.Instance.PinSize.NumVal;
                    // pinCount counts all pins being placed, while index advances only for
                    // placeholders. Placeholders therefore occupy the first vertices of a
                    // pinCount-sided layout.
                    var placeholderPosition = Math2D.IthVertexOfAnArray(pinCount, index++, pinRadius);
                    var placeholderDirection = Vector3.UnitZ;
                    CreatePinRenderable(root, pinInfo, rp, placeholderPosition, placeholderDirection);
                }
            }
        }

        /// <summary>
        /// Merges the entries that matching left unused back into one list, ordered by the sequence
        /// numbers assigned in StructureConnectionPattern. Those numbers are unique, so the sorted
        /// dictionary never receives a duplicate key.
        /// </summary>
        private LinkedList<ConnectorPinPatternItem> PrepareFallbackPatternItems(Dictionary<string, LinkedList<KeyValuePair<int, ConnectorPinPatternItem>>> patternSctructured)
        {
            var patternItems = new SortedDictionary<int, ConnectorPinPatternItem>();

            foreach (var entry in patternSctructured)
            {
                foreach (var item in entry.Value)
                {
                    patternItems.Add(item.Key, item.Value);
                }
            }

            return patternItems.Values.ToLinkedList();
        }

        /// <summary>
        /// Groups pattern items by key while keeping their overall order as a sequence number. For
        /// example, keys [1], [2], [1] give "[1]" → (0, a), (2, c) and "[2]" → (1, b).
        /// </summary>
        private Dictionary<string, LinkedList<KeyValuePair<int, ConnectorPinPatternItem>>> StructureConnectionPattern(List<KeyValuePair<string, ConnectorPinPatternItem>> connectorPinPattern)
        {
            var patternSctructured = new Dictionary<string, LinkedList<KeyValuePair<int, ConnectorPinPatternItem>>>();

            int order = 0;

            foreach (var item in connectorPinPattern)
            {
                if (!patternSctructured.ContainsKey(item.Key))
                {
                    var beginning = new LinkedList<KeyValuePair<int, ConnectorPinPatternItem>>();
                    beginning.AddLast(new KeyValuePair<int, ConnectorPinPatternItem>(order++, item.Value));
                    patternSctructured.Add(item.Key, beginning);
                }
                else
                {
                    patternSctructured[item.Key].AddLast(new KeyValuePair<int, ConnectorPinPatternItem>(order++, item.Value));
                }
            }

            return patternSctructured;
        }

        private void CreatePinRenderable(SceneNode root, PinInfo pinInfo, RenderableParams rp, Point3 position, Vector3 direction)
        {
            var crossSection = 0f;
            if (_macroCrossSection != null)
            {
                // Uses the radius of a circle whose area is the macro's cross-section, r = sqrt(A
                // / π). An area of 2 gives about 0.798. Without one, half the library pin size is
                // used.
                crossSection = MathUtils.Sqrt((float)(_macroCrossSection.NumVal / (float)Math.PI));
            }
            else
            {
                crossSection = (float)(LibrarySettings.Instance.PinSize.NumVal * 0.5);
            }

            var pinRenderable = GetNewPinR(rp, position, direction, crossSection);

            pinRenderable.PinSize.UNIT = LibrarySettings.Instance.PinSize.UNIT;
            pinRenderable.Name = pinInfo.Name;
            pinRenderable.PinInfo = pinInfo;
            // The renderable takes the pin's ID, so UpdatePinRenderables can match it to the pin
            // on the next read.
            pinRenderable.CreateNewID(true, true, pinInfo.ID);
            root.Renderable.Add(pinRenderable);
        }

        /// <summary>
        /// Consumes the first unused entry for the key and drops the key once it is empty. Several
        /// pins with the same key therefore take successive entries, and extra pins fall through to
        /// the fallback placement.
        /// </summary>
        private bool GetDataFromStructuredPattern(Dictionary<string, LinkedList<KeyValuePair<int, ConnectorPinPatternItem>>> pinPattern, string pinKey, out Point3 position, out Vector3 direction)
        {

            if (pinPattern.TryGetValue(pinKey, out var value))
            {
                position = value.First().Value.PositionWithOffset;
                direction = value.First().Value.Direction;
                value.RemoveFirst();
                if (value.Count == 0)
                {
                    pinPattern.Remove(pinKey);
                }

                return true;
            }

            position = Point3.Invalid;
            direction = Vector3.Invalid;
            return false;
        }

        /// <summary>
        /// Moves pins by the minimum corner of the imported geometry's bounding box. The box is
        /// computed once and cached in _bbox. Only direct children of the root that are R3DPin are
        /// considered.
        /// </summary>
        private void UpdatePinsPositionsForImportedGeometry(SceneNode root, IEnumerable<PinInfo> updatedPins)
        {
            //Get pin renderables from root node and put them into Dictionary.
            var pinsDictionary = root.Renderable.Children.OfType<R3DPin>().ToDictionary(pin => pin.PinInfo.ID);

            _bbox = _bbox.IsValid() ? _bbox : GetImportedGeometryBoundingBox(root);

            foreach (var pinInfo in updatedPins)
            {
                if (pinsDictionary.TryGetValue(pinInfo.ID, out var pin))
                {
                    pin.Center += _bbox.min;
                }
            }
        }

        private string GenerateConnectionPointDesignation(StringList cpds)
        {
            // Inverse of the split in GetMasterDataRow: the designations are joined with the same
            // separator for the CPM column.
            return string.Join(MasterDataConstants.CpmConnPointSeparator.ToString(), cpds);
        }

        /// <summary>
        /// Picks the name used for pattern matching. A connectable object uses the pin name, or its
        /// designation string when the name is empty. A terminal always uses the designation
        /// string, and a connector uses the name.
        /// </summary>
        private string ExtractNameFromPinInfo(PinInfo pin)
        {
            switch (_typeOfImportedPlug)
            {
                case PlugType.ConnectableObject:
                    if (!string.IsNullOrEmpty(pin.Name))
                    {
                        return pin.Name;
                    }

                    return pin.ConnectionPointDesignationString;
                case PlugType.Terminal:
                    return pin.ConnectionPointDesignationString;
            }

            return pin.Name; //Connector (we hope...)
        }

        private static R3DSuperPin GetNewSuperPinR(RenderableParams rndParams)
        {
            // The super pin's size is half the library pin size, in the library's unit.
            var pinSize = (float) (LibrarySettings.Instance.PinSize.NumVal * 0.5);
            var r = new R3DSuperPin(Point3.Zero, pinSize, Vector3.Zero, rndParams, 0, 2)
            {
                Name = Singleton<LRS>.Instance["Graphics", typeof(R3DSuperPin).Name, ""],
                Color = LibrarySettings.Instance.SuperPinColor,
            };
            r.PinSize.UNIT = LibrarySettings.Instance.PinSize.UNIT;
            return r;
        }

        private static R3DPin GetNewPinR(RenderableParams rndParams, Point3 center, Vector3 direction, float radius)
        {
            var r = new R3DPin(center, radius, Vector3.Zero, rndParams, 0)
            {
                Name = Singleton<LRS>.Instance["Graphics", typeof(R3DPin).Name, ""],
                Color = LibrarySettings.Instance.PinColor,
            };

            r.Orientation = direction;
            return r;
        }

        private int GetMasterGender(IDbTransaction transaction, MappingInfoRecord mir)
        {
            // Selects this part and variant's row in the gender-and-mechanical-design category.
            // Its function-definition id is the master gender, and it is -1 when no such row
            // exists.
            var expr = (Cpm.FunctionTemplate.Id == mir.CpmPartId) & (Cpm.FunctionTemplate.VariantId == mir.CpmVariantId)
                & (Cpm.FunctionTemplate.FunctionDefCategory == FuncDefCategory.GenderAndMechanicalDesign);
            var functionDefinitionRow = GetFuncDefRowType(transaction, expr);
            return functionDefinitionRow.FunctionId;
        }

        /// <summary>
        /// Returns the id and group of the first row matching expr, both -1 when none matches. The
        /// columns are unboxed as short.
        /// </summary>
        private FuncDefGroupAndId GetFuncDefRowType(IDbTransaction transaction, SqlExpr expr)
        {
            var record = new Select(Cpm.FunctionTemplate.FunctionDefId,
                                    Cpm.FunctionTemplate.FunctionDefGroup)
            {
                Top = 1,
                From = Cpm.FunctionTemplate.TableName,
                Where = expr,
            }.GetRow(transaction);

            var funcDef = new FuncDefGroupAndId
            {
                FunctionGroup = -1,
                FunctionId = -1
            };

            if (record != null)
            {
                funcDef.FunctionId = (short)record[Cpm.FunctionTemplate.FunctionDefId];
                funcDef.FunctionGroup = (short)record[Cpm.FunctionTemplate.FunctionDefGroup];
            }

            return funcDef;
        }

        /// <summary>
        /// A pin without gender gets the default id for the master gender. Otherwise the two lookup
        /// tables combine pin gender and master gender; any missing entry yields 0.
        /// </summary>
        private int ChangePinGenderViaMasterGender(int masterGender, int pinGender, int fdGroup)
        {
            // default function definition
            if (pinGender == (int)PlatformCore.FunctionDefinitions.Generated.Pin.PiGender.None)
            {
                return GetDefaultFunctionDefinitionIdAccordingToGender(masterGender, fdGroup);
            }

            _pinGroups.TryGetValue(pinGender, out int group);
            int key = group + masterGender * 100;
            _cpmPinGenders.TryGetValue(key, out int intPinGender);
            return intPinGender;
        }

        /// <summary>
        /// For group 99, the gender itself is used as the id, or DefaultFuncDefId when the gender
        /// is None. For other groups, plug, socket and plain pin genders map to their own ids, and
        /// anything else maps to Undefined.
        /// </summary>
        private int GetDefaultFunctionDefinitionIdAccordingToGender(int gender, int fdGroup)
        {
            if (fdGroup == 99)
            {
                if (gender == (int)PlatformCore.FunctionDefinitions.Generated.Pin.PiGender.None)
                {
                    return DefaultFuncDefId;
                }

                return gender;
            }
            short default_FD = gender switch
            {
                (int)PinGender.PlugPin => (int)PlatformCore.FunctionDefinitions.Generated.Pin.FdId.PlugPin,
                (int)PinGender.SocketPin => (int)PlatformCore.FunctionDefinitions.Generated.Pin.FdId.SocketPin,
                (int)PinGender.Pin => (int)PlatformCore.FunctionDefinitions.Generated.Pin.FdId.Pin,
                _ => (int)PlatformCore.FunctionDefinitions.Generated.Pin.FdId.Undefined
            };
            return default_FD;
        }

        protected PinInfoGroupingKey GetGroupingKeys(PinInfo pInfo)
        {
            return new PinInfoGroupingKey(pInfo.Name,
                                   pInfo.PlugDesignation,
                                   pInfo.ContactCoilIndex,
                                   pInfo.Level,
                                   pInfo.FunctionDefinitionRowOrder);
        }

        /// <summary>
        /// Writes the default group and id for a row with cpdCount designations. The group stays
        /// ReducePin unless there are 0 or 1 designations and the master gender is not SocketPin,
        /// in which case DefaultFuncDefGroup() is used. The id follows from the master gender and
        /// the chosen group.
        /// </summary>
        protected virtual void AddDefaultFuncDef(SqlData data, int cpdCount)
        {
            int funcDefGroup = (int)PhyType.ReducePin;

            if (cpdCount == 1 || cpdCount == 0)
            {
                // because of different then default gender
                if (_masterGender != (int)PinGender.SocketPin)
                {
                    funcDefGroup = DefaultFuncDefGroup();
                }
            }

            data.Add(Cpm.FunctionTemplate.FunctionDefGroup, funcDefGroup);
            data.Add(Cpm.FunctionTemplate.FunctionDefId, GetDefaultFunctionDefinitionIdAccordingToGender(_masterGender, funcDefGroup));
        }

        /// <summary>
        /// Writes only the id column; the group and category must come from elsewhere in the row.
        /// The id is the pin gender of ftGroupAndId remapped through the master gender.
        /// </summary>
        protected virtual void AddFuncDef(SqlData data, FuncDefGroupAndId ftGroupAndId, int cpdCount)
        {
            var fdId = ChangePinGenderViaMasterGender(_masterGender, ftGroupAndId.FunctionId, ftGroupAndId.FunctionGroup);
            data.Add(Cpm.FunctionTemplate.FunctionDefId, fdId);
        }

        /// <summary>
        /// Copies only the name and function-definition fields. HpdLink, designations, plug
        /// designation and level are not taken over, and callers set them separately where needed.
        /// </summary>
        protected virtual PinInfo CopyHpdPart(PinInfo oldPart)
        {
            return new PinInfo
            {
                Name = oldPart.Name,
                FunctionDefinitionCategory = oldPart.FunctionDefinitionCategory,
                FunctionDefinitionGroup = oldPart.FunctionDefinitionGroup,
                FunctionDefinitionId = oldPart.FunctionDefinitionId,
                FunctionDefinitionRowOrder = oldPart.FunctionDefinitionRowOrder
            };
        }

        /// <summary>
        /// Bounding box of the imported geometry. It stays Box.Invalid until computed or assigned.
        /// </summary>
        private Box _bbox;

        public Box ImportedGeometryBoundingBox
        {
            get => _bbox;

            set => _bbox = value;
        }

        public GeometryImportStatus ImportStatus { get; set; }

        public GeometryImportStatus GeometryNotImportedImportStatus => GeometryImportStatus.GeometryNotImported;

        /// <summary>
        /// Delegates to the shared extension that builds fallback geometry for any storage logic
        /// with importable geometry.
        /// </summary>
        public virtual BaseRenderable_New CreateFallbackGeometry(object loadingContext, int fid, IDbTransaction transaction)
        {
            return StorageLogicExtensions.CreateFallbackGeometry(this, loadingContext, fid, transaction);
        }
    }

}
