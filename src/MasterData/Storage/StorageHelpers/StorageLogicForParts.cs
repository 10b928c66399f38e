/*
 * Storage logic for plain parts, usable with CreateGeometry, that reports NotImported when no
 * geometry can be made.
 */
namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    using QUADATO.Harness.Core.Interfaces;
    using QUADATO.Harness.Graphics.LoadContext;
    using QUADATO.Harness.Graphics.Renderables.Common;
    using System.Data;

    public class StorageLogicForParts : IStorageLogicWithImportableGeometryFallbackGeometry<BaseRenderable_New>, IStorageLogicWithImportableGeometry
    {
        public virtual BaseRenderable_New CreateFallbackGeometry(object loadingContext, int fid, IDbTransaction transaction)
        {
           // The static call is written out explicitly because this.CreateFallbackGeometry would
           // bind to this instance method and recurse.
           return StorageLogicExtensions.CreateFallbackGeometry(this, loadingContext, fid, transaction);
        }

        public GeometryImportStatus ImportStatus { get; set; }

        public GeometryImportStatus GeometryNotImportedImportStatus => GeometryImportStatus.NotImported;
    }
}
