// Stand-in for the host's part data (QUADATO.Harness.Core.LibEntities and neighbours): pins, attached
// documents, the library settings of pins and boxes, and the entity loader that reads them from a storage.
using System;
using System.Collections.Generic;
using System.Drawing;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.Graphics;
using QUADATO.Harness.Graphics.LoadContext;
using QUADATO.Harness.Graphics.Renderables;

namespace QUADATO.Harness.Core.LibEntities.Enums
{
    public enum PinType { Female, Male, Terminal = 2 }
}

namespace QUADATO.Harness.Core.Extensions
{
    using QUADATO.Harness.Core.LibEntities;

    public static partial class CategoryTypeExtensions
    {
        /// <summary>Terminals carry male pins, every other category female ones.</summary>
        public static PinType GetPinType(this CategoryType type) { return type == CategoryType.Terminal ? PinType.Male : PinType.Female; }
    }
}

namespace QUADATO.Harness.Core.LibEntities
{
    [Serializable]
    public partial class PinInfo
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public QUADATO.Harness.Core.Common.StringList ConnectionPointDesignations { get; set; } = new QUADATO.Harness.Core.Common.StringList();
    }

    [Serializable]
    public partial class PinInfoList : List<PinInfo>
    {
        public PinInfoList() { }
        public PinInfoList(IEnumerable<PinInfo> pins) : base(pins) { }
    }

    [Serializable]
    public partial class AttachedDocInfo
    {
        public Guid Id { get; set; }
        public string Url { get; set; }
        public bool IsLinked { get; set; }
        public string Extension { get; set; }
        public byte[] Data { get; set; }
    }

    [Serializable]
    public partial class AttachedDocInfoList : List<AttachedDocInfo>
    {
        public AttachedDocInfoList() { }
        public AttachedDocInfoList(List<AttachedDocInfo> docs) : base(docs) { }
    }

    public static partial class LibEntityFactory
    {
        /// <summary>A new entity of the category, valid and Released as every new part; none for CategoryType.None.</summary>
        public static LibEntity CreateInstance(CategoryType type)
        {
            var part = new GenericPart(null, 0) { Category = new Category(type.ToString(), type), ValidationState = PartValidationState.Valid };
            part.Properties[FLEX_PROPERTY.PART_STATUS] = new Property(FLEX_PROPERTY.PART_STATUS, new ValueHolder((double)PartStatus.Released));
            return type == CategoryType.None ? null : new LibEntity(part);
        }
    }

    public partial class LibEntity
    {
        public PinInfoList Pins { get; private set; }
        public AttachedDocInfoList Documents { get; private set; }
        public RenderableList Graphics3D { get; } = new RenderableList();

        /// <summary>Reads the pin list, the attached documents with their bytes and the 3D scene through the storage.</summary>
        public void Load(int fid, IStorageRead storage, object context)
        {
            Pins = FileManager.DeserializeObject(storage.StorageGetDataBuffer(fid, "pin_list")) as PinInfoList ?? new PinInfoList();
            Documents = FileManager.DeserializeObject(storage.StorageGetDataBuffer(fid, "Attached_Doc")) as AttachedDocInfoList ?? new AttachedDocInfoList();
            foreach (var doc in Documents)
                doc.Data = doc.Data ?? storage.StorageGetDataBuffer(fid, "Attached_Doc" + doc.Id);
            Dictionary<string, string> errors;
            if (storage.StorageGetDataBuffer(fid, "NEW_SER_FLAG") != null && storage.StorageGetDataBuffer(fid, "NEW_SER_POOL") != null)
                LibPartLoader.LoadEntityGraphics3D(this, new LoadingContext("Load"), fid, storage, Graphics3D, false, out errors);
        }
    }
}

namespace QUADATO.Harness.Core.Settings
{
    /// <summary>Library-wide drawing settings.</summary>
    public partial class LibrarySettings
    {
        public static LibrarySettings Instance { get; } = new LibrarySettings();
        public ValueHolder PinSize { get; set; } = new ValueHolder(2.0);
        public Color DefaultColor { get; set; } = Color.Gray;
        public Color PinColor { get; set; } = Color.Gold;
    }
}

namespace QUADATO.Harness.Core.Monolithic.Logic
{
    public static partial class ControlSceneManager
    {
        /// <summary>Marks a part whose scene is stored in the chunk format of SceneLoaderStd.</summary>
        public static readonly byte[] NEW_SER_FLAG_BIN = { 1 };
        /// <summary>The (empty) shared-geometry pool of such a part.</summary>
        public static readonly byte[] NEW_SER_POOL_BIN = { 0, 0, 0, 0 };
    }
}

namespace QUADATO.Harness.Core.ModelData { public static partial class ModelDataNamespace { } }
