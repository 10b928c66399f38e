/*
 * Measures imported 3D geometry and builds and runs the SQL lookups shared by the master-data
 * storage helpers. The bounding-box method renders the geometry in a preview control on the
 * software driver and reads the box of the first file-group renderable. It changes a global
 * display-driver setting and the node's children on the way, and restores both in a finally block.
 * The query methods filter function-template rows by part id, variant, category and
 * function-definition id. Several lookups first map an fid or GUID to a MappingInfoRecord through
 * GetIdentifiers, then query the part table by its CpmPartId.
 */
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.Graphicals;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.Graphics.GraphicsControls;
using QUADATO.Harness.Graphics.LoadContext;
using QUADATO.Harness.Graphics.Renderables.Lib3D;
using QUADATO.Harness.IO.Extensions;
using QUADATO.Harness.MathLib.Geometries;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.PlatformCore.Helpers;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.StdProviders.Storage;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QUADATO.Harness.Graphics.Geometrics;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    public abstract class StorageLogicBase
    {
        protected static Hpd Hpd => TableList.HpdCpm;
        protected static Cpm Cpm => TableList.Cpm;

        public static Box GetImportedGeometryBoundingBox(object importedGeometry)
        {
            var sceneNode = importedGeometry as SceneNode;

            // !!! Remark: Handle 3d always in software driver for not to make any graph. context related problems !!!
            //             Keep the original settings to restore afterwards
            // !!! and skip all the handles (the beginning and the end point as well as the orientation frame)
            //     they should not contribute to the bounding box
            var graphicsPluginToUse = Settings.Common.GraphicsSettings3D.DisplayDriver;
            // ToList takes a snapshot before removing, since the children collection is changed
            // inside the loop. Handle nodes are taken out so they do not widen the box, and the
            // outer finally adds them back even when measuring throws.
            var handleSceneNodes = sceneNode.Children.Where(child => child.Renderable is R3DHandleBase).ToList();
            foreach (var handleSceneNode in handleSceneNodes)
                sceneNode.Remove(handleSceneNode);

            try
            {
                // Without a registered preview control the GetInstance call below could not supply
                // one, so the default graphics plugin is loaded first.
                if (!SimpleIoCContainer.HasInstance(typeof(IGraphicsControlForImport3DPreview)))
                    GraphicCtrlLoader.ChangePlugin(DefaultGraphics.Plugin);

                // Stays Box.Invalid when no preview control is available or no R3DFileGroup
                // renderable is found.
                var boundingBox = Box.Invalid;

                // A new GUID in the name keeps each call's loading context separate from those of
                // other imports.
                var loadingContext = new LoadingContext($"lib-3d-{Guid.NewGuid()}");
                try
                {
                    // The driver is switched inside the outer try, so the saved value is put back
                    // in every case, including the early return below.
                    Settings.Common.GraphicsSettings3D.DisplayDriver = DriverType.Software;

                    //fixes issue where importing is 'stuck' since this 3DControl can not be used since it must be saved on another thread (config issue)
                    sceneNode.LoadingContext = loadingContext;
                    // Every descendant gets the same context as the control, so the whole tree
                    // loads into the context the control renders with.
                    foreach (var node in sceneNode.ChildrenFlat())
                        node.LoadingContext = loadingContext;

                    using (var graphicsControlFor3DImport =
                        SimpleIoCContainer.GetInstance<IGraphicsControlForImport3DPreview>())
                    {
                        // Returning here still runs the inner finally, which disposes the context,
                        // and the outer finally, which restores the driver and the handles.
                        if (graphicsControlFor3DImport == null) return boundingBox;

                        graphicsControlFor3DImport.SetLoadingContext(loadingContext);
                        graphicsControlFor3DImport.Init();
                        graphicsControlFor3DImport.SceneNode.Add(sceneNode);
                        graphicsControlFor3DImport.Render();
                        // Only the first R3DFileGroup in the flattened tree decides the box; any
                        // other renderables are ignored.
                        var renderableFlat3dImport = sceneNode.ChildrenFlat()
                            .FirstOrDefault(node => node.Renderable is R3DFileGroup)?.Renderable;
                        if (renderableFlat3dImport != null)
                            boundingBox = renderableFlat3dImport.BoundingBox;

                        // The node is taken out of the preview scene before the control is
                        // disposed at the end of the using block.
                        graphicsControlFor3DImport.SceneNode.Remove(sceneNode);
                    }
                }
                finally
                {
                    loadingContext?.Dispose();
                }

                return boundingBox;
            }
            finally
            {
                Settings.Common.GraphicsSettings3D.DisplayDriver = graphicsPluginToUse;
                foreach (var handleSceneNode in handleSceneNodes)
                    sceneNode.Add(handleSceneNode);
            }
        }

        internal IEnumerable<SqlData> SelectFTForSpecificRows(IDbTransaction transaction, MappingInfoRecord mir, Dictionary<FuncDefCategory, List<FuncDefId>> ftDefinition, int cpmPosition=-1)
        {
            return new Select
            {
                From = Cpm.FunctionTemplate.TableName,
                Where = GetExprForSpecificRowsOfFT(mir, ftDefinition, cpmPosition)
            }.GetRows(transaction);
        }

        /// <summary>
        /// Part id, variant and the category/id filter are always combined with AND. HpdLink is
        /// narrowed only for a positive cpmPosition, so the default -1, or 0, matches any link.
        /// </summary>
        protected SqlExpr GetExprForSpecificRowsOfFT(MappingInfoRecord mir, Dictionary<FuncDefCategory, List<FuncDefId>> ftDefinition, int cpmPosition=-1)
        {
            SqlExpr exprByPartid = Cpm.FunctionTemplate.Id == mir.CpmPartId &
                   Cpm.FunctionTemplate.VariantId == mir.CpmVariantId & GetExprByFTDefinition(ftDefinition);
            if (cpmPosition > 0)
            {
                exprByPartid &= Cpm.FunctionTemplate.HpdLink == cpmPosition;   
            }
            return exprByPartid;
        }

        /// <summary>
        /// ORs one clause per category. For example, {A: [1, 2], B: [CreateNewFuncDef]} gives
        /// (category = A AND (id = 1 OR id = 2)) OR (category = B AND group != Empty). An empty
        /// dictionary returns null.
        /// </summary>
        private SqlExpr GetExprByFTDefinition(Dictionary<FuncDefCategory, List<FuncDefId>> ftDefinition)
        {
            SqlExpr allCondition = null;

            foreach (var fdType in ftDefinition)
            {
                SqlExpr exprByFdType = Cpm.FunctionTemplate.FunctionDefCategory == fdType.Key;

                SqlExpr condition = null;
                foreach (var fdId in fdType.Value)
                {
                    // CreateNewFuncDef anywhere in a category's list throws away the ids collected
                    // so far. That category then matches any row whose group is not Empty.
                    if (fdId == FuncDefId.CreateNewFuncDef)
                    {
                        condition = null;
                        break;
                    }
                    var cond = Cpm.FunctionTemplate.FunctionDefId == fdId;
                    // The cast to object makes this a reference null check rather than an
                    // overloaded == that would build an SQL expression.
                    condition = (object)condition == null ? cond : condition | cond;
                }

                if ((object)condition != null)
                    exprByFdType &= condition;
                else
                    exprByFdType &= Cpm.FunctionTemplate.FunctionDefGroup != FuncDefGroup.Empty;

                allCondition = (object)allCondition == null ? exprByFdType : allCondition | exprByFdType;
            }

            return allCondition;
        }

        /// <summary>
        /// A null buffer and buffers of zero or one byte count as no data, so the one-byte
        /// placeholder from GetEmptyChunk is rejected here.
        /// </summary>
        internal static bool IsDataBufferOK(byte[] buffer)
        {
            if (buffer == null || buffer.Length <= 1) return false;
            return true;
        }

        internal static byte[] GetEmptyChunk()
        {
            return new byte[1];
        }

        /// <summary>
        /// Every function-template row of the part and variant is loaded, and the maximum is taken
        /// in memory. Max over nullable shorts skips nulls and yields null when there are no rows
        /// or all values are null, which becomes 0.
        /// </summary>
        protected int GetMaximumHpdLink(IDbTransaction transaction, int cpmPartId, string cpmVariantId)
        {
            var rows = new Select
            {
                From = Cpm.FunctionTemplate.TableName,
                Where = Cpm.FunctionTemplate.Id == cpmPartId & Cpm.FunctionTemplate.VariantId == cpmVariantId
            }.GetRows(transaction);

            var maximumHpdLink = rows.Max(ft =>
                SqlHelper.SafeCastValue<short>(ft[Cpm.FunctionTemplate.HpdLink]));
            return maximumHpdLink ?? 0;
        }

        protected int GetMaximumPosition(IDbTransaction transaction, int cpmPartId, string cpmVariantId, string tableName="")
        {
            if (tableName.IsEmpty())
            {
                tableName = Cpm.FunctionTemplate.TableName;
            }
            // Single quotes in the variant are doubled so it stays inside its SQL string literal,
            // for example O'Neil becomes O''Neil. The id is inserted as a plain number.
            var cmd = $"SELECT MAX(pos) FROM {tableName}" + " WHERE id = {0} AND variant = '{1}'".FormatMe(cpmPartId, cpmVariantId?.Replace("'", "''"));
            SqlHelper.GetFirstRecord<short>(out var maximumHpdLink, transaction, cmd);
            return maximumHpdLink;
        }

        /// <summary>
        /// Positions are collected into a set, so duplicate positions appear once.
        /// </summary>
        protected HashSet<int> GetAllUsedPositionsFromFunctionTemplates(IDbTransaction transaction, int cpmPartId, string cpmVariantId)
        {
            var records = new Select(Cpm.FunctionTemplate.Position)
            {
                From = Cpm.FunctionTemplate.TableName,
                Where = Cpm.FunctionTemplate.Id == cpmPartId.ToString() & Cpm.FunctionTemplate.VariantId == cpmVariantId
            }.GetRecords(transaction);
            return records.Select(r => Convert.ToInt32(r[Cpm.FunctionTemplate.Position])).ToHashSet();
        }

        /// <summary>
        /// Joins the part row of the fid to its mapping row by GUID and takes the first match.
        /// Returns null when the fid has no such row.
        /// </summary>
        public static MappingInfoRecord GetIdentifiers(IDbTransaction transaction, int fid)
        {
            var record = new Select
            {
                Top = 1,
                From = Hpd.Part.TableName,
                Join = new Join(Hpd.Mapping.TableName, Hpd.Part.Guid, Hpd.Mapping.Guid),
                Where = Hpd.Part.Id == fid
            }.GetRow(transaction);
            if (record == null) return null;
            return MasterDataSqlHelper.GetMappingInfoRecord(record);
        }

        /// <summary>
        /// Only the GUID of guidVer is used in the filter.
        /// </summary>
        public static MappingInfoRecord GetIdentifiers(IDbTransaction transaction, GUIDVer guidVer)
        {
            var record = new Select
            {
                Top = 1,
                From = Hpd.Mapping.TableName,
                Where = Hpd.Mapping.Guid == guidVer.GUID
            }.GetRow(transaction);
            if (record == null) return null;
            return MasterDataSqlHelper.GetMappingInfoRecord(record);
        }

        /// <summary>
        /// Resolves fid to mapping and then to the part number. Returns null when the fid has no
        /// mapping.
        /// </summary>
        public static string GetPartNumberFromFid(int currentFid, IDbTransaction transaction)
        {
            var mir = GetIdentifiers(transaction, currentFid);
            if (mir == null) return null;

            return GetPartNumberFromId(mir.CpmPartId, transaction);
        }

        public static string GetPartNumberFromId(int cpmPartId, IDbTransaction transaction)
        {
            if (transaction == null) return null;
            var record = new Select(Cpm.Part.PartNumber)
            {
                Top = 1,
                From = Cpm.Part.TableName,
                Where = Cpm.Part.Id == cpmPartId
            }.GetRow(transaction);
            return record[Cpm.Part.PartNumber].ToString();
        }

        /// <summary>
        /// A macro is returned only when its text contains ".ema" in any letter case. An empty
        /// value or any other text gives null.
        /// </summary>
        public static string GetMacro(string partNumber, IDbTransaction transaction)
        {
            if (partNumber == null) return null;

            var record = new Select(TableList.Cpm.Part.GraphicMacro)
            {
                Top = 1,
                From = TableList.Cpm.Part.TableName,
                Where = TableList.Cpm.Part.PartNumber == partNumber
            }.GetRow(transaction);
            var macroFromRow = record[TableList.Cpm.Part.GraphicMacro].ToString();

            if (macroFromRow.IsNullOrEmpty() || !macroFromRow.ToLower().Contains(".ema"))
                return null;

            return macroFromRow;
        }

        /// <summary>
        /// Applies the same ".ema" test as GetMacro, but returns it as a flag.
        /// </summary>
        public static bool HasMacro(string partNumber, IDbTransaction transaction)
        {
            var record = new Select(TableList.Cpm.Part.GraphicMacro)
            {
                Top = 1,
                From = TableList.Cpm.Part.TableName,
                Where = TableList.Cpm.Part.PartNumber == partNumber
            }.GetRow(transaction);
            var macroFromRow = record[TableList.Cpm.Part.GraphicMacro].ToString();

            return !macroFromRow.IsNullOrEmpty() && macroFromRow.ToLower().Contains(".ema");
        }

        /// <summary>
        /// Takes the first mapping row with the same CpmPartId. When several mappings share that
        /// part, this can be a different row from the one found for the fid.
        /// </summary>
        public static string GetPartGuid(int currentFid, IDbTransaction transaction)
        {
            var mir = GetIdentifiers(transaction, currentFid);
            if (mir == null) return null;

            var guid = new Select(Hpd.Mapping.Guid)
            {
                Top = 1,
                From = Hpd.Mapping.TableName,
                Where = Hpd.Mapping.CpmPartId == mir.CpmPartId
            }.GetRow(transaction);
            return guid[Hpd.Mapping.Guid].ToString();
        }

        public static MathLib.Vector3? GetDimensions(int currentFid, IDbTransaction transaction)
        {
            var mir = GetIdentifiers(transaction, currentFid);
            if (mir != null)
                return GetDimensions(mir, transaction);
            return null;
        }

        public static MathLib.Vector3? GetDimensions(GUIDVer guidVer, IDbTransaction transaction)
        {
            var mir = GetIdentifiers(transaction, guidVer);
            if (mir != null)
                return GetDimensions(mir, transaction);
            return null;
        }

        /// <summary>
        /// Values are divided by 1000 and stored as (width, depth, height), so depth becomes Y and
        /// height becomes Z. Width 120, height 40 and depth 30 give (0.12, 0.03, 0.04). Null is
        /// returned if any value is missing or close to zero.
        /// </summary>
        private static MathLib.Vector3? GetDimensions(MappingInfoRecord mir, IDbTransaction transaction)
        {
            var resultCmd = new Select(Cpm.Part.Width, Cpm.Part.Height, Cpm.Part.Depth)
            {
                Top = 1,
                From = Cpm.Part.TableName,
                Where = Cpm.Part.Id == mir.CpmPartId
            };
            var row = resultCmd.GetRow(transaction);

            var width = SqlHelper.SafeCastValue<double>(row[Cpm.Part.Width]);
            var height = SqlHelper.SafeCastValue<double>(row[Cpm.Part.Height]);
            var depth = SqlHelper.SafeCastValue<double>(row[Cpm.Part.Depth]);

            if (width != null && height != null && depth != null &&
                !width.Value.IsCloseToZero() && !height.Value.IsCloseToZero() && !depth.Value.IsCloseToZero())
            {
                return new MathLib.Vector3((float)(width.Value / 1000), (float)(depth.Value / 1000), (float)(height.Value / 1000));
            }

            return null;
        }
    }
}
