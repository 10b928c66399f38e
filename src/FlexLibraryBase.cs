using System.IO;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.Library.ObjMgr;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.Common.Persistence.Serialization;
using System.Drawing;
using QUADATO.Harness.Core.Appearance;
using QUADATO.Harness.Core.Utils;
using QUADATO.Harness.Core.Library.Interfaces;

namespace QUADATO.Harness.StdProviders
{
	/// <summary>
	/// Common base for library providers: connection state, material and pattern loading, and
	/// saving through a StorageBase.
	/// </summary>
	public class FlexLibraryBase : System.IDisposable, ILibraryCompressable
	{
		public const string ASM_NAME = "QUADATO.Harness.StdProviders.dll";

		protected StorageBase _storage = null;
		protected string _desc;
		protected Connection _activeConn;
		protected bool _disposed;
		protected bool _ReadOnly;

		public FlexLibraryBase()
		{
			_disposed = false;
		}
		public virtual void Connect(Connection cn, bool isReadOnly)
		{
			_ReadOnly = isReadOnly;
			_activeConn = cn;
			_desc = cn.Description;
		}

		public Connection ActiveConnection
		{
			get
			{
				return _activeConn;
			}
		}

		public IStorageRead StorageRead
		{
			get
			{
				return _storage;
			}
		}

		public virtual void Dispose()
		{
			_disposed = true;
		}

		/// <summary>
		/// Throws if the connection lacks a "DataPath" entry.
		/// </summary>
		internal string GetDataPath()
		{
			return _activeConn.AditionalInfo["DataPath"].ToString();
		}

		internal string GetLibraryName()
		{
			return _activeConn.AditionalInfo["LibName"].ToString();
		}

		public void RepairAndCompress()
		{
			_storage.RepairCompressLib();
		}

		internal static string _lrs_wrongversion = Common.Singleton<Common.LrsSystem.LRS>.Instance["Core", "wrong_db_version", "wrong_db_version"];

		/// <summary>
		/// Suffixes appended to the data prefix to name the bitmap chunks, e.g. "material" +
		/// DIFFUSE gives "material diffuse".
		/// </summary>
		public const string DIFFUSE = " diffuse";
		public const string NORMAL = " normal";
		public const string REFLECTION = " refl";

		public Material GetMaterial(string uid, int version)
		{
			return GetItem<Material>(uid, version, "material");
		}

		public Pattern GetPattern(string uid, int version)
		{
			return GetItem<Pattern>(uid, version, "pattern");
		}

		/// <summary>
		/// Returns default(T) when the item is missing or has no chunk named dataPrefix; the file
		/// id is closed in both paths once it was opened.
		/// </summary>
		protected T GetItem<T>(string id, int version, string dataPrefix)
		{
			var result = default(T);
			using (var memstream = new FlexMemoryStream())
			{
				var gv = new GUIDVer(id, version);
				var fid = _storage.StorageOpenRead(gv);
				if (fid <= 0)
				{
					return result;
				}

				var parts = _storage.StorageGetAllParts(fid, false);
				if (parts.Contains(dataPrefix))
				{
					_storage.StorageGetDataBuffer(fid, dataPrefix, memstream);
					memstream.Position = 0;
					result = Serializer.Deserialize<T>(memstream);

					// Bitmaps are not deserialized here; each map gets a loader that reopens the
					// storage on first use, since this file id is closed before return.
					var material = result as Material;
					if (material != null)
					{
						if (parts.Contains(dataPrefix + DIFFUSE))
						{
							material.SetUpLazyLoaderDiffuse(() => LazyBitmapLoaderFunc(gv, dataPrefix + DIFFUSE));
						}
						if (parts.Contains(dataPrefix + NORMAL))
						{
							material.SetUpLazyLoaderNormal(() => LazyBitmapLoaderFunc(gv, dataPrefix + NORMAL));
						}
						if (parts.Contains(dataPrefix + REFLECTION))
						{
							material.SetUpLazyLoaderReflection(() => LazyBitmapLoaderFunc(gv, dataPrefix + REFLECTION));
						}
					}
				}
				_storage.StorageClose(fid, false);
			}

			return result;
		}

		/// <summary>
		/// Opens its own file id because the one used by GetItem is already closed when the loader
		/// runs.
		/// </summary>
		private Bitmap LazyBitmapLoaderFunc(GUIDVer gv, string name)
		{
			var fidS = _storage.StorageOpenRead(gv);
			Bitmap ret = null;
			using (var memstream = new FlexMemoryStream())
			{
				_storage.StorageGetDataBuffer(fidS, name, memstream);
				memstream.Position = 0;
				using (var tmp = new Bitmap(memstream))
				{
					ret = new Bitmap(tmp);
				}
			}
			_storage.StorageClose(fidS, false);
			return ret;
		}

		/// <summary>
		/// Writes the serialized object under dataPrefix and each non-null map as its own chunk,
		/// matching the names GetItem looks for.
		/// </summary>
		protected void SaveData(GUIDVer gv, string dataPrefix, object data)
		{
			var fid = _storage.StorageOpenWrite(gv);
			var material = data as Material;
			using (var ms = new MemoryStream())
			{
				if (material != null)
				{
					// Excludes members whose names contain "Map" so bitmaps are kept out of the
					// main chunk; the filter is reset right after serializing.
					material.ShouldSerializeFunc = s => !s.Contains("Map");
				}
				Serializer.Serialize(ms, data);
				_storage.StorageSaveImmediately(fid, dataPrefix, ms.ToArray(), false);
				if (material != null)
				{
					material.ShouldSerializeFunc = null;
				}
			}

			if (material != null)
			{
				var bmgr = new BitmapObjectParser();
				if (material.DiffuseMap != null)
				{
					_storage.StorageSaveImmediately(fid, dataPrefix + DIFFUSE, bmgr.GetBinaryData(material.DiffuseMap), false);
				}
				if (material.NormalMap != null)
				{
					_storage.StorageSaveImmediately(fid, dataPrefix + NORMAL, bmgr.GetBinaryData(material.NormalMap), false);
				}
				if (material.ReflectionMap != null)
				{
					_storage.StorageSaveImmediately(fid, dataPrefix + REFLECTION, bmgr.GetBinaryData(material.ReflectionMap), false);
				}
			}
			_storage.StorageClose(fid, true);
		}
	}
}
