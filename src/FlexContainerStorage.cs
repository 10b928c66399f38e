/*
 * Adapts a FlexContainer to the storage base class by mapping each GUIDVer to a content entry
 * named from its guid and version. Existence checks, copies, moves, deletes, and reader and writer
 * access are all forwarded to the container. Readers and writers opened through OpenReader and
 * OpenUpdate are handed back through the Finalize methods, which release the content by its file
 * path. When the container is null, most members return false, null or zero, or do nothing.
 * RepairCompressLib heals each compressed entry in turn and raises percentage events as it goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Events;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Serialization;
using QUADATO.Harness.Core.Serialization.FlexStream;
using QUADATO.Harness.Core.Serialization.Interfaces;
using QUADATO.Harness.IO;

namespace QUADATO.Harness.StdProviders
{
    internal class FlexContainerStorage : StorageBase, IFlexContainerStorage
    {
        private readonly FlexContainer _cont;
        private const string BinPrefix = "BINDATA";
        private const string FileExt = "hxlp";

        public FlexContainerStorage(FlexContainer cont)
        {
            _cont = cont;
        }

        public FlexContainer Container
        {
            get { return _cont; }
        }

        internal string GetContentId(GUIDVer gv)
        {
            // Builds ids such as "abc_3.hxlp" for guid "abc" and version 3; GetAllVersions parses
            // this pattern back, so the two must stay in step.
            return "{0}_{1}.{2}".FormatMe(gv.GUID, gv.Version, FileExt);
        }

        public override IEnumerable<int> GetAllVersions(string guid)
        {
            // Strips the extension from each load id and parses the rest as a GUIDVer, keeping
            // only the version number.
            return _cont.GetAllLoads(guid).Select(lid => GUIDVer.Parse(lid.GetFileNameWithoutExt()).Version);
        }

        internal override void RenameFile(GUIDVer orig, int newver)
        {
            // The guid stays the same and only the version part of the content id changes, so
            // abc_1.hxlp moves to abc_2.hxlp.
            string outname = GetContentId(orig);
            var gv2 = new GUIDVer(orig.GUID, newver);
            string innname = GetContentId(gv2);
            _cont?.MoveContent(outname, innname);
        }

        public bool StorageCopyDataLibImportPartUpgrade(GUIDVer source, GUIDVer target)
        {
            return _cont != null && _cont.CopyContentLibImportPartUpgrade(GetContentId(source), GetContentId(target));
        }

        public override bool StorageCopyData(GUIDVer source, GUIDVer target)
        {
            return _cont != null && _cont.CopyContent(GetContentId(source), GetContentId(target));
        }

        public override void RepairCompressLib()
        {
            Common.Singleton<EventProvider>.Instance.Invoke(NamedEvents.Percentage, this, new object[] { 0.0 });
            if (_cont == null)
                return;
            var contentsToHeal = _cont.GetContentIDs(FlexContainer.LoadType.Compressed).ToList();
            if (contentsToHeal.Count == 0)
                return;
            // Progress is reported before each heal, one step per entry: with 4 entries the values
            // are 0.25, 0.5, 0.75 and 1.0. A heal that throws is passed over without advancing the
            // step, so the next entry reports the same value.
            var progressStep = 1.0 / contentsToHeal.Count;
            double actualStep = progressStep;
            foreach (var ch in contentsToHeal)
            {
                try
                {
                    Common.Singleton<EventProvider>.Instance.Invoke(NamedEvents.Percentage, this, new object[] { actualStep });
                    _cont.HealContent(ch);
                    actualStep += progressStep;
                }
                catch (Exception)
                {
                }
            }
        }

        public override IEnumerable<string> GetAllFiles()
        {
            return _cont.Items;
        }

        public override bool StorageContains(GUIDVer gv)
        {
            return _cont != null && _cont.Contains(GetContentId(gv));
        }

        protected override long GetFileLength(GUIDVer gv)
        {
            return StorageContains(gv) ? _cont.GetContentLength(GetContentId(gv)) : 0;
        }

        public override void DeleteFile(GUIDVer gv)
        {
            DeleteFile(GetContentId(gv), true);
        }

        protected override IFlexReader OpenReader(GUIDVer gv)
        {
            return _cont?.GetReader(GetContentId(gv));
        }

        protected override IFlexWriter OpenUpdate(GUIDVer gv, FlexStreamFileType type, bool compressed, int wndSize)
        {
            if (_cont == null)
                return null;
            string cid = GetContentId(gv);
            if (_cont.Contains(cid))
                return _cont.GetWriter(cid);
            // New entries are created as compressed content; the type, compressed and window size
            // arguments are not used here.
            return _cont.CreateContent(cid, FlexContainer.LoadType.Compressed);
        }

        protected override void FinalizeReader(IFlexReader fx)
        {
            _cont?.ReleaseContent(fx.FilePath);
        }

        protected override void FinalizeWriterStream(IFlexWriter fx, bool changed)
        {
            _cont?.ReleaseContent(fx.FilePath);
        }

        protected override void DeleteFile(string path, bool force)
        {
            _cont?.RemoveContent(path);
        }
    }
}
