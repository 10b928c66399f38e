/*
 * Translates a cable's tree of wires, shields, insulators and twists to and from function-template
 * rows in the CPM tables. On save, SavePart flattens the tree into wires and shields.
 * UpdateCPMFunctionTemplate then uses the "FT_map" buffer, which pairs each row's HpdLink with a
 * wire GUID, to update matched rows, insert new ones and drop stale ones. On load, GetChunk reads
 * the rows and decides which are shields, then either rebuilds the tree or rearranges the stored
 * one. It saves the resulting "cable_structure", and "FT_map" when flagged as changed, under the
 * fake fid. FillDefaultValuesForFT must run before rows are parsed, and UpdateCPMFunctionTemplate
 * sets _areAllUnitsTheSame before any cross-section string is built.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.LrsSystem;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.Core.Utils;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.PlatformCore.Props;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.MathLib.Styling;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows;
using QUADATO.Harness.StdProviders.Storage;
using Enums = QUADATO.Harness.PlatformCore.Enums;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
  public class StorageLogicForCable : StorageLogicForWireBase<CableEntWireBase>
  {

    /// <summary>
    /// Set to true at the start of each UpdateCPMFunctionTemplate call and cleared when two counted
    /// wires differ in unit; GetCrossSectionString reads it to choose the alternative string form,
    /// and it is false before any update has run.
    /// </summary>
    private bool _areAllUnitsTheSame;

    /// <summary>
    /// The entity ID serves as the second key of the FT_map and is compared with CableRow.Guid when
    /// hpd entities are matched to CPM rows.
    /// </summary>
    internal override string GetGuid(CableEntWireBase part)
    {
      return part.ID;
    }

    /// <summary>
    /// Builds the complete row for a new wire; a null Tag is written as an empty Idx1, and shields
    /// get the Shield characteristic, which DivideToWiresAndShields recognises when the rows are
    /// read back.
    /// </summary>
    internal override SqlData GetDefaultCpmRow(int cpmPartId, string cpmVariantId, int position, int hpdLink, CableEntWireBase part)
    {
      var data = new SqlData
      {
        {Cpm.FunctionTemplate.Id, cpmPartId},
        {Cpm.FunctionTemplate.Position, position},
        {Cpm.FunctionTemplate.HpdLink, hpdLink},
        {Cpm.FunctionTemplate.ConnectionDesignation, part.Name},
        {Cpm.FunctionTemplate.Idx1, part.Tag??""},
        {Cpm.FunctionTemplate.TerminalNumber, GetCrossSectionString(part)},
        {Cpm.FunctionTemplate.VariantId, cpmVariantId}
      };
      data.Add(Cpm.FunctionTemplate.FunctionDefCategory, Enums.FuncDefCategory.Wire);
      data.Add(Cpm.FunctionTemplate.FunctionDefGroup, (int)Enums.FuncDefGroup.Basic);
      data.Add(Cpm.FunctionTemplate.FunctionDefId, Enums.FuncDefId.Cce);

      if(part is CableEntShield)
        data.Add(Cpm.FunctionTemplate.FunctionDefCharacteristic, Enums.FuncDefCharacteristics.Shield);
      return data;
    }

    /// <summary>
    /// Only the name, shield tag and cross-section text change on update, so the row keeps its
    /// position, HpdLink, variant and function definition columns.
    /// </summary>
    internal override SqlData UpdateCpmRow(IDbTransaction transaction, MappingInfoRecord mir, int position, CableEntWireBase part)
    {
      var data = new SqlData
      {
        {Cpm.FunctionTemplate.ConnectionDesignation, part.Name},
        {Cpm.FunctionTemplate.Idx1, part.Tag??""},
        {Cpm.FunctionTemplate.TerminalNumber, GetCrossSectionString(part)}
      };
      return data;
    }

    internal override bool UpdateCPMFunctionTemplate(MasterDataStorage storage, int fid, bool fastAccess, int currentFid, IDbTransaction transaction, List<CableEntWireBase> parts)
    {
      // Without identifiers nothing is written and the FT_map is not saved.
      var mir = GetIdentifiers(transaction, currentFid);
      if(mir == null)
        return false;

      IEnumerable<SqlData> fUroData = SelectFTForSpecificRows(transaction, mir, FunctionRowID);
      // Rows still left in this dictionary after the loop below have no matching part and are
      // deleted by RemoveOldFTRowsFromCpm.
      var existedFunctionRows = GetCpmFunctionDataByHpdLink(fUroData);
      // New rows continue after the current maxima, e.g. maximum position 4 and HpdLink 7 give the
      // first inserted part position 5 and HpdLink 8.
      int maxPosition = GetMaximumPosition(transaction, mir.CpmPartId, mir.CpmVariantId) + 1;
      int maxHpdLink = GetMaximumHpdLink(transaction, mir.CpmPartId, mir.CpmVariantId) + 1;

      // Must run before rows are built, because it fills each part's Tag with its enclosing
      // shield's name, which becomes Idx1.
      BeforeUpdate(transaction, mir, parts);

      _areAllUnitsTheSame = true;
      UNIT settedUnit = default(UNIT);
      foreach(var wire in parts.Where(w => w is CableEntWire || (w is CableEntShield && ((CableEntShield) w).ActAsWire)))  // -- Do not take shields, if shield do not act as wire?
      {
        // The first counted wire fixes the reference unit, and the loop stops at the first
        // differing one, e.g. units A, A, B clear the flag at the third wire.
        if(settedUnit == default(UNIT))
          settedUnit = (UNIT)wire.CoreSize_VH.UNIT;
        else if((int)settedUnit != wire.CoreSize_VH.UNIT)
        {
          _areAllUnitsTheSame = false;
          break;
        }
      }

      // FT variant has to have one unit, if it is not mix, update cpm unit now, so parts saved now, are in this unit
      int quadatoUnit;
      // The variant holds a single unit, so it is rewritten only when every counted wire agrees
      // and the platform supports that unit; with mixed units the variant unit is left as it was.
      if(_areAllUnitsTheSame && FuncTemplateWireDimensionSolver.IsCrossSectionUnitSupportedInPlatform(settedUnit, out quadatoUnit))
      {
        var query = new Update(Cpm.Variant.TableName, new SqlData { { Cpm.Variant.WireCrossSectionUnit, quadatoUnit } })
        {
          Where = (Cpm.Variant.Id == mir.CpmPartId) & (Cpm.Variant.VariantId == mir.CpmVariantId)
        };
        query.Execute(transaction);
      }

      byte[] wiresHpdMap = storage.GetDataBuffer(fid, "FT_map", false);

      // With a usable map the rows are updated incrementally; otherwise they are all replaced.
      if(IsDataBufferOK(wiresHpdMap))
      {
        var linkData = (MappingLinkData)FileManager.DeserializeObject(wiresHpdMap);
        ClearMappingLinkData(linkData, existedFunctionRows);
        foreach(CableEntWireBase hpdStructureWire in parts)
        {
          // A GUID already in the map keeps its HpdLink row, which is updated in place and taken
          // off the removal list.
          if(linkData.TryGetBySecond(GetGuid(hpdStructureWire), out var index))
          {
            var query = new Update(GetCpmTable().TableName, UpdateCpmRow(transaction, mir, index, hpdStructureWire))
            {
              Where = GetExprForSpecificRowsOfFT(mir, FunctionRowID, index)
            };

            query.Execute(transaction);
            existedFunctionRows.Remove(index);
            continue;
          }

          // An unmapped part gets the next HpdLink and position, and the map records the pair so
          // the next save finds it.
          linkData.Add(maxHpdLink, GetGuid(hpdStructureWire));
          var query2 = new Insert(GetCpmTable().TableName, GetDefaultCpmRow(mir.CpmPartId, mir.CpmVariantId, maxPosition, maxHpdLink, hpdStructureWire));
          query2.Execute(transaction);

          maxPosition++;
          maxHpdLink++;
        }
        RemoveOldFTRowsFromCpm(transaction, existedFunctionRows, mir, linkData);
        wiresHpdMap = FileManager.SerializeObject(linkData);
      }
      else
        wiresHpdMap = OverwriteFTWithNewRows(transaction, parts, mir);

      // The map is stored after both branches so it matches the rows just written.
      storage.StorageSaveImmediately(fid, "FT_map", wiresHpdMap, fastAccess);
      return true;
    }

    /// <summary>
    /// Returns null for rows that are not CableRow; the entity class follows IsShield, and only
    /// plain wires receive the outer diameter.
    /// </summary>
    protected override CableEntWireBase GetDefaultHpdPart(MasterDataRow p8PartData)
    {
      CableRow row = p8PartData as CableRow;
      if(row == null)
        return null;

      CableEntWireBase part;
      if(!row.IsShield)
        part = new CableEntWire(row.Name, row.Guid);
      else
        part = new CableEntShield(row.Name, row.Guid);

      part.Color = FlexColor.Blue;
      UpdatePartProperties(part, p8PartData);

      if(part is CableEntWire wire)
      {
        wire.OutDiameter_VH = row.Diameter;
        wire.OutsideDiameter.SetUpStrVal();
      }
      return part;
    }

    protected override MasterDataRow GetMasterDataRow(SqlData record, List<string> guids, MasterDataRow createdConcreteInstance = null)
    {
      // A missing or empty designation falls back to the localized "Wire", while the shield falls
      // back to the localized "Shield" only when Idx1 is null, so an empty Idx1 stays empty.
      string wireName = record[Cpm.FunctionTemplate.ConnectionDesignation] == null || record[Cpm.FunctionTemplate.ConnectionDesignation].ToString() == "" ? LRS.Instance["wire", "Wire"] : record[Cpm.FunctionTemplate.ConnectionDesignation].ToString();
      string shield = record[Cpm.FunctionTemplate.Idx1] == null ? LRS.Instance["Studio", "OCC_TYPE.nCABLEFORK_SHIELD", "Shield"] : record[Cpm.FunctionTemplate.Idx1].ToString();
      string strTerminalNumber = record[Cpm.FunctionTemplate.TerminalNumber].ToString();

      // The terminal-number text holds the cross-section or diameter, parsed with the unit
      // defaults loaded by FillDefaultValuesForFT.
      FuncTemplateWireDimensionSolver.ParseCrosssectionDiameter(strTerminalNumber, _wireUnitSettings, out var cpmCableDiameter, out var cpmCrossSection, out var typeOfDimension);

      // A row naming itself as its shield is cleared, otherwise DivideToWiresAndShields would mark
      // it as its own shield.
      if(wireName == shield)
        shield = "";

      if(createdConcreteInstance == null)
        createdConcreteInstance = new CableRow(guids);

      if(createdConcreteInstance is CableRow cpmWire)
      {
        cpmWire.Name = wireName;
        cpmWire.Shield = shield;
        cpmWire.CpmCrosssectionDiameter = strTerminalNumber;
        cpmWire.Crosssection = cpmCrossSection;
        cpmWire.Diameter = cpmCableDiameter;

        // A category that cannot be cast to short is read as 0.
        cpmWire.FunctionDefinition = (Enums.FuncDefCategory)(SqlHelper.SafeCastValue<short>(record[Cpm.FunctionTemplate.FunctionDefCategory]) ?? 0);
        var characteristics = record[Cpm.FunctionTemplate.FunctionDefCharacteristic];
        // The characteristic is parsed only when the column arrives as a string; any other value
        // or unparsable text yields the default characteristic.
        cpmWire.FunctionCharacteristics = characteristics is string strData && int.TryParse(strData, out var parsedInt)
                                            ? (Enums.FuncDefCharacteristics) parsedInt
                                            : default(Enums.FuncDefCharacteristics);
        cpmWire.TypeOfWireDimension = typeOfDimension;
      }
      return createdConcreteInstance;
    }

    protected override void ProcessMasterDataRows(List<MasterDataRow> masterDataRows)
    {
      DivideToWiresAndShields(masterDataRows.OfType<CableRow>().ToList());
    }

    protected override void FillMissingDataFromCpm(MasterDataFuncTemplateRow row, CableEntWireBase part)
    {
      // Builds a temporary entity from the row and copies its values into the part only where the
      // part's field is empty, so values already set on the part are kept.
      var cpmWire = (CableRow)row;
      CableEntWireBase cpmEntity;
      if(!cpmWire.IsShield)
        cpmEntity = new CableEntWire();
      else
        cpmEntity = new CableEntShield();

      UpdatePartProperties(cpmEntity, cpmWire);

      if(part.ColorCode == "")
        part.ColorCode = cpmEntity.ColorCode;

      if(part.Tag == "")
        part.Tag = cpmEntity.Tag;

      if(part.CoreSize.ValueHolder.IsStrValEmpty())
        part.CoreSize.ValueHolder = cpmEntity.CoreSize.ValueHolder;

      // The cast assumes a non-shield row is paired with a CableEntWire part.
      if(!cpmWire.IsShield)
      {
        var wire = (CableEntWire)part;
        if(cpmWire.Diameter != null && wire.OutDiameter_VH.IsStrValEmpty())
          wire.OutDiameter_VH = ((CableEntWire)cpmEntity).OutDiameter_VH;
      }
    }

    protected override void UpdatePartProperties(CableEntWireBase updatedPart, MasterDataRow p8Part)
    {
      // Copies the row into the entity; the row must be a CableRow, and a shield row needs a
      // CableEntShield entity.
      var wire = (CableRow)p8Part;

      updatedPart.Name = wire.Name;
      updatedPart.ColorCode = wire.Name;
      updatedPart.Tag = wire.Shield;
      updatedPart.CoreSize.ValueHolder = wire.Crosssection ?? new ValueHolder();

      // An unsupported cross-section unit is replaced by the settings' default cross-section unit,
      // or by MM2 if that is unsupported too, and the string value is regenerated in the new unit.
      if(!FuncTemplateWireDimensionSolver.IsCrossSectionUnitSupportedInPlatform((UNIT)updatedPart.CoreSize.ValueHolder.UNIT, out _))
      {
        // Set default unit
        UNIT quadatoDefaultUnitId = Settings.GetUnits().GetDefaultUnit(UNIT_CLASS.CrossSection.ToUnitClass()).UnitID;
        if(!FuncTemplateWireDimensionSolver.IsCrossSectionUnitSupportedInPlatform(quadatoDefaultUnitId, out _))
          quadatoDefaultUnitId = UNIT.MM2;
        updatedPart.CoreSize.ValueHolder.UNIT = (int)quadatoDefaultUnitId;
        updatedPart.CoreSize.ValueHolder.ConvertToStrVal(UNIT_CLASS.CrossSection);
      }
      updatedPart.CoreSize.SetUpStrVal();

      if(wire.IsShield)
      {
        var shield = (CableEntShield)updatedPart;

        // An empty cross-section text marks a shield that is only a screen: its core size is
        // cleared and it stops acting as a wire, matching the empty text GetCrossSectionString
        // writes for such shields.
        if(wire.CpmCrosssectionDiameter.IsNullOrEmpty())
        {
          shield.CoreSize.ValueHolder = new ValueHolder();
          shield.ActAsWire = false;
        }
        else
          shield.ActAsWire = true;
      }
    }

    public override byte[] GetChunk(MasterDataStorage storage, int fid, string name, bool onlyQuickAccess, int currentFid, int fakeFid, Connection connection)
    {
      // Reads the rows and writes the buffers inside one transaction; the transaction is committed
      // just before returning, and is disposed without commit if an exception escapes.
      using(var transaction = SqlHelper.BeginTransaction(connection, IsolationLevel.ReadUncommitted))
      {
        bool mapWiresChanged = false;
        MappingLinkData bufferMapping = storage.DeserializeMappingLinkData(fid, onlyQuickAccess);
        // mapWiresChanged is set by the row reading and decides whether the mapping is saved again
        // below.
        var cpmParts = GetMasterDataRows(currentFid, transaction, ref mapWiresChanged, onlyQuickAccess, bufferMapping);
        byte[] dataBuffer = storage.GetDataBuffer(fid, name, onlyQuickAccess);
        ProcessMasterDataRows(cpmParts);
        CableEntity cableStructure;

        if(IsDataBufferOK(dataBuffer))
        {
          cableStructure = FileManager.DeserializeObject(dataBuffer) as CableEntity;
          var hpdPartsInList = new List<CableEntWireBase>();

          CableStructureToList(cableStructure, hpdPartsInList); // Get all wires from hpd wire tree into one list of wires
          
          // A cable counts as ribbon when no insulator or twist sits directly under the root; its
          // rows are then all treated as wires, so no shield nesting is built.
          bool isRibbonCable = IsFlatCable(cableStructure);
          if(isRibbonCable)
          {
            foreach(var cpmWire in cpmParts.ExactType<CableRow>())
              cpmWire.IsShield = false;
          }
          else
            UpdateTypeOfEntity(hpdPartsInList, cpmParts, bufferMapping);

          // Entities missing from the updated list are deleted after their children are moved up
          // one level.
          var updatedPartsFromCpm = GetUpdatedEntities(hpdPartsInList, cpmParts);
          DeleteOldWires(hpdPartsInList, updatedPartsFromCpm);

          if(isRibbonCable)
            UpdateRibbonCable(cableStructure, updatedPartsFromCpm);
          else
            UpdateCable(cableStructure, updatedPartsFromCpm);
        }
        else
        {
          var mir = GetIdentifiers(transaction, currentFid);
          // Without a stored structure the tree is built from the rows alone, flat only for the
          // ribbon-cable drawing subgroup.
          if(mir != null && mir.PartType.ProductSubGroup == Enums.ProductSubGroups.RibbonCable_drawing)
            cableStructure = CreateNewFlatCable(new CableEntRoot(), cpmParts);
          else
            cableStructure = CreateNewCable(new CableEntRoot(), cpmParts);
        }

        if(mapWiresChanged)
          storage.SaveDataBuffer(fakeFid, "FT_map", FileManager.SerializeObject(bufferMapping), false);

        // The serialized tree is saved under the fake fid and also returned, so both copies hold
        // the same bytes.
        byte[] modelData = FileManager.SerializeObject(cableStructure);
        storage.SaveDataBuffer(fakeFid, "cable_structure", modelData, false);

        transaction.Commit();

        return modelData;
      }
    }

    protected override void BeforeUpdate(IDbTransaction transaction, MappingInfoRecord mir, List<CableEntWireBase> parts)
    {
      // Sets each Tag to the name of the nearest enclosing shield, or to an empty string, which is
      // the grouping key CreateNewCable and UpdateCable use on load.
      foreach(var wire in parts)
      {
        var shield = FindShield(wire);
        wire.Tag = shield == null ? "" : shield.Name;
      }
    }

    internal override void SavePart(MasterDataStorage storage, int fid, ref byte[] data, bool fastAccess, int currentFid, Connection connection)
    {
      // Unreadable data, a non-cable object, or a cable with no children leaves the CPM rows
      // untouched.
      if(IsDataBufferOK(data))
      {
        var restoredCableStructure = FileManager.DeserializeObject(data) as CableEntity;
        if(restoredCableStructure == null)
          return;
        if(restoredCableStructure.ChildCount > 0)
        {
          var hpdPartsList = new List<CableEntWireBase>();
          CableStructureToList(restoredCableStructure, hpdPartsList);

          SaveDataToCpm(storage, fid, fastAccess, currentFid, connection, hpdPartsList);
        }
      }
    }

    private bool IsFlatCable(CableEntity cableStructure)
    {
      return IsFlatCable(cableStructure.Children);
    }

    private bool IsFlatCable(IEnumerable<CableEntity> wires)
    {
      // Only direct children are checked, so a root with one insulator is not flat, while an empty
      // root counts as flat.
      return !wires.Any(child => child.IsOfType<CableEntInsulator>() || child.IsOfType<CableEntTwist>());
    }

    protected override void FillDefaultValuesForFT(IDbTransaction transaction, int cpmPartId, string cpmVariantId)
    {
      // Must run before GetMasterDataRow parses terminal numbers, which use these defaults.
      _wireUnitSettings = FuncTemplateWireDimensionSolver.GetDefaultsForFTUnits(transaction, cpmPartId, cpmVariantId);
    }

    protected override string GetHpdName(CableEntWireBase part)
    {
      return part.Name;
    }

    protected override Dictionary<Enums.FuncDefCategory, List<Enums.FuncDefId>> FunctionRowID { get { return FuncTemplateRowTypes.FuncTemplateWireShield; } }


    private string GetCrossSectionString(CableEntWireBase part)
    {
      CableEntShield shield = part as CableEntShield;

      object strGauge = string.Empty;
      // Shields that do not act as wires write an empty string, which UpdatePartProperties later
      // reads as ActAsWire false.
      if(shield == null || shield.ActAsWire)
      {
        part.CoreSize.SetUpStrVal();
        // The alternative form is used when units are mixed or the wire's unit is not supported.
        bool altStr = !_areAllUnitsTheSame || !FuncTemplateWireDimensionSolver.IsCrossSectionUnitSupportedInPlatform((UNIT)part.CoreSize_VH.UNIT, out _);
        Convertors.VHDoubleToString(part.CoreSize_VH, UNIT_CLASS.CrossSection, 3 * 10, out strGauge, altStr);
      }
      return strGauge.ToString();
    }

    /// <summary>
    /// Makes difference between wire and shields
    /// FunctionDefinition = 401 && Characteristics = 7 - indicates shield
    /// All wires, that has certain wire as shield are also shields
    /// </summary>
    private void DivideToWiresAndShields(List<CableRow> cpmWires)
    {
      // A row is a shield when any row names it as its shield, so the check runs against the whole
      // list; references to a shield name that no row carries are cleared so no wire waits for a
      // missing shield.
      cpmWires.ForEach(w =>
        {
          w.IsShield = w.FunctionDefinition == Enums.FuncDefCategory.Wire_Shield
         || w.FunctionCharacteristics == Enums.FuncDefCharacteristics.Shield
         || cpmWires.Any(wp => wp.Shield == w.Name);

          if(!string.IsNullOrEmpty(w.Shield) && !cpmWires.Any(wp => wp.Name == w.Shield))
            w.Shield = "";
        }
      );
    }


    private CableEntity CreateNewCable(CableEntity cableStructure, List<MasterDataRow> cpmWires)
    {
      // Untagged entities go directly into one insulator with the default cable color, and tagged
      // ones go under the entity named by their tag, e.g. A (no tag), S (no tag), B (tag "S")
      // gives an insulator holding A and S, with B inside S.
      var updatedEntities = GetUpdatedEntities(new List<CableEntWireBase>(), cpmWires);
      var rootInsulator = new CableEntInsulator();
      rootInsulator.Color = StorageLogicHelper.defaultCableColor;
      cableStructure.Add(rootInsulator);

      rootInsulator.AddRange(updatedEntities.Where(e => e.Tag == null || e.Tag.IsEmpty()));
      var shieldsByGuid = updatedEntities.Where(e => e.Tag != null && !e.Tag.IsEmpty()).ToLookup(e => e.Tag, e => e);

      foreach(var shield in shieldsByGuid)
      {
        var undefinedShield = updatedEntities.FirstOrDefault(e => e.Name == shield.Key);
        // If there is undefined shield, add wires in undefined shield, else add wires in root insulator
        if(undefinedShield != null)
          undefinedShield.AddRange(shield);
        else
          rootInsulator.AddRange(shield);
      }

      return cableStructure;
    }

    private CableEntity CreateNewFlatCable(CableEntity cableStructure, List<MasterDataRow> cpmWires)
    {
      var updatedEntities = GetUpdatedEntities(new List<CableEntWireBase>(), cpmWires);

      // Only untagged entities are placed, directly under the root, without an insulator.
      cableStructure.AddRange(updatedEntities.Where(e => e.Tag == null || e.Tag.IsEmpty()));

      return cableStructure;
    }

    private void UpdateCable(CableEntity root, List<CableEntWireBase> updatedCables)
    {
      CableEntity rootInsulator;
      // The root's first child is used as the top container and is created when the root is empty.
      if(root.ChildCount == 0)
      {
        rootInsulator = new CableEntInsulator();
        root.Add(rootInsulator);
      }
      else
        rootInsulator = root.Children.First();

      var singleCables = updatedCables.Where(e => e.Tag == null || e.Tag.IsEmpty()).ToList();

      foreach(var cable in singleCables)
      {
        // New untagged entities are added to the top container, and untagged ones still nested
        // under some shield are moved out to it.
        if(cable.Parent == null)
          rootInsulator.Add(cable);
        else if(FindAncestorOfType<CableEntShield>(cable, root) != null)
          MoveNode(cable, rootInsulator);
      }

      // Grouping shields by name and get corresponding wires
      var shieldsByGuid = singleCables.Where(s => s.IsOfType<CableEntShield>()).ToLookup(s => s.Name, s => s);
      var allEntsByShield = updatedCables.Where(e => e.Tag != null && !e.Tag.IsEmpty()).ToLookup(e => e.Tag, e => e);

      // Then tagged entities are moved under the shields whose names they carry.
      HangNodes(root, allEntsByShield, shieldsByGuid);
    }

    private void UpdateRibbonCable(CableEntity root, IEnumerable<CableEntWireBase> updatedWires)
    {
      // New wires are attached to the root, and all tags are cleared because a flat cable has no
      // shield grouping.
      foreach(var w in updatedWires)
      {
        if(w.Parent == null)
          root.Add(w);
        w.Tag = "";
      }
    }

    /// <summary>
    /// Searches hpd wires that have no match in updated cpm wires, moves their children to their parents and deletes the old hpd wires
    /// </summary>
    protected void DeleteOldWires(IEnumerable<CableEntWireBase> oldHpdWires, List<CableEntWireBase> updatedCables)
    {
      // Matching is by ID, and each removed entity's children are re-added to its parent first, so
      // wires nested under a deleted shield survive one level up.
      var updatedCablesByGuid = updatedCables.ToLookup(w => w.ID, w => w);
      foreach(var oldHpdWire in oldHpdWires.Where(w => !updatedCablesByGuid.Contains(w.ID))) // Take old hpd wires, that doesnt match updated wires by guid
      {
        var children = oldHpdWire.Children;
        var oldHpdWireParent = oldHpdWire.Parent;
        oldHpdWire.Children.ToList().Clear();
        foreach(var child in children)
          oldHpdWireParent.Add(child);
        oldHpdWireParent.Remove(oldHpdWire);
      }
    }

    /// <summary>
    /// For each shield name the first shield with that name receives every entity tagged with it,
    /// unless the entity already sits under a shield of that name; shields among those entities are
    /// then processed recursively so nested shields fill level by level.
    /// </summary>
    private void HangNodes(CableEntity root, ILookup<string, CableEntWireBase> allEntsByShield, IEnumerable<IGrouping<string, CableEntWireBase>> shields)
    {
      foreach(var shield in shields)
      {
        if(!allEntsByShield.Contains(shield.Key))
          continue;

        var newShield = shield.First();
        var childesArray = allEntsByShield[shield.Key].ToList();

        foreach(var child in childesArray)
        {
          var oldShield = FindAncestorOfType<CableEntShield>(child, root);
          if(oldShield == null || oldShield.Name != newShield.Name)
            MoveNode(child, newShield);
        }

        var newShields = childesArray.Where(s => s.IsOfType<CableEntShield>()).ToLookup(s => s.Name, s => s);
        if(!newShields.IsNullOrEmpty())
          HangNodes(root, allEntsByShield, newShields);
      }
    }

    private static void MoveNode(CableEntity nodeToMove, CableEntity targetNode)
    {
      // Detaching first keeps the node from having two parents.
      if(nodeToMove.Parent != null)
        nodeToMove.Parent.Remove(nodeToMove);
      targetNode.Add(nodeToMove);
    }

    /// <summary>
    /// Finds ancestor of node by looking up if ancestor is type of T, if none found returns null
    /// </summary>
    /// <typeparam name="T">Which type of ancestor to find</typeparam>
    /// <param name="node">Node to start looking up the ancestors</param>
    /// <param name="root">Root of whole cable structure, so searching will not see root as ancestor</param>
    private static CableEntity FindAncestorOfType<T>(CableEntity node, CableEntity root)
    {
      // The climb stops at the root, so top-level nodes report no ancestor; recursion depth equals
      // the node's depth.
      if(node.Parent == null || node.Parent == root)
        return null;

      if(node.Parent.IsOfType<T>())
        return node.Parent;
      return FindAncestorOfType<T>(node.Parent, root);
    }

    /// <summary>
    /// Moves all wires in cable tree checking only insulators, shields and twists to flat list, so it is easier to search for old entities
    /// </summary>
    protected void CableStructureToList(CableEntity cable, List<CableEntWireBase> wiresInList)
    {
      // Walks depth-first in pre-order through every child, including insulators and twists, but
      // collects only exact CableEntWire and CableEntShield instances.
      if(!cable.Children.Any())
        return;

      cable.Children.ForEach(w =>
      {
        if(w.OfTypeExact<CableEntWire>() || w.OfTypeExact<CableEntShield>())
        {
          wiresInList.Add((CableEntWireBase)w);
        }

        CableStructureToList(w, wiresInList);
      });
    }

    /// <summary>
    /// Wires and Shields often change places when cpmWire (shield) becomes wire and vice versa, all mapping should be updated so that wires will still match in right
    /// functiontemplate rows
    /// </summary>
    private void UpdateTypeOfEntity(IEnumerable<CableEntWireBase> nodesFromHpdStructure, IEnumerable<MasterDataRow> cpmWires, MappingLinkData mapWires)
    {
      var wiresByGuid = nodesFromHpdStructure.ToLookup(GetGuid, p => p);
      foreach(var cpmPart in cpmWires)
      {
        var cpmWire = (CableRow)cpmPart;
        if(!wiresByGuid.Contains(cpmWire.Guid))
          continue;

        var wireOfMatchingGuid = wiresByGuid[cpmWire.Guid].FirstOrDefault();
        // When a row's shield status no longer matches the entity type with its GUID, the row gets
        // a fresh GUID but keeps its HpdLink index in the map, so it stays bound to the same
        // function-template row while no longer matching the old entity.
        if((wireOfMatchingGuid.IsOfType<CableEntShield>() && !cpmWire.IsShield)
        || (wireOfMatchingGuid.IsOfType<CableEntWire>() && cpmWire.IsShield))
        {
          if(mapWires.TryGetBySecond(cpmWire.Guid, out var index))
          {
            mapWires.RemoveBySecond(cpmWire.Guid);
            cpmPart.Guid = Utils.NewGuidStr();
            mapWires.Add(index, cpmPart.Guid);
          }
        }
      }
    }

    /// <summary>
    /// Finds shield parent in hpd structure, traverses through wire lineage and finds first parent that is shield
    /// </summary>
    /// <param name="wire">Child wire of some parent in hpd structure</param>
    /// <returns> Shield child of parent, parent have to be insulator or shield, otherwise shield is returned as null </returns>
    private CableEntWireBase FindShield(CableEntity wire)
    {
      // Climbs the parent chain past insulators and twists, returning the first exact
      // CableEntShield, or null on reaching the root or a missing parent.
      var parent = wire.Parent;
      if(parent == null || parent.OfTypeExact<CableEntRoot>())
        return null;
      if(parent.OfTypeExact<CableEntShield>())
        return (CableEntShield)parent;

      return FindShield(parent);
    }
  }
}
