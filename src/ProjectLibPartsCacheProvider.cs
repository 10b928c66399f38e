/*
 * Caches imported parts as uncompressed files under a data folder, and stores an imported file by
 * copying it, with overwrite, onto the path FileStorage assigns to its GUIDVer.
 */
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.IO;

namespace QUADATO.Harness.StdProviders
{
    public class ProjectLibPartsCacheProvider:ProjectLibPartsCacheProviderBase
    {
        public ProjectLibPartsCacheProvider(string datapath)
        {
            _storage = new FileStorage(datapath);
            _storage.Compressed = false;
        }

        protected override void StoreFromFlexIO(string flexpath, GUIDVer gv)
        {
            string inname = ((FileStorage)_storage).GetFilePath(gv);
            FlexIOBase.CopyFile(flexpath,inname, OVER_MODE.OverWrite);
        }
    }
}
