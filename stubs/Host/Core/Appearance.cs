// Stand-in for the host's materials and patterns (QUADATO.Harness.Core.Appearance).
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using QUADATO.Harness.Common.Persistence.Serialization;

namespace QUADATO.Harness.Core.Appearance
{
    /// <summary>
    /// A material; its maps may be loaded lazily. Serialization writes the members that
    /// ShouldSerializeFunc lets through (all when it is null), the maps as PNG bytes.
    /// </summary>
    [Serializable]
    public partial class Material : AppearanceBase, ISerializable, IDisposable
    {
        private Bitmap _diffuseMap, _normalMap, _reflectionMap;
        [NonSerialized] private Func<Bitmap> _diffuseLoader, _normalLoader, _reflectionLoader;

        public Material() { }

        public bool IsColorOnly { get; set; }
        public Color? Diffuse { get; set; }
        [field: NonSerialized] public Func<string, bool> ShouldSerializeFunc { get; set; }

        public Bitmap DiffuseMap { get { return _diffuseMap ?? (_diffuseMap = _diffuseLoader?.Invoke()); } set { _diffuseMap = value; } }
        public Bitmap NormalMap { get { return _normalMap ?? (_normalMap = _normalLoader?.Invoke()); } set { _normalMap = value; } }
        public Bitmap ReflectionMap { get { return _reflectionMap ?? (_reflectionMap = _reflectionLoader?.Invoke()); } set { _reflectionMap = value; } }

        public void SetUpLazyLoaderDiffuse(Func<Bitmap> loader) { _diffuseLoader = loader; }
        public void SetUpLazyLoaderNormal(Func<Bitmap> loader) { _normalLoader = loader; }
        public void SetUpLazyLoaderReflection(Func<Bitmap> loader) { _reflectionLoader = loader; }

        protected Material(SerializationInfo info, StreamingContext context)
        {
            foreach (SerializationEntry e in info)
            {
                switch (e.Name)
                {
                    case "Id": Id = (Guid)e.Value; break;
                    case "Version": Version = (int)e.Value; break;
                    case "Name": Name = (string)e.Value; break;
                    case "IsColorOnly": IsColorOnly = (bool)e.Value; break;
                    case "Diffuse": Diffuse = e.Value == null ? (Color?)null : Color.FromArgb((int)e.Value); break;
                    case "DiffuseMap": _diffuseMap = ToBitmap((byte[])e.Value); break;
                    case "NormalMap": _normalMap = ToBitmap((byte[])e.Value); break;
                    case "ReflectionMap": _reflectionMap = ToBitmap((byte[])e.Value); break;
                }
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            Action<string, object> add = (name, value) => { if (ShouldSerializeFunc == null || ShouldSerializeFunc(name)) info.AddValue(name, value); };
            add("Id", Id);
            add("Version", Version);
            add("Name", Name);
            add("IsColorOnly", IsColorOnly);
            add("Diffuse", Diffuse?.ToArgb());
            add("DiffuseMap", ToBytes(_diffuseMap));
            add("NormalMap", ToBytes(_normalMap));
            add("ReflectionMap", ToBytes(_reflectionMap));
        }

        private static byte[] ToBytes(Bitmap map) { return map == null ? null : new BitmapObjectParser().GetBinaryData(map); }
        private static Bitmap ToBitmap(byte[] data) { return data == null ? null : new Bitmap(new MemoryStream(data)); }

        public void Dispose()
        {
            _diffuseMap?.Dispose();
            _normalMap?.Dispose();
            _reflectionMap?.Dispose();
        }
    }

    [Serializable]
    public partial class Pattern : AppearanceBase
    {
    }
}
