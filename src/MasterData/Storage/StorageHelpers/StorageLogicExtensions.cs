/*
 * Imports a part's 3D geometry and stores it as a scene, inside one loading context and one
 * serializable transaction. The part number comes from the fid. If the part has a macro, a STEP
 * export is imported; if that yields nothing, the storage logic's fallback geometry is used. Only
 * a full import also reads the Quadato3DMacro, caches it and adds handles and mounting points
 * placed against the imported bounding box. The scene is then serialized under fakeFid and the
 * transaction committed. The fallback is a default box sized from stored dimensions or from the
 * pin size.
 */
namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    using QUADATO.Harness.Common;
    using QUADATO.Harness.Core;
    using QUADATO.Harness.Core.Interfaces;
    using QUADATO.Harness.Core.Library;
    using QUADATO.Harness.Core.Platform;
    using QUADATO.Harness.Core.Settings;
    using QUADATO.Harness.Graphics.Geometrics;
    using QUADATO.Harness.Graphics.LoadContext;
    using QUADATO.Harness.Graphics.Renderables;
    using QUADATO.Harness.Graphics.Renderables.Common;
    using QUADATO.Harness.Graphics.Renderables.Lib3D;
    using QUADATO.Harness.MathLib;
    using QUADATO.Harness.MathLib.Geometries;
    using QUADATO.Harness.MathLib.Utils;
    using QUADATO.Harness.PlatformCore.PlatformApi;
    using QUADATO.Harness.StdProviders.MasterData.Storage.Importers;
    using QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers;
    using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
    using QUADATO.Harness.StdProviders.Storage;
    using System;
    using System.Data;
    using System.Linq;

    public static class StorageLogicExtensions
    {
        /// <summary>
        /// fid drives the database lookups, fakeFid keys the serialized scene and currentFid keys
        /// the cached macro. On a normal return the result is ImportedSuccessfuly,
        /// ImportedOnlyFallbackGeometry or the storage's own not-imported status, so NotTried is
        /// only the starting value.
        /// </summary>
        public static GeometryImportStatus CreateGeometry(this IStorageLogicWithImportableGeometry storage,
            MasterDataStorage masterDataStorage, Connection connection, int fid, int fakeFid, int currentFid)
        {
            var status = GeometryImportStatus.NotTried;

            Log.StartTaskGroup($"Creating geometry for part with fid '{fid}.'");
            using (var context = new LoadingContext("Import3dGeometry"))
            using (var transaction = SqlHelper.BeginTransaction(connection, IsolationLevel.Serializable))
            {
                SceneNode root1 = SceneNode.CreateNewNode(context);
                string partNumber = StorageLogicBase.GetPartNumberFromFid(fid, transaction);
                var hasMacro = StorageLogicBase.HasMacro(partNumber, transaction);
                Log.Write($"Part number is '{partNumber}' and it {(hasMacro ? "has" : "doesn't have")} macro.");

                BaseRenderable_New graphicsRoot = null;
                // Without a macro no STEP import is attempted, and graphicsRoot stays null so the
                // fallback branch runs.
                if (hasMacro)
                    graphicsRoot = P8GeometryImporter.ImportData(
                        P8GeometryImporter.ExportStep(partNumber), context, new Style(context.Name));
                if (graphicsRoot == null)
                {
                    Log.Write("Graphics for " + partNumber + " hasn't been imported, creating backup geometry.");
                    // Fallback geometry comes only from storages implementing this interface. The
                    // result is cast with "as", so a renderable of another type counts as missing.
                    if (storage is IStorageLogicWithImportableGeometryFallbackGeometry<IRenderable> storageLogicFallback)
                        graphicsRoot = storageLogicFallback.CreateFallbackGeometry(context, fid, transaction) as BaseRenderable_New;
                    if (graphicsRoot == null)
                    {
                        Log.Error("Backup geometry for " + partNumber + " hasn't been created.");
                        // unable to provide any graphics
                        return storage.GeometryNotImportedImportStatus;
                    }
                    status = GeometryImportStatus.ImportedOnlyFallbackGeometry;
                }
                else
                {
                    status = GeometryImportStatus.ImportedSuccessfuly;
                }

                // The graphics are attached before handles are built, because the bounding box
                // used for placement is measured from this root.
                root1.Renderable.Add(graphicsRoot);
                // Handles and mounting points come only from the macro of a real import; a
                // fallback box gets none.
                if (status == GeometryImportStatus.ImportedSuccessfuly)
                {
                    Log.StartTaskGroup("Obtaining QUADATO 3D macro (Quadato3DMacro for '" + partNumber + "'.");

                    Quadato3DMacro macro = null;
                    String macroLocation = null;
                    macroLocation = StorageLogicBase.GetMacro(partNumber, transaction);
                    macro = Singleton<PlatformBridgeApi>.Instance.ReadQuadatoMacro(partNumber, macroLocation, connection);

                    if (macro != null)
                    {
                        Log.Write("QUADATO 3D macro (Quadato3DMacro) obtained for '" + partNumber + "'.");
                        // The macro is cached under currentFid, while the scene below is stored
                        // under fakeFid.
                        masterDataStorage?.Cache3DMacro(currentFid, macro);
                        CreateHandlesAndMountingPoints(storage, macro, root1, context, fid, transaction);
                    }
                    else
                    {
                        Log.Error("Quadato 3D macro for part " + partNumber + " has not been obtained, path to macro is '" + macroLocation + "'.");
                    }
                    Log.EndTaskGroup();
                }

                // masterDataStorage may be null here.
                if (masterDataStorage != null)
                    masterDataStorage.SerializeScene(fakeFid, root1);
                // Commit is reached even when no macro was found or masterDataStorage is null; in
                // the latter case nothing was written.
                transaction.Commit();
            }

            Log.EndTaskGroup();
            return status;
        }

        /// <summary>
        /// Only a LoadingContext is accepted; any other object yields null. Missing dimensions make
        /// the box fall back to a pin-size-based default for one pin.
        /// </summary>
        public static BaseRenderable_New CreateFallbackGeometry(this IStorageLogicWithImportableGeometryFallbackGeometry<BaseRenderable_New> storageLogic, object loadingContext, int fid, IDbTransaction transaction)
        {
            Vector3? dims = StorageLogicBase.GetDimensions(fid, transaction);

            if (loadingContext is LoadingContext lc)
                return GetDefaultConnectorRBox(new RenderableParams() { LoadingContext = lc }, dims);
            else
                return null;
        }

        private static BaseRenderable_New GetDefaultConnectorRBox(RenderableParams rp, Vector3? boxDimensions)
        {
            return GetDefaultConnectorRBox(rp, 1, boxDimensions);
        }

        /// <summary>
        /// Without dimensions the base is (ceil(sqrt(pins)) + 1) pin widths, clamped to at least 5
        /// widths. For example, with a pin width of 2 and 1 pin, 2 * 2 = 4 is raised to 10, giving
        /// a 20 x 20 x 2.5 box. For 9 pins or fewer the clamp always applies, since ceil(sqrt) + 1
        /// stays below 5.
        /// </summary>
        private static BaseRenderable_New GetDefaultConnectorRBox(RenderableParams rp, int numOfPins, Vector3? boxDimensions)
        {
            if (boxDimensions == null)
            {
                float pinWidth = (float)LibrarySettings.Instance.PinSize.NumVal;
                float minSize = pinWidth * 5;
                float boxBase = (float)((Math.Ceiling(Math.Sqrt(numOfPins)) + 1) * pinWidth);
                if (boxBase < minSize)
                    boxBase = minSize;
                boxDimensions = new Vector3(2 * boxBase, 2 * boxBase, minSize * 0.25f);
            }

            var bd = boxDimensions.Value;
            // The corner at (-X/2, -Y/2, -Z) centres the box in X and Y and places it from z = -Z
            // up to z = 0.
            return new R3DBox(new Point3(-bd.X / 2, -bd.Y / 2, -bd.Z), bd, Vector3.Zero, rp)
            {
                Name = Singleton<Common.LrsSystem.LRS>.Instance["Graphics", typeof(R3DBox).Name],
                Color = LibrarySettings.Instance.DefaultColor
            };
        }

        /// <summary>
        /// An invalid bounding box adds nothing and leaves any cached box unchanged. Storages with
        /// the bbox-cache interface keep the box used for placement.
        /// </summary>
        private static void CreateHandlesAndMountingPoints(this IStorageLogicWithImportableGeometry storage, Quadato3DMacro quadatoMacro, SceneNode root,
            LoadingContext context, int fid, IDbTransaction transaction)
        {
            RenderableParams rp = new RenderableParams() { LoadingContext = context };
            if (quadatoMacro != null)
            {
                Box bbox = StorageLogicBase.GetImportedGeometryBoundingBox(root);
                if (!bbox.IsValid())
                    return;
                if (storage is IStorageLogicWithImportableGeometryBBoxCached bboxStorageLogic)
                    bboxStorageLogic.ImportedGeometryBoundingBox = bbox;
                CreateHandles(quadatoMacro, root, fid, transaction, rp, bbox);
                CreateMountingPoints(quadatoMacro, root, rp, bbox);
            }
        }

        private static void CreateMountingPoints(Quadato3DMacro quadatoMacro, SceneNode root, RenderableParams rp, Box bbox)
        {
            // A null macro or null MountingPoints list gives an empty loop. Each point's
            // translation is converted by CalculateHpDPosition relative to the box minimum, the
            // same conversion used for handles.
            foreach (MountingPoint mp in quadatoMacro?.MountingPoints ?? Enumerable.Empty<MountingPoint>())
            {
                R3DMountingPoint mountingPoint = new R3DMountingPoint(
                    quadatoMacro.CalculateHpDPosition(mp.Transformation.Translation.ToPoint3(), bbox.min),
                    rp,
                    false,
                    mp.Name);
                root.Renderable.Add(mountingPoint);
            }
        }

        private static void CreateHandles(Quadato3DMacro quadatoMacro, SceneNode root, int fid,
            IDbTransaction transaction, RenderableParams rp, Box bbox)
        {
            // The main handle needs both the set flag and a valid translation; it also carries the
            // macro's matching mounting points.
            if (quadatoMacro.IsMainHandleSet)
            {
                if (quadatoMacro.MainHandleTransformation.Translation.IsValid())
                {
                    R3DMainHandle mainHandle = new R3DMainHandle(
                        quadatoMacro.CalculateHpDPosition((Point3)quadatoMacro.MainHandleTransformation.Translation, bbox.min),
                        rp, false, false, quadatoMacro.MatchingMountingPoints);
                    root.Renderable.Add(mainHandle);
                }
            }

            // Handles are keyed by grid position, and invalid positions are skipped individually.
            foreach (var handle in quadatoMacro.Handles)
            {
                if (handle.Value.IsValid())
                {
                    R3DHandle connHandle = new R3DHandle(
                        quadatoMacro.CalculateHpDPosition(handle.Value, bbox.min),
                        rp,
                        handle.Key,
                        false);
                    root.Renderable.Add(connHandle);
                }
            }

            // An extra MiddleLeft handle is added when the part's stored X dimension is shorter
            // than the distance between the TopLeft and BottomLeft handles. For example, with
            // those handles 10 apart (squared 100) and a dimension of 6 (squared 36), 36 <
            // 99.99999 holds, so the handle goes 6 units from TopLeft along their normalized
            // direction.
            Vector3? dim = StorageLogicBase.GetDimensions(fid, transaction);
            if (dim.HasValue && quadatoMacro.Handles.TryGetValue(HandleGridPosition.TopLeft, out var pos1) && quadatoMacro.Handles.TryGetValue(HandleGridPosition.BottomLeft, out var pos2))
            {
                var heightSq = Math3D.DistanceSquared(pos1, pos2);
                if (dim.Value.x * dim.Value.x < heightSq - 1e-5f) // some space for rounding error otherwise we could get handle in the middle of shorter side
                {
                    // move handle up in case handles are not specified correctly
                    var toHandle = new Vector3(pos1, pos2);
                    var trueHandlePos = pos1 + toHandle.ToNormalized() * dim.Value.x;
                    trueHandlePos = quadatoMacro.CalculateHpDPosition(trueHandlePos, bbox.min);
                    R3DHandle connHandle = new R3DHandle(trueHandlePos, rp, HandleGridPosition.MiddleLeft, false);
                    root.Renderable.Add(connHandle);
                }
            }
        }
    }
}
