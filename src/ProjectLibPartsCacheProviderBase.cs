/*
 * Serves as a project-level library that caches imported parts, materials and patterns in the
 * inherited _storage, one storage entry per GUIDVer. Each record is a named buffer in its entry:
 * parts under "__PART__", materials under "material" and patterns under "pattern". Reads open a
 * handle, fetch a buffer and close without saving, while RegisterPart opens for write and closes
 * with saving. CreateFileFromImport has the subclass copy an imported file into storage and then
 * writes the part record. Catalogue, category and query members either throw
 * NotImplementedException or return empty or fixed values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Persistence.Serialization;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Appearance;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Collections;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Serialization;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.Core.Utils;
using QUADATO.Harness.IO;
using QUADATO.Harness.MathLib.Utils;

namespace QUADATO.Harness.StdProviders
{
    /// <summary>
    /// This library is used as cache for the parts that are imported into a project
    /// </summary>
    public abstract class ProjectLibPartsCacheProviderBase : FlexLibraryBase, ILibraryProvider, ILibraryProviderRead, IDisposable
    {
        /// <summary>
        /// Implemented by subclasses to copy the file at flexpath into the storage entry for gv;
        /// CreateFileFromImport calls it before writing the part record.
        /// </summary>
        protected abstract void StoreFromFlexIO(string flexpath, GUIDVer gv);

        protected ProjectLibPartsCacheProviderBase()
        {
        }

        /// <summary>
        /// Nothing is kept from the connection, and IsConnected reports true regardless.
        /// </summary>
        public override void Connect(Connection cn, bool isro)
        {
        }

        #region Appearance methods

        /// <summary>
        /// Saves the material under its own id and version with the buffer name "material"; the
        /// result is always true.
        /// </summary>
        public bool RegisterMaterial(Material m)
        {
            SaveData(new GUIDVer(m.Id, m.Version), "material", m);
            return true;
        }

        public bool RegisterPattern(Pattern m)
        {
            SaveData(new GUIDVer(m.Id, m.Version), "pattern", m);
            return true;
        }

        /// <summary>
        /// Picks the highest stored version. Prepend(-1) keeps Max from failing on an empty
        /// sequence: stored versions {1, 3} give 3, while no versions give -1 and the method
        /// returns null.
        /// </summary>
        public Material GetMaterial(Guid uid)
        {
            string guid = GuidUtils.GUIDtoString(uid);
            int maxVer = _storage.GetAllVersions(guid).Prepend(-1).Max();
            return maxVer < 0 ? null : GetMaterial(guid, maxVer);
        }

        /// <summary>
        /// Same highest-version lookup as GetMaterial(Guid), applied to patterns.
        /// </summary>
        public Pattern GetPattern(Guid uid)
        {
            string guid = GuidUtils.GUIDtoString(uid);
            int maxVer = _storage.GetAllVersions(guid).Prepend(-1).Max();
            return maxVer < 0 ? null : GetPattern(guid, maxVer);
        }

        /// <summary>
        /// Looks up exactly the version given, with no highest-version search.
        /// </summary>
        public Material GetMaterial(GUIDVer gv)
        {
            return GetMaterial(gv.GUID, gv.Version);
        }

        public Pattern GetPattern(GUIDVer gv)
        {
            return GetPattern(gv.GUID, gv.Version);
        }

        public bool DeleteMaterial(Material m)
        {
            throw new NotImplementedException();
        }

        public bool DeletePattern(Pattern m)
        {
            throw new NotImplementedException();
        }

        public bool UpdateMaterial(Material m)
        {
            throw new NotImplementedException();
        }

        public bool UpdatePattern(Pattern m)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Scans each .hxlp file, reads the guid and version from its name, and deserializes the
        /// "material" buffer with the binary serializer; entries without that buffer add nothing.
        /// </summary>
        public IEnumerable<Material> GetAllMaterials()
        {
            var files = _storage.GetAllFiles().Where(fileName => fileName.EndsWith(".hxlp")).ToList();

            var guidverList = new List<Material>();

            foreach (var fileName in files)
            {
                var gv = GUIDVer.Parse(fileName.GetFileNameWithoutExt());

                // Entries with a version above 9999, such as 10000, are skipped without being
                // opened.
                if (gv.Version > 9999)
                    continue;
                int header = -1;

                try
                {
                    header = _storage.StorageOpenRead(gv);
                    var serializedData = _storage.StorageGetDataBuffer(header, "material");
                    // This continue is inside the try, so the finally block still closes the
                    // handle.
                    if (serializedData == null)
                        continue;
                    using (var ms = new MemoryStream(serializedData))
                    {
                        var mat = Serializer.Deserialize<Material>(ms, SerializeFormat.Binary);
                        guidverList.Add(mat);
                    }
                }
                finally
                {
                    _storage.StorageClose(header, false);
                }
            }
            return guidverList;
        }

        /// <summary>
        /// Returns one material per name, taken from color-only materials that have a Diffuse
        /// value, and keeps the first one found. materialsGuidVer maps each such name to every
        /// GUIDVer found for it, in file order. If "Red" is found at version 1 and then at version
        /// 2, the version 1 material is returned and its list holds both. Materials that are not
        /// returned are disposed.
        /// </summary>
        public IEnumerable<Material> GetAllColorMaterials(ref Dictionary<string, List<GUIDVer>> materialsGuidVer)
        {
            var files = _storage.GetAllFiles().Where(fileName => fileName.EndsWith(".hxlp")).ToList();

            var guidverList = new Dictionary<string, Material>();

            // The ref argument is replaced, so anything the caller passed in is dropped.
            materialsGuidVer = new Dictionary<string, List<GUIDVer>>();
            foreach (var fileName in files)
            {
                var gv = GUIDVer.Parse(fileName.GetFileNameWithoutExt());

                if (gv.Version > 9999)
                    continue;
                int header = -1;

                try
                {
                    header = _storage.StorageOpenRead(gv);
                    var serializedData = _storage.StorageGetDataBuffer(header, "material");
                    if (serializedData == null)
                        continue;
                    using (var ms = new MemoryStream(serializedData))
                    {
                        var mat = Serializer.Deserialize<Material>(ms, SerializeFormat.Binary);

                        if (mat.IsColorOnly)   // ColorOnly (Main Colors)
                        {
                            if (mat.Diffuse != null)
                            {
                                if (!guidverList.ContainsKey(mat.Name))
                                {
                                    // Ako nije do sad ubacen u listu ->komb. boja,dalje trazi
                                    guidverList.Add(mat.Name, mat);

                                    materialsGuidVer[mat.Name] = new List<GUIDVer> { gv };
                                }
                                else
                                {
                                    // Ako je za istu main boju dodaj gv-verziju na listu
                                    materialsGuidVer[mat.Name].Add(gv);
                                    // Only the first material per name is returned, so this
                                    // duplicate is disposed once its GUIDVer is recorded.
                                    mat.Dispose();
                                }
                            }
                            else
                            {
                                mat.Dispose();
                            }
                        }
                        else
                        {
                            mat.Dispose();
                        }
                    }
                }
                finally
                {
                    _storage.StorageClose(header, false);
                }
            }
            return guidverList.Values;
        }

        public IEnumerable<Pattern> GetAllPatterns()
        {
            throw new NotImplementedException();
        }

        #endregion

        public void UpdatePartVersion(GUIDVer dv, int newver)
        {
            throw new NotImplementedException();
        }

        public List<PropDef> GetAllProperties()
        {
            throw new NotImplementedException();
        }

        public List<string> GetAllFamilies()
        {
            throw new NotImplementedException();
        }

        public List<string> GetAllCompanies()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns a new empty list, so this cache lists no part names.
        /// </summary>
        public List<PartNameGuidVerCat> GetAllPartNames()
        {
            return new List<PartNameGuidVerCat>();
        }

        public bool GetCategories(CategoryList categoryList, params CategoryType[] categoryTypes)
        {
            throw new NotImplementedException();
        }

        public bool CanUseErp(string erp, GenericPart genericPart)
        {
            throw new NotImplementedException();
        }

        public CanUsePartNameResult CanUsePartName(string partName, string partVariant, GUIDVer guidVer, CategoryType type)
        {
            throw new NotImplementedException();
        }

        public bool CanUseNewVariantName(string partName, string partVariant, PartVersion version)
        {
            throw new NotImplementedException();
        }

        public Category GetCategory(string path)
        {
            throw new NotImplementedException();
        }

        public List<CategoryType> GetPartCategories(string partNumber, string partVariant)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Loads each stored version of uname into list and returns true only if at least one
        /// version exists; with no versions the list is left unchanged.
        /// </summary>
        public bool GetParts(string uname, GenericPartList list)
        {
            var allv = _storage.GetAllVersions(uname).ToArray();
            list.AddRange(allv.Select(v => GetPart(uname, v)));
            return allv.Length>0;
        }

        public bool GetParts(Category cat, GenericPartDict PA)
        {
            throw new NotImplementedException();
        }

        public GenericPart GetHighestVersionPart(string guid)
        {
            throw new NotImplementedException();
        }

        public IQueryManager Queries
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public bool QueryParts(int qid, Category cat, GenericPartDict retparts)
        {
            throw new NotImplementedException();
        }

        public bool QueryParts(int qid, GenericPartDict retparts)
        {
            throw new NotImplementedException();
        }

        public void RegisterCategory(Category cat)
        {
            throw new NotImplementedException();
        }

        public void RegisterParts(List<GenericPart> Parts, Category cat)
        {
            throw new NotImplementedException();
        }

        public void UpdatePart(GenericPart part, GenericPart origPart = null)
        {
            // The new part is written before the original is removed, so a failure between the two
            // steps leaves both rather than neither. If both parts have the same GuidVer, the
            // original is not removed, so the part that was just written stays.
            RegisterPart(part);
            if (origPart != null && origPart.GuidVer != part.GuidVer)
                RemovePart(origPart, true);
        }

        /// <summary>
        /// Merging is rejected with NotSupportedException rather than the NotImplementedException
        /// used by the other unavailable members.
        /// </summary>
        public void MergePart(GenericPart existingPart, GenericPart newPart, IStorage storage)
        {
            throw new NotSupportedException();
        }

        public void RelinkParts(GenericPart newPart, List<GenericPart> parts)
        {
            throw new NotImplementedException();
        }

        public bool ChangeCategoryType(Category category)
        {
            throw new NotImplementedException();
        }

        public void RemoveCategory(Category c)
        {
            throw new NotImplementedException();
        }

        public bool CategoryExist(Category category)
        {
            throw new NotImplementedException();
        }

        public ILibrarySystemSettings GetSystemSettings()
        {
            throw new NotImplementedException();
        }

        public SupportedFeatures SupportedFeatures
        {
            // No optional features are advertised.
            get { return SupportedFeatures.None; }
        }

        public bool IsConnected()
        {
            return true;
        }

        /// <summary>
        /// Only a FileStorage is accepted; any other storage makes the call return without copying
        /// or registering. The copy comes first and the exported part is registered after it, so
        /// the part record is written once the copied file is in place.
        /// </summary>
        public void CreateFileFromImport(string origimportpath, LibEntity le)
        {
            if (!Core.Utils.Utils.ObjectIs<FileStorage>(_storage))
                return;
            StoreFromFlexIO(origimportpath, le.GuidVer);
            var gp = le.ExportGenericPart();
            RegisterPart(gp);
        }

        public GenericPart GetPart(string uname, int version)
        {
            return GetPart(new GUIDVer(uname, version));
        }

        /// <summary>
        /// A handle of -1 means the entry could not be opened and yields null. Otherwise the
        /// "__PART__" buffer is deserialized and cast to GenericPart, and the handle is closed with
        /// false so nothing is saved.
        /// </summary>
        public GenericPart GetPart(GUIDVer gv)
        {
            int fh = _storage.StorageOpenRead(gv);
            if (fh == -1)
                return null;
            var lib = (GenericPart)FileManager.DeserializeObject(_storage.StorageGetDataBuffer(fh, "__PART__"));
            _storage.StorageClose(fh, false);
            return lib;
        }

        /// <summary>
        /// Counterpart of GetPart: serializes the part into the "__PART__" buffer of its GUIDVer
        /// entry, and closing with true saves the entry.
        /// </summary>
        public void RegisterPart(GenericPart p)
        {
            int fh = _storage.StorageOpenWrite(p.GuidVer);
            _storage.StorageSaveImmediately(fh, "__PART__", FileManager.SerializeObject(p));

            _storage.StorageClose(fh, true);
        }

        /// <summary>
        /// Deletes the whole storage entry for the part's ID and version, including any other
        /// buffers in it; removeLinks is not used.
        /// </summary>
        public void RemovePart(GenericPart p, bool removeLinks)
        {
            _storage.DeleteFile(new GUIDVer(p.ID, p.Version));
        }

        /// <summary>
        /// The cache always reports itself writable, and LockLibrary below always succeeds.
        /// </summary>
        public bool IsLibraryReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// These members return fixed defaults: a zero timestamp and count, an empty tag list,
        /// no-op renames and deletes, and no parts per category.
        /// </summary>
        public double GetLastestAction()
        {
            return 0.0;
        }

        public int GetPartCount(CategoryType type)
        {
            return 0;
        }

        public void UpdateCategoryName(string oldname, string newname)
        {
        }

        public List<string> GetAllTags()
        {
            return new List<string>();
        }

        public void DeleteTag(string tag)
        {
        }

        public bool LockLibrary()
        {
            return true;
        }

        public bool IsSaveNeedAfterLoad(LibEntity entity)
        {
            return false;
        }

        public IEnumerable<GenericPart> GetParts(Category cat)
        {
            return Enumerable.Empty<GenericPart>();
        }
    }
}
