// Stand-in for the host's object serializer (QUADATO.Harness.Common.Persistence.Serialization).
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace QUADATO.Harness.Common.Persistence.Serialization
{
    public enum SerializeFormat { Binary }

    public static partial class Serializer
    {
        public static void Serialize(Stream stream, object data, SerializeFormat format = SerializeFormat.Binary)
        {
            new BinaryFormatter().Serialize(stream, data);
        }

        public static T Deserialize<T>(Stream stream, SerializeFormat format = SerializeFormat.Binary)
        {
            return (T)new BinaryFormatter().Deserialize(stream);
        }
    }

    /// <summary>Bitmaps as PNG bytes, which new Bitmap(stream) reads back.</summary>
    public partial class BitmapObjectParser
    {
        public byte[] GetBinaryData(Bitmap bitmap)
        {
            if (bitmap == null) return null; // no bitmap, no data
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}
