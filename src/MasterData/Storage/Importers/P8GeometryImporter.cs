/*
 * Fetches a part's 3D geometry from P8 as a STEP file and loads it into the graphics layer.
 * ExportStep chooses a QUADATO binary path for the preferred license and asks the platform bridge
 * to write a STEP file under a fresh GUID name in the temp directory. It returns that path, or
 * null on failure. ImportData and ImportSceneData take the path, import it without a progress
 * display and delete the temporary file. They return the renderable or its scene node, and a null
 * path simply yields null.
 */
using System;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Common.Utils;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Exchange;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.Graphics.Geometrics;
using QUADATO.Harness.Graphics.Importers;
using QUADATO.Harness.Graphics.Interfaces;
using QUADATO.Harness.Graphics.LoadContext;
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.Graphics.Renderables.Lib3D;
using QUADATO.Harness.IO;
using QUADATO.Harness.PlatformCore.PlatformApi;
using LoadingContext = QUADATO.Harness.Graphics.LoadContext.LoadingContext;
using QUADATO.Harness.Common.Extensions;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.Importers
{
    public class P8GeometryImporter
    {
        public static string ExportStep(string partNumber)
        {
            var tempDir = PlatformBridgeApi.GetTempDir();

            // The GUID base name gives each export its own file; the bridge receives the directory
            // and base name separately, and the full .stp path built here is what gets checked
            // afterwards.
            var tempBase = Guid.NewGuid().ToString();
            var bareFileName = FlexIOBase.AddExtension(tempBase, "stp");
            var exportPath = FlexIOBase.BuildPath(tempDir, bareFileName);

            SetPreferredLicense(LibrarySettings.Instance.PreferredLicenseType);
            Log.Write($"Obtaining macro for part '{partNumber}' to directory '{tempDir}'.", Log.VerbosityLevel.VeryDetailed);
            var c = Connection.LoadFromFile(Settings.GetActualLibrary());
            if (!Singleton<PlatformBridgeApi>.Instance.GetStepOfAPart(partNumber, tempDir, tempBase, c))
            {
                Log.Error($"Failed to export step geometry from P8 (part {partNumber}).", Log.VerbosityLevel.VeryDetailed);
                return null;
            }
            // A successful bridge call is not enough: the expected file must also exist, otherwise
            // null is returned as well.
            if (!FlexIOBase.FileExists(exportPath))
            {
                Log.Error($"File {exportPath} does not exist after exporting part {partNumber} from P8.", Log.VerbosityLevel.VeryDetailed);
                return null;
            }

            return exportPath;
        }

        /// <summary>
        /// The license enum's integer value is used as an index into SupportedVariants. If no bin
        /// path contains that variant, the variants are tried in list order and the first one with
        /// a matching path wins; if none matches, no bin path is set.
        /// </summary>
        private static void SetPreferredLicense(QuadatoProducts preferredLicenseType)
        {
            var binPaths = PlatformUtils.GetQuadatoBinPaths();

            if (!FindAndSetBinPath(binPaths, (int)preferredLicenseType))
            {
                for (var i = 0; i < PlatformUtils.SupportedVariants.Count; i++)
                {
                    if (FindAndSetBinPath(binPaths, i))
                        break;
                }
            }
        }
        
        /// <summary>
        /// Picks the first path whose text contains the variant name, so the order of binPaths
        /// decides between several matching installations.
        /// </summary>
        private static bool FindAndSetBinPath(System.Collections.Generic.List<Tuple<Version, string>> binPaths, int variantIndex)
        {
            foreach (var binPath in binPaths)
            {
                if (binPath.Item2.Contains(PlatformUtils.SupportedVariants[variantIndex]))
                {
                    Singleton<PlatformBridgeApi>.Instance.SetQuadatoBinPath(binPath.Item2);
                    return true;
                }
            }
            return false;
        }

        public static BaseRenderable_New ImportData(string exportPath, LoadingContext loadingContext,
            Style defaultStyle)
        {
            if (string.IsNullOrEmpty(exportPath))
                return null;

            var importer = SimpleIoCContainer.GetInstance<IImport3DWithProgressEvent>();
            importer.SetShowProgress(false);
            var renderable = Importer3D.ImportFiles(new[] { exportPath }, importer, loadingContext, defaultStyle)
                .ToList().FirstOrDefault();
            // The temporary STEP file is deleted right after import and before the result is
            // checked, so it is removed on failure too and the path cannot be imported a second
            // time.
            FlexIOBase.DeleteFile(exportPath, true);
            if (importer.OperationResult != ExchangeResult.Ok || renderable == null)
            {
                Logger.WriteError($"Failed to import step geometry from P8 ({exportPath}).");
                return null;
            }

            // The renderable is registered and finished before it is returned, and a file group is
            // flagged as imported from P8.
            renderable.RegisterRenderables();
            renderable.Finish();

            var group = renderable.Renderable as R3DFileGroup;
            if (group != null)
                group.ImportedFromP8 = true;

            return renderable.Renderable;
        }

        /// <summary>
        /// Same import sequence as ImportData, but returns the scene node instead of the
        /// renderable.
        /// </summary>
        public static SceneNode ImportSceneData(string exportPath, LoadingContext loadingContext,
          Style defaultStyle)
        {
            if (string.IsNullOrEmpty(exportPath))
                return null;

            var importer = SimpleIoCContainer.GetInstance<IImport3DWithProgressEvent>();
            importer.SetShowProgress(false);
            var renderable = Importer3D.ImportFiles(new[] { exportPath }, importer, loadingContext, defaultStyle)
                .ToList().FirstOrDefault();
            FlexIOBase.DeleteFile(exportPath, true);
            if (importer.OperationResult != ExchangeResult.Ok || renderable == null)
            {
                Logger.WriteError($"Failed to import step geometry from P8 ({exportPath}).");
                return null;
            }

            renderable.RegisterRenderables();
            renderable.Finish();

            var group = renderable.Renderable as R3DFileGroup;
            if (group != null)
                group.ImportedFromP8 = true;

            return renderable.SceneNode;
        }
    }
}
