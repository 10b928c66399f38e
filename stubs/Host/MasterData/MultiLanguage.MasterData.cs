// Stand-in for the host's multi-language strings ("en-US@text;de-DE@Text") and the application language.
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Common.LrsSystem;

namespace QUADATO.Harness.Common.LrsSystem
{
    public enum Language { Undefined = 0, Default = 1, English = 2, German = 3, French = 4, Czech = 5 }
}

namespace QUADATO.Harness.Core.Lrs
{
    public static class Lrs
    {
        public static Language GetApplicationLanguage() { return Language.English; }
    }
}

namespace QUADATO.Harness.Core.MultiLanguage
{
    using QUADATO.Harness.Core.Collections;

    /// <summary>Texts per language; a text with no "prefix@" belongs to Language.Default.</summary>
    [System.Serializable]
    public class MultiLangString
    {
        public static readonly DictionaryBidirectional<Language, string> LangPrefixDict = Prefixes();
        private readonly List<KeyValuePair<Language, string>> _items = new List<KeyValuePair<Language, string>>();

        private static DictionaryBidirectional<Language, string> Prefixes()
        {
            var d = new DictionaryBidirectional<Language, string>();
            d.Add(Language.English, "en-US"); d.Add(Language.German, "de-DE"); d.Add(Language.French, "fr-FR"); d.Add(Language.Czech, "cs-CZ");
            return d;
        }

        public MultiLangString() { }
        public MultiLangString(string compound) : this(compound, ';') { }
        public MultiLangString(string compound, char separator)
        {
            foreach (var part in (compound ?? "").Split(separator).Where(p => p.Length > 0))
            {
                int at = part.IndexOf('@');
                Language lang;
                if (at > 0 && LangPrefixDict.TryGetBySecond(part.Substring(0, at), out lang)) Add(lang, part.Substring(at + 1));
                else Add(Language.Default, part);
            }
        }

        public string this[Language lang] { get { return _items.Where(i => i.Key == lang).Select(i => i.Value).FirstOrDefault(); } }

        public void Add(Language lang, string value) { Remove(lang); _items.Add(new KeyValuePair<Language, string>(lang, value)); }
        public bool Remove(Language lang) { return _items.RemoveAll(i => i.Key == lang) > 0; }
        public bool RemoveCurrent() { return Remove(Lrs.Lrs.GetApplicationLanguage()); }
        public void SetCurrent(string value) { Add(Lrs.Lrs.GetApplicationLanguage(), value); }
        public string GetCurrent() { return this[Lrs.Lrs.GetApplicationLanguage()] ?? this[Language.Default] ?? this[Language.Undefined]; }

        public string ToP8String()
        {
            return string.Join(";", _items.Select(i => { string p; return LangPrefixDict.TryGetByFirst(i.Key, out p) ? p + "@" + i.Value : i.Value; }));
        }

        public override string ToString() { return ToP8String(); }
    }
}
