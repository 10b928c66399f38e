/*
 * Connector-based logic for wire terminals that always reports group 99 and offers no fallback
 * box, so CreateGeometry reports not-imported when no macro import succeeds.
 */
using QUADATO.Harness.Graphics.LoadContext;
using QUADATO.Harness.Graphics.Renderables.Common;
using System.Data;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    public class StorageLogicForWireTerminal : StorageLogicForConnector
    {
        protected override int DefaultFuncDefGroup(int numberOfCpds = -1) => 99;

        public override BaseRenderable_New CreateFallbackGeometry(object loadingContext, int fid, IDbTransaction transaction)
        {
            return null;
        }

        public StorageLogicForWireTerminal()
            : base(false)
        { }
    }
}
