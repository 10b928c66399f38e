// Stand-in for the host's file helpers (QUADATO.Harness.IO) as the XML library calls them, on the real file system.
using System;
using System.IO;

namespace QUADATO.Harness.IO
{
    public static partial class FlexIOBase
    {
        public static bool DirExists(string path) { return Directory.Exists(path); }
        public static void CreateDir(string path) { Directory.CreateDirectory(path); }
        public static string BuildPath(string dir, string name) { return Path.Combine(dir ?? "", name); }
        public static string GetParentPath(string path) { return Path.GetDirectoryName(path); }
        public static string GetPathWithoutExt(string path) { return Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path)); }
        public static string GetExtension(string path) { return Path.GetExtension(path).TrimStart('.'); }
        public static string GetTempDir() { return Path.GetTempPath(); }
        public static bool IsReadonly(string path) { return File.Exists(path) && new FileInfo(path).IsReadOnly; }

        public static void MoveFile(string source, string target, OVER_MODE mode)
        {
            if (File.Exists(target))
            {
                if (mode == OVER_MODE.Error)
                    throw new IOException(target + " exists");
                File.Delete(target);
            }
            File.Move(source, target);
        }

        /// <summary>Tries to create the file; keep=false deletes it again.</summary>
        public static bool IsFileWritable(string path, bool keep)
        {
            try
            {
                using (File.Open(path, FileMode.OpenOrCreate, FileAccess.Write)) { }
                if (!keep)
                    File.Delete(path);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
