// Stand-in for the host's QUADATO.Harness.Common basics (singletons, logging, failure reports).
using System;

namespace QUADATO.Harness.Common
{
    public partial class Singleton<T> where T : new()
    {
        private static T _instance;
        private static readonly object Lock = new object();

        public static T Instance
        {
            get
            {
                lock (Lock)
                {
                    if (_instance == null)
                        _instance = new T();
                    return _instance;
                }
            }
        }
    }

    public static partial class Log
    {
        public static void WriteException(Exception e, bool prependStackTrace = false) { Console.Error.WriteLine("[log] " + e.Message); }
        public static void WriteVerbose(string text) { }
    }

    public static partial class RedPillMod
    {
        public static void FailByPET(string text) { Console.Error.WriteLine("[fail] " + text); }
        public static void ExceptionWarning(string area, Exception e) { Console.Error.WriteLine("[warn] " + area + ": " + e.Message); }
    }
}

namespace QUADATO.Harness.Common.LrsSystem
{
    /// <summary>Language resources: the stand-in has no texts and gives the default.</summary>
    public partial class LRS
    {
        public string this[string ns, string key, string def] { get { return def; } }
    }
}
