using System;
using System.Collections.Generic;
using System.IO;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.Utils;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Serialization;
using QUADATO.Harness.Core.Serialization.FlexStream;
using QUADATO.Harness.Core.Serialization.Interfaces;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.Core.Events;
using QUADATO.Harness.Core.Electrical;
using QUADATO.Harness.IO;
using IOLib = QUADATO.Harness.IO;
using System.Linq;

namespace QUADATO.Harness.StdProviders
{
    /// <summary>
    /// Keeps each item version in its own file named "{GUID}_{Version}.hxlp" under the data path.
    /// </summary>
    internal class FileStorage : StorageBase
    {
        private readonly string _path;
        private const string FileExt = "hxlp";

        public FileStorage(string dataPath)
        {
            _path = dataPath;
        }

        internal string GetFilePath(GUIDVer gv)
        {
            return IOTools.Build(_path, "{0}_{1}.{2}".FormatMe(gv.GUID, gv.Version, FileExt));
        }

        /// <summary>
        /// Versions are parsed from the file names found for that GUID.
        /// </summary>
        public override IEnumerable<int> GetAllVersions(string guid)
        {
            return IOLib.FlexIOBase.GetFiles(_path, false, "{0}_*.{1}".FormatMe(guid, FileExt))
                .Select(fn => GUIDVer.Parse(IOLib.FlexIOBase.GetFileNameWithoutExt(fn)).Version);
        }

        /// <summary>
        /// Does nothing when the source file is missing. Copy overwrites any target; a failed
        /// delete only gives a warning, which leaves both files in place.
        /// </summary>
        internal override void RenameFile(GUIDVer orig, int newver)
        {
            string oldPath = GetFilePath(orig);
            var newGv = new GUIDVer(orig.GUID, newver);
            string newPath = GetFilePath(newGv);
            if (!IOLib.FlexIOBase.FileExists(oldPath))
            {
                return;
            }
            // Copy the file.
            FlexIOBase.CopyFile(oldPath, newPath, IOLib.OVER_MODE.Overwrite, false, false);
            try
            {
                // Delete original file if everything went fine.
                FlexIOBase.DeleteFile(oldPath, true);
            }
            catch (Exception e)
            {
                RedPillMod.ExceptionWarning("lib.maintainer", e);
            }
        }

        /// <summary>
        /// Returns false when the source is missing, the target already exists, or the copy fails;
        /// it never overwrites.
        /// </summary>
        public override bool StorageCopyData(GUIDVer source, GUIDVer target)
        {
            string sourceFilePath = GetFilePath(source);
            string targetFilePath = GetFilePath(target);
            if (!IOLib.FlexIOBase.FileExists(sourceFilePath))
            {
                return false;
            }
            // Target file already exists.
            if (IOLib.FlexIOBase.FileExists(targetFilePath))
            {
                return false;
            }
            try
            {
                // Target file not exists - do copy.
                FlexIOBase.CopyFile(sourceFilePath, targetFilePath, IOLib.OVER_MODE.Error, false, false);
                return true;
            }
            catch (Exception e)
            {
                Log.WriteException(e);
                return false;
            }
        }

        /// <summary>
        /// Reports progress from 0 up. With 4 files each step adds 0.25, and a file that fails is
        /// skipped without advancing the percentage.
        /// </summary>
        public override void RepairCompressLib()
        {
            Singleton<EventProvider>.Instance.Invoke(NamedEvents.RepairLib, this, 0d);
            {
                // Lists every file in the data path, not only .hxlp files.
                List<string> files = IOLib.FlexIOBase.GetFiles(_path);
                if (files.Count == 0)
                {
                    return;
                }
                double part = 1d / files.Count;
                double percent = part;
                foreach (var file in files)
                {
                    try
                    {
                        // Call percentage changing event.
                        Singleton<EventProvider>.Instance.Invoke(NamedEvents.RepairLib, this, percent);
                        // Heal file.
                        FileManager.HealFile(file);
                        // Update percentage.
                        percent += part;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public override IEnumerable<string> GetAllFiles()
        {
            return IOLib.FlexIOBase.GetFiles(_path, false, "*.hxlp");
        }

        public override bool StorageContains(GUIDVer gv)
        {
            return FlexIOBase.FileExists(GetFilePath(gv));
        }

        /// <summary>
        /// A missing file counts as length 0, so StorageOpenWrite treats it as small.
        /// </summary>
        protected override long GetFileLength(GUIDVer gv)
        {
            if (!StorageContains(gv))
            {
                return 0;
            }
            return new FileInfo(GetFilePath(gv)).Length;
        }

        public override void DeleteFile(GUIDVer gv)
        {
            FlexIOBase.DeleteFile(GetFilePath(gv), true);
        }

        protected override IFlexReader OpenReader(GUIDVer gv)
        {
            return FileManager.OpenRead(GetFilePath(gv), false);
        }

        protected override IFlexWriter OpenUpdate(GUIDVer gv, FlexStreamFileType type, bool compressed, int wndSize)
        {
            return FileManager.OpenUpdate(GetFilePath(gv), type, compressed, wndSize, 500f);
        }

        protected override void FinalizeReader(IFlexReader fx)
        {
            FileManager.FinalizeReader(fx);
        }

        protected override void FinalizeWriterStream(IFlexWriter fx, bool changed)
        {
            FileManager.FinalizeWriterStream(fx, changed);
        }

        protected override void DeleteFile(string path, bool force)
        {
            FlexIOBase.DeleteFile(path, force);
        }
    }
}
