// Stand-in for the host's file helpers (QUADATO.Harness.IO) on the real file system.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QUADATO.Harness.IO
{
    public enum OVER_MODE { Def, Error, Overwrite, OverWrite = Overwrite }

    public static partial class IOExtensions
    {
        public static string GetFileNameWithoutExt(this string path) { return Path.GetFileNameWithoutExtension(path); }
    }

    public static partial class FlexIOBase
    {
        public static bool FileExists(string path) { return File.Exists(path); }
        public static string GetFileName(string path) { return Path.GetFileName(path); }
        public static string GetFileNameWithoutExt(string path) { return Path.GetFileNameWithoutExtension(path); }

        public static List<string> GetFiles(string dir, bool recursive = false, string pattern = "*")
        {
            if (!Directory.Exists(dir))
                return new List<string>();
            return Directory.GetFiles(dir, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).OrderBy(f => f).ToList();
        }

        public static void CopyFile(string source, string target, OVER_MODE mode, bool a = false, bool b = false)
        {
            File.Copy(source, target, mode == OVER_MODE.Overwrite);
        }

        public static void DeleteFile(string path, bool force)
        {
            if (File.Exists(path))
                File.Delete(path);
        }
    }
}
