/*
 * Keeps a parts library (categories, parts, part names, properties, links, tags, materials and
 * patterns) in the typed XmlLibrary DataSet and stores it in one container file holding "CONN",
 * "DATASET" and an optional "magic" chunk. Connect reads the library path from the connection,
 * loads the file with a password check, then compares the part rows with the files in the sibling
 * "_data" storage. Most read methods call TestDates first, which reloads the dataset when the
 * file's last write time differs from the one recorded at the last load or save. Writes add rows
 * through the InnerReg helpers and then call CommitChanges, which saves only while both
 * _SaveLibFlag and _SaveEnabled are set. A save writes a ".bak" copy first and removes it only
 * when it has finished, so a load that finds a ".bak" restores it before reading.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.LrsSystem;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Constants;
using QUADATO.Harness.Core.Controls;
using QUADATO.Harness.Core.Enums;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Collections;
using QUADATO.Harness.Core.Library.Exceptions;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Serialization.FlexStream;
using QUADATO.Harness.Core.Serialization.Interfaces;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.Core.Utils;
using QUADATO.Harness.IO;
using QUADATO.Harness.MathLib.Utils;
using QUADATO.Harness.StdProviders.Controls;
using QUADATO.Harness.StdProviders.XML.Upgrade;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using QUADATO.Harness.Core.Library.Appearance;
using QUADATO.Harness.Core.Appearance;

namespace QUADATO.Harness.StdProviders.XML
{
    public partial class XmlLibraryProvider : FlexLibraryBase, ILibraryProvider
    {
        #region common members

        #region LibraryProvider
        /// <summary>
        /// Dataset version that Load_Inner expects in the dbconfig row. A lower version (not below
        /// 4001) is upgraded through LowLevelUpgrade, and a higher one is rejected. CreateLibrary
        /// stamps new libraries with it.
        /// </summary>
        public const int CurrentDBVersion = 9022;
        /// <summary>
        /// Below this version a link row points at its child through the part row id (id_child).
        /// From this version on it holds the child's part name, variant, version and category.
        /// GetPartLinks, RelinkParts and LowLevelUpgrade choose their path by comparing the library
        /// version with it.
        /// </summary>
        public const int DBVersionLinksTableChange = 9019;
        public const string LIB_EXTENSION = "hxlib";
        /// <summary>
        /// Prefixes passed to SaveData and GetItem, so pattern and material data files are stored
        /// and read under their own kind.
        /// </summary>
        public const string PatternPrefix = "pattern";
        public const string MaterialPrefix = "material";
        /// <summary>
        /// In-memory copy of the library. Connect creates it, Load_Inner clears and refills it, and
        /// a failed load resets it.
        /// </summary>
        XmlLibrary _ds;

        /// <summary>
        /// Library file path set by Connect. Save, TestDates and the lock file names (".~lc",
        /// ".~lc_saving") are all derived from it.
        /// </summary>
        string _path;
        /// <summary>
        /// Base64 text of the "magic" chunk, filled in by TestPWD and written back as that chunk on
        /// every Save.
        /// </summary>
        string _pwdHash;
        /// <summary>
        /// Read from the connection by GetNoGuiKey. When set, RepairLib does not show its
        /// damaged-library message.
        /// </summary>
        bool _noGui;
        /// <summary>
        /// Key in the connection's AditionalInfo under which the library file path is kept.
        /// </summary>
        internal const string LIB_PATH = "LibPath";
        /// <summary>
        /// Key under which a remembered password value is kept in the connection. Save takes it out
        /// while serializing the connection and then puts it back.
        /// </summary>
        internal const string LIB_HES = "hes";
        /// <summary>
        /// Path of the library most recently made by CreateLibrary. It lets the first TestPWD for
        /// that same path skip the prompt, and TestPWD clears it in its finally block whatever the
        /// outcome.
        /// </summary>
        internal static string _createdPath;

        /// <summary>
        /// Created in Load_Inner only when an upgrade is needed. UpgradeVersion, HighLevelUpgrade
        /// and CorrectPropertyDefinitions report progress to it, so they can only run while it
        /// exists.
        /// </summary>
        UpgradeLibraryForm _upgradForm;
        /// <summary>
        /// Last write time of the library file recorded after a load or a save. TestDates compares
        /// it with the file on disk to notice writes made by other processes.
        /// </summary>
        DateTime _DBlastwrite;

        /// <summary>
        /// Static, so it is shared by all provider instances: only one Save runs at a time in the
        /// process.
        /// </summary>
        static object lock_x = new object();

        /// <summary>
        /// Set when password entry fails in TestPWD. Dispose then skips its final Save.
        /// </summary>
        bool _pwdfailed;
        readonly QueryManager _queryManager;

        /// <summary>
        /// SavePartData clears it and sets it back only just before its own final CommitChanges.
        /// </summary>
        bool _SaveLibFlag = true;    // Flag that promise saving not happens during RegisterPart,UpdatePart etc..

        /// <summary>
        /// Size of the shared buffer b that Save uses to copy the temporary XML file into the
        /// DATASET chunk. The buffer is static, and it is only used inside the lock_x section.
        /// </summary>
        static int SIZE = 1024;
        static byte[] b = new byte[SIZE];
        /// <summary>
        /// Cleared by BeginEdit and set again by EndEdit, so a batch of changes ends in one save.
        /// UpgradeVersion depends on this while it rewrites the dataset.
        /// </summary>
        bool _SaveEnabled = true;

        #region PropRowComparer
        /// <summary>
        /// Orders property rows so that rows whose PropDef maps to a defined FLEX_PROPERTY sort
        /// first. CheckPropertyDuplicates uses it to pick which duplicate row to keep.
        /// </summary>
        private class PropRowComparer : Singleton<PropRowComparer>, IComparer<XmlLibrary.propertyRow>
        {
            public int Compare(XmlLibrary.propertyRow x, XmlLibrary.propertyRow y)
            {
                var propInfoX = new PropDef((UNIT_CLASS)x.unitclass, x.name, (PROP_TYPE)x.proptype);
                var propInfoY = new PropDef((UNIT_CLASS)y.unitclass, y.name, (PROP_TYPE)y.proptype);
                // The same row instance compares equal before any flag lookup is done.
                if (x == y)
                {
                    return 0;
                }

                // When x maps to a defined FLEX_PROPERTY the result is -1 without looking at y.
                // Otherwise 1 is returned when y maps to one, and 0 when neither does.
                if (QUADATO.Harness.Common.Utils.Enum<FLEX_PROPERTY>.IsDefined(propInfoX.GetFlexProperty()))
                {
                    return -1;
                }

                if (QUADATO.Harness.Common.Utils.Enum<FLEX_PROPERTY>.IsDefined(propInfoY.GetFlexProperty()))
                {
                    return 1;
                }

                return 0;
            }
        } 
        #endregion

        #region GuidVerConsistencyChecker
        private partial class GuidVerConsistencyChecker
        {
            /// <summary>
            /// _libRefs holds the GUIDVers of part rows in the library tables, and _files holds the
            /// GUIDVers parsed from file names in the _data storage. Each is grouped by GUID.
            /// </summary>
            private readonly GuidVerHolder _libRefs;
            private readonly GuidVerHolder _files;
            /// <summary>
            /// Used only by GetGenericPart, which loads a part to find out whether it should have a
            /// heavy-data file.
            /// </summary>
            private readonly ILibraryProvider _libProvider;

            /// <summary>
            /// Both sequences are enumerated once here and grouped into GUID to version-list maps.
            /// </summary>
            public GuidVerConsistencyChecker(IEnumerable<GUIDVer> libRefs,
                IEnumerable<GUIDVer> fileGVs, ILibraryProvider provider)
            {
                _libRefs = new GuidVerHolder(libRefs);
                _files = new GuidVerHolder(fileGVs);
                _libProvider = provider;
            }

            /// <summary>
            /// Only writes log warnings and changes nothing. The first warning lists files that
            /// should exist in _data but do not; the second lists files in _data that the library
            /// tables do not know.
            /// </summary>
            public void CheckConsistency()
            {
                var missingGuidsInLib = GetMissingGuids(_libRefs, _files); // parts refered from library tables that are not in _data folder
                var missingGuidsOnDisk = GetMissingGuids(_files, _libRefs);// parts in _data folder that are not registered in library tables

                // Filled only for GUIDs known on both sides, where the two sides disagree on
                // versions.
                var missingVersionOnDisk = new LinkedList<GUIDVer>();
                var missingVersionInLib = new LinkedList<GUIDVer>();

                // Example: the library has GUID G with versions {v1, v2} and the disk has {v2,
                // v3}. v1 is then reported as missing on disk and v3 as missing in the library.
                foreach (var guid in _libRefs.Guids.WhereNot(missingGuidsInLib.Contains))
                {
                    var libVersions = _libRefs.GetVersions(guid).ToHashSet();
                    var fileVersions = _files.GetVersions(guid).ToHashSet();

                    // there could be a entry in library but no file on disk
                    GetMissingVersions(libVersions, fileVersions)
                        .ForEach(v => missingVersionOnDisk.AddLast(new GUIDVer(guid, v)));

                    // there could be a file on disk but no entry in library
                    GetMissingVersions(fileVersions, libVersions)
                        .ForEach(v => missingVersionInLib.AddLast(new GUIDVer(guid, v)));
                }

                // A GUID with no file at all is reported only when its part has heavy data and is
                // not a WireTerminal. Parts without heavy data need no file.
                var missingHeavyData = missingGuidsInLib.Where(HasHeavyData).ToLinkedList();
                // GUIDs on disk that no part row has are skipped when any of their versions has
                // major 0, which IsMaterialOrPattern treats as a material or pattern file.
                var missingPartAssignments = missingGuidsOnDisk.WhereNot(IsMaterialOrPattern).ToLinkedList();

                // The sequence is lazy, so Any, Count and Order each enumerate it again. The
                // messages are sorted and joined with newlines.
                var messages = ToString(missingHeavyData).Concat(ToString(missingVersionOnDisk));
                if (messages.Any())
                {
                    Log.Warn($"Found {messages.Count()} missing files in _data folder:\n" +
                        $"{messages.Order().Aggregate(Environment.NewLine)}");
                }

                messages = ToString(missingPartAssignments).Concat(ToString(missingVersionInLib));
                if (messages.Any())
                {
                    Log.Warn($"Found {messages.Count()} missing part in library (present on disk):\n" +
                        $"{messages.Order().Aggregate(Environment.NewLine)}");
                }
            }

            /// <summary>
            /// Returns the GUIDs of "what" that have no version at all in "where".
            /// </summary>
            private IEnumerable<Guid> GetMissingGuids(GuidVerHolder what, GuidVerHolder where) =>
                what.Guids.WhereNot(where.ContainsGuid);

            /// <summary>
            /// Uses the first library version of the GUID. Returns null when the provider does not
            /// implement ILibraryProviderRead, and HasHeavyData then answers false.
            /// </summary>
            private GenericPart GetGenericPart(Guid guid)
            {
                var gv = new GUIDVer(guid, _libRefs.GetVersions(guid).FirstOrDefault());
                return (_libProvider as ILibraryProviderRead)?.GetPart(gv);
            }

            private bool HasHeavyData(Guid guid)
            {
                var part = GetGenericPart(guid)?.ToLibEntity();
                return part is LibEntityHD hdPart && hdPart.HasHeavyData && !(hdPart is WireTerminal);
            }

            /// <summary>
            /// Any version of the GUID with major 0 counts.
            /// </summary>
            private bool IsMaterialOrPattern(Guid guid) =>
                _files.GetVersions(guid).Any((v) => v.Major == 0);

            private IEnumerable<string> ToString(IEnumerable<Guid> guids) => guids.Select((g) => g.GUIDtoString());

            private IEnumerable<string> ToString(IEnumerable<GUIDVer> guidVers) => guidVers.Select((g) => g.ToString());


            /// <summary>
            /// Maps each GUID to the list of its versions in input order. Duplicate GUIDVers stay
            /// as repeated list entries.
            /// </summary>
            private class GuidVerHolder
            {
                private readonly Dictionary<Guid, List<PartVersion>> _data;

                public GuidVerHolder(IEnumerable<GUIDVer> gvs)
                {
                    _data = SortGuidVers(gvs);
                }

                public IEnumerable<Guid> Guids => _data.Keys;

                public bool ContainsGuid(Guid guid) =>
                    _data.ContainsKey(guid);

                public bool ContainsVersion(GUIDVer guidVer) =>
                    ContainsVersion(guidVer.PartGuid, guidVer.PartVersion);

                public bool ContainsVersion(Guid guid, PartVersion version) =>
                    GetVersions(guid).Contains(version);

                /// <summary>
                /// Gives an empty sequence instead of null for an unknown GUID, so callers can call
                /// ToHashSet or Contains directly.
                /// </summary>
                public IEnumerable<PartVersion> GetVersions(Guid guid) =>
                    _data.TryGet(guid) ?? Enumerable.Empty<PartVersion>();

                private static Dictionary<Guid, List<PartVersion>> SortGuidVers(IEnumerable<GUIDVer> gvs)
                {
                    return gvs.GroupBy((gv) => gv.PartGuid).ToDictionary(
                        (g) => g.Key,
                        (g) => g.Select((gv) => gv.PartVersion).ToList()
                    );
                }


            }
        }
        #endregion

        /// <summary>
        /// The query manager gets GetQueryInstance as a factory, so each query is built on demand
        /// over the dataset as it is after a reload check.
        /// </summary>
        public XmlLibraryProvider()
        {
            _queryManager = new QueryManager(GetQueryInstance);
        }

        /// <summary>
        /// Order matters: base.Connect runs first, the storage folder is set from the path, the
        /// file must exist, then Load(true) reads it and checks the password. Only after a
        /// successful load is the storage compared with the part rows.
        /// </summary>
        public override void Connect(Connection cn, bool isRO)
        {
            base.Connect(cn, isRO);
            // Example: a library file main.hxlib gives a storage folder main_data next to it.
            _storage = new FileStorage(GetDataPath(GetLibraryPath(cn)));
            var path = GetLibraryPath(cn);
            // A missing library file ends the connect with LibraryProviderConnectionException.
            if (!FlexIOBase.FileExists(path))
            {
                Log.WriteVerbose("Libpath '{0}' does not exist", path == null ? "null" : path);
                throw new LibraryProviderConnectionException(path);
            }

            _ds = new XmlLibrary();
            _path = path;

            // Must be read before Load, because RepairLib inside the load uses it to decide
            // whether to show a message.
            _noGui = GetNoGuiKey(cn);
            try
            {
                Log.WriteVerbose("Loading BeltatroXMLProvider...");
                Load(true);
            }
            catch (LibraryProviderWrongVersionException ex)
            {
                Log.WriteException(ex, true);
                // Version errors are logged first. HStudio and Api get the original exception;
                // other applications get a plain Exception with no message.
                if (ApplicationInfo.ApplicationName == "HStudio" || ApplicationInfo.ApplicationName == "Api")
                {
                    throw;
                }
                else
                {
                    throw new Exception();
                }
            }

            // Runs only after a successful load and only produces log warnings.
            CheckGuidVerConsistency();
            Log.WriteVerbose("BeltatroXMLProvider started correctly");
        }

        /// <summary>
        /// Example: for folder/lib.hxlib the result is folder/lib_data.
        /// </summary>
        internal static string GetDataPath(string libpath)
        {
            return FlexIOBase.BuildPath(
                FlexIOBase.GetParentPath(libpath),
                FlexIOBase.GetFileNameWithoutExt(libpath) + "_data");
        }

        /// <summary>
        /// The LIB_PATH entry must be present in AditionalInfo. Its value is used through ToString.
        /// </summary>
        internal static string GetLibraryPath(Connection cn)
        {
            return cn.AditionalInfo[LIB_PATH].ToString();
        }

        /// <summary>
        /// A missing NoGui entry means false. A present one must hold a bool, because it is cast
        /// directly.
        /// </summary>
        internal static bool GetNoGuiKey(Connection cn)
        {
            if (!cn.AditionalInfo.ContainsKey(AdditionalInfoKeys.NoGui))
            {
                return false;
            }
            return (bool)cn.AditionalInfo[AdditionalInfoKeys.NoGui];
        }

        public ILibrarySystemSettings GetSystemSettings()
        {
            return new XmlSettings();
        }

        public string LibraryDesription { get { return _desc; } }

        /// <summary>
        /// Not supported by this provider; every call throws.
        /// </summary>
        public string GeneratePropertyValue(PropDef Property)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// One PropDef per property row, in table order. The list is given five spare slots of
        /// capacity.
        /// </summary>
        public List<PropDef> GetAllProperties()
        {
            var propertyList = new List<PropDef>(_ds.property.Count + 5);
            foreach (XmlLibrary.propertyRow pr in _ds.property)
            {
                propertyList.Add(new PropDef((UNIT_CLASS)pr.unitclass, pr.name, (PROP_TYPE)pr.proptype));
            }

            return propertyList;
        }

        public string[] GetAllValues(PropDef property)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// The dictionary is used as a set: each non-empty family name is kept once however many
        /// parts carry it.
        /// </summary>
        public List<string> GetAllFamilies()
        {
            var res = new Dictionary<string, byte>(40);

            foreach (XmlLibrary.partRow pr in _ds.part)
            {
                if (!res.ContainsKey(pr.family) && pr.family != string.Empty)
                {
                    res.Add(pr.family, 0);
                }
            }

            var families = new List<string>();
            families.AddRange(res.Keys);
            res.Clear();

            return families;
        }

        /// <summary>
        /// Return a list of affiliation companies
        /// </summary>
        /// <returns>List of company strings</returns>
        public List<string> GetAllCompanies()
        {
            // One entry per manufacturer row, without removing repeats.
            var companies = new List<string>();
            foreach (XmlLibrary.manufacturerRow mr in _ds.manufacturer)
            {
                companies.Add(mr.name);
            }

            return companies;
        }

        /// <summary>
        /// Only part name rows marked main are returned. The category type comes from the part's
        /// category row.
        /// </summary>
        public List<PartNameGuidVerCat> GetAllPartNames()
        {
            var result = new List<PartNameGuidVerCat>();
            foreach (XmlLibrary.partRow pr in _ds.part)
            {
                var catType = (CategoryType)pr.categoryRow.type;
                var guid = pr.uname;                
                var variant = pr.variant;
                var version = pr.version;
                foreach (XmlLibrary.partnameRow pnr in pr.GetpartnameRows())
                {
                    if (pnr.main)
                    {
                        var pncvVal = new PartNameGuidVerCat(pnr.partname, variant, guid, version, catType);
                        result.Add(pncvVal);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a map from the GUIDVer of every part to its property values, keeping only
        /// properties whose name belongs to the requested FLEX_PROPERTY list. Matching is by
        /// property name alone. A part without matching values still gets an empty list.
        /// </summary>
        private Dictionary<GUIDVer, List<Property>> SelectParts(List<FLEX_PROPERTY> props)
        {
            var pda = PropDefArray.Instance;
            // Each requested FLEX_PROPERTY is turned into its name through PropDefArray, so the
            // rows can be matched by name.
            var names = props.Select(p => pda.GetPropID(p).Name).ToHashSet();

            var partProps = new Dictionary<GUIDVer, List<Property>>();
            foreach (XmlLibrary.categoryRow cat in _ds.category)
            {
                foreach (XmlLibrary.partRow pr in cat.GetpartRows())
                {
                    var gv = new GUIDVer(pr.uname, pr.version);
                    // Part rows with the same uname and version found under different categories
                    // share one list.
                    if (!partProps.TryGetValue(gv, out var properties))
                    {
                        properties = new List<Property>();
                        partProps.Add(gv, properties);
                    }

                    foreach (XmlLibrary.propvalRow pvr in pr.GetpropvalRows())
                    {
                        var prr = pvr.propertyRow;
                        if (names.Contains(prr.name))
                        {
                            properties.Add((Property)pvr);
                        }
                    }
                }
            }

            return partProps;
        }

        /// <summary>
        /// Exact match on the path after a reload check. Returns null when no category row has that
        /// path.
        /// </summary>
        public Category GetCategory(string path)
        {
            TestDates();
            foreach (XmlLibrary.categoryRow cr in _ds.category)
            {
                if (cr.path == path)
                {
                    return new Category(cr.path, (CategoryType)cr.type);
                }
            }

            return null;
        }

        /// <summary>
        /// A null or empty types array means no type filter. Categories whose type is a non-part
        /// type are skipped in every case. Always returns true and appends to the caller's list.
        /// </summary>
        public bool GetCategories(CategoryList categoryList, CategoryType[] types)
        {
            TestDates();
            Dictionary<CategoryType, bool> typeFilter = null;
            // The dictionary is only used as a set of allowed types.
            if (types != null && types.Length != 0)
            {
                typeFilter = new Dictionary<CategoryType, bool>(types.Length);
                foreach (CategoryType type in types)
                {
                    typeFilter.Add(type, true);
                }
            }

            foreach (XmlLibrary.categoryRow cr in _ds.category)
            {
                if (typeFilter == null || typeFilter.ContainsKey((CategoryType)cr.type))
                {
                    if (!((CategoryType)cr.type).IsNonpartCategoryType())
                    {
                        categoryList.Add(new Category(cr.path, (CategoryType)cr.type));
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a GenericPart from a part row and its child rows: category, names, property
        /// values, links, tags and the variant flag. Every Get method that returns parts goes
        /// through here.
        /// </summary>
        internal GenericPart FillPart(XmlLibrary.partRow partRow)
        {
            var part = new GenericPart(partRow.uname, partRow.version)
            {
                Category = new Category(partRow.categoryRow.path, (CategoryType)partRow.categoryRow.type),
                Family = partRow.family,
                Bom = partRow.bom,
                PropsVersion = partRow.props_version,
                DataVersion = partRow.data_version,
                Variant = partRow.variant,
                ValidationState = (PartValidationState)partRow.valid
            };

            // A main name is inserted at index 0, so it comes before any names added earlier. If
            // several rows are marked main, the last one read ends up first.
            foreach (var partName in partRow.GetpartnameRows())
            {
                if (partName.main)
                {
                    part.PartNames.Insert(0, new PartnameValue(partName.partname,
                        (PartnameType)partName.type,
                        partName.manufacturerRow.name));
                }
                else
                {
                    part.PartNames.Add(partName.partname,
                        (PartnameType)partName.type,
                        partName.manufacturerRow.name);
                }
            }

            // Computed once the part names are in place.
            part.GroupId = part.ComposeGroupId();

            // Each propval row is converted by its explicit cast and null results are dropped.
            // Enumerated properties get their string value set up before they are added to the
            // part.
            partRow.GetpropvalRows()
                .Select((pvr) => (Property)pvr)
                .WhereNotNull()
                .BeforeEach((pvr) =>
                {
                    if (pvr.IsEnumType)
                    {
                        pvr.SetUpStrVal();
                    }

                })
                .ForEach(part.Properties.Add);

            if (partRow.version != part.Version)
            {
                part.Version = partRow.version;
            }

            // Links are read in the format that matches the library version; see GetPartLinks.
            part.Links.AddRange(GetPartLinks(partRow));

            // When the part has no tag rows, the Tags value set by the constructor is left as it
            // is.
            var tags = GetPartTags(partRow);
            if (tags.Count > 0)
            {
                part.Tags = tags;
            }

            // True when more than one part outside an accessory list has the same name and the
            // same major.minor version. The part itself is one of the rows counted.
            part.IsVariant = IsInVariant(part);

            return part;
        }

        /// <summary>
        /// Reads the link rows whose parent is this part. Old-format rows resolve their child
        /// through id_child; new-format rows resolve it by name, variant and major.minor version. A
        /// child that cannot be found is skipped. Null fields raise StrongTypingException, which is
        /// logged and reported, and the loop moves on to the next link.
        /// </summary>
        private List<GUIDVerLinkEntry> GetPartLinks(XmlLibrary.partRow partRow)
        {
            // Read once before the loop, because it decides the format of every link row.
            var version = GetLibraryVersion();

            var res = new List<GUIDVerLinkEntry>();
            foreach (var lr in partRow.GetlinkRowsByparent_Link())
            {
                try
                {
                    // Old format: child row by id, then its main name. The link category is always
                    // Part here.
                    if (version < DBVersionLinksTableChange)
                    {
                        var childPart = _getPartbyID(lr.id_child); // There is no DB cascade relation between partr and linkr so we can get null
                        if (childPart == null)
                        {
                            continue;
                        }
                        // The part name row marked main is the one taken.
                        var partName = _ds.partname.FirstOrDefault(pn => pn.id_part == childPart.id && pn.main);
                        if (partName == null)
                        {
                            continue;
                        }
                        var res6 = new GUIDVerLinkEntry(childPart.uname,
                            partName.partname,
                            childPart.variant,
                            childPart.version,
                            LinkCategory.Part,
                            (LinkType)lr.type, lr.count,
                            lr.unit, lr.placement);

                        res.Add(res6);
                    }
                    else
                    {
                        // New format: the first part row found under the link's name (manufacturer
                        // id 0) with the same variant and the same major and minor version. Its
                        // revision may differ from the one stored in the link.
                        var part = GetPartRowsByName(lr.partname).Select(pn => _getPartbyID(pn.id_part)).FirstOrDefault(p => p.variant == lr.variant &&
                                                                                        PartVersion.SameMajorMinor(p.version, lr.version));
                        if (part == null)
                        {
                            continue;
                        }

                        // The entry keeps the version, variant and category stored in the link
                        // row, and only the GUID comes from the resolved part.
                        var newLink = new GUIDVerLinkEntry(part.uname,
                            lr.partname,
                            lr.variant,
                            lr.version,
                            (LinkCategory)lr.category,
                            (LinkType)lr.type,
                            lr.count,
                            lr.unit,
                            lr.placement);

                        res.Add(newLink);
                    }
                }
                catch (StrongTypingException ex)
                {
                    // The failure is logged and reported through RedPillMod.Fail, and this link is
                    // left out of the result.
                    Log.WriteException(ex, true);
                    RedPillMod.Fail("jane.doe", "Link data are Null. " + ex, true);
                }
            }
            return res;
        }

        /// <summary>
        /// Returns an empty list when the part has no tag rows. FillPart assigns tags only when the
        /// list is non-empty.
        /// </summary>
        private StringList GetPartTags(XmlLibrary.partRow partRow)
        {
            var tagRows = partRow.GettagsRows();
            if (tagRows.Length != 0)
            {
                return new StringList(tagRows.Select(t => t.tag));
            }
            return new StringList();
        }

        /// <summary>
        /// Looks up a part row by its numeric id with a DataTable filter. Returns the first match
        /// or null.
        /// </summary>
        private XmlLibrary.partRow _getPartbyID(int id)
        {
            var res = _ds.part.Select("id='" + id + "'");

            if (res == null || res.Length == 0)
            {
                return null;
            }

            return (XmlLibrary.partRow)res[0];
        }

        /// <summary>
        /// First tries the exact uname and version. Otherwise it takes a row of the same GUID whose
        /// version lies in the range given by GetFullRevisionRange for the requested version.
        /// Returns null when neither exists.
        /// </summary>
        public GenericPart GetPart(GUIDVer guidVer)
        {
            TestDates();
            var pr = _ds.part.FindByunameversion(guidVer.GUID, guidVer.Version);
            if (pr != null)
            {
                return FillPart(pr);
            }
            else
            {
                // The range bounds are inclusive in the filter below. The first row Select returns
                // is used, and no sort order is given.
                var (minVersion, maxVersion) = LibraryProviderExtensions.GetFullRevisionRange(guidVer.Version);
                var res = _ds.part.Select($"uname = '{Prepare(guidVer.GUID)}' AND version >= {minVersion} AND version <= {maxVersion}");
                if (res == null || res.Length == 0)
                {
                    return null;
                }
                return FillPart(_ds.part.FindByunameversion(guidVer.GUID, (int)res[0]["version"]));
            }
        }

        /// <summary>
        /// Return a list of PartCategories for a specific PartNumber and Variant
        /// </summary>
        /// <param name="partNumber">Part Number</param>
        /// <returns>List of PartCategory</returns>
        public List<CategoryType> GetPartCategories(string partNumber, string partVariant)
        {
            // Looks up the name among manufacturer-0 names, keeps rows with that exact name and
            // variant, and returns each category type of those rows once. Returns an empty list
            // when nothing matches.
            List<XmlLibrary.partnameRow> partRows = GetPartRowsByName(partNumber);
            var categories = new List<CategoryType>();

            if (partRows.IsNullOrEmpty())
            {
                return categories;
            }

            partRows.ForEach(p =>
            {
                // DataTable filters compare strings case-insensitively unless the table's
                // CaseSensitive is set, so this exact comparison drops rows that differ only in
                // letter case.
                if (p.partname != partNumber || p.partRow.variant != partVariant)
                {
                    return;
                }

                var type = (CategoryType)p.partRow.categoryRow.type;
                categories.Add(type);
            });

            return categories.Distinct().ToList();
        }

        /// <summary>
        /// The count includes the part itself when it is registered, hence the test for more than
        /// one.
        /// </summary>
        private bool IsInVariant(GenericPart part)
        {
            return FindAllVariants(part).Count > 1;
        }

        /// <summary>
        /// Accessory lists have no variants and give an empty list. Other parts give the rows with
        /// the same name whose major and minor version both equal the part's; the revision may
        /// differ.
        /// </summary>
        private List<XmlLibrary.partnameRow> FindAllVariants(GenericPart part)
        {
            if (part.PartType == CategoryType._0x2000000F_AccessoryList)
            {
                return new List<XmlLibrary.partnameRow>();
            }

            // A row whose Major or Minor differs from this value is removed below.
            var partVersion = PartVersion.FromInt(part.Version);
            var allParts = FindAllPartsWithName(part);
            allParts.RemoveAll(p =>
            {
                var otherPartVersion = PartVersion.FromInt(p.partRow.version);

                return otherPartVersion.Major != partVersion.Major ||
                       otherPartVersion.Minor != partVersion.Minor;
            });

            return allParts;
        }

        /// <summary>
        /// Returns manufacturer-0 name rows with exactly the part's name, excluding parts stored in
        /// the category row found for the accessory-list type. Returns an empty list when the part
        /// is itself an accessory list.
        /// </summary>
        private List<XmlLibrary.partnameRow> FindAllPartsWithName(GenericPart part)
        {
            if (part.Category.Type == CategoryType._0x2000000F_AccessoryList)
            {
                return new List<XmlLibrary.partnameRow>();
            }

            // Despite the method name, the category row is found by type: the first category of
            // the accessory-list type. Only parts in that one category are excluded below.
            var accListCatRow = GetCategoryRowById(new Category(CategoryType._0x2000000F_AccessoryList));

            var allParts = GetPartRowsByName(part.Name);
            allParts.RemoveAll(partNameRow =>
            {
                if (partNameRow.partname != part.Name)
                {
                    return true;
                }

                var partRow = partNameRow.partRow;
                // The check against null covers libraries that have no accessory-list category.
                if (accListCatRow != null && partRow.category == accListCatRow.id)
                {
                    return true;
                }

                return false;
            });

            return allParts;
        }

        /// <summary>
        /// Appends every version of the GUID to the list without clearing it. Returns false only
        /// when no row has that uname.
        /// </summary>
        public bool GetParts(string uname, GenericPartList list)
        {
            TestDates();
            var rows = _ds.part.Select("uname = '" + Prepare(uname) + "'");

            if (rows.Length == 0)
            {
                return false;
            }

            foreach (DataRow row in rows)
            {
                list.Add(FillPart((XmlLibrary.partRow)row));
            }

            return true;
        }

        /// <summary>
        /// Fills the dictionary with the parts of matching categories. Returns false when no
        /// category row matches.
        /// </summary>
        public bool GetParts(Category cat, GenericPartDict genericPart)
        {
            TestDates();

            XmlLibrary.categoryRow[] catrows;
            // For the accessory-list type every category of that type matches whatever its path;
            // other types must match both path and type.
            if (cat.Type == CategoryType._0x2000000F_AccessoryList)
            {
                catrows = (XmlLibrary.categoryRow[])_ds.category.Select(string.Format("type = {0}", (int)cat.Type));
            }
            else
            {
                catrows = (XmlLibrary.categoryRow[])_ds.category.Select(string.Format("path = '{0}' AND type = {1}", Prepare(cat.Path), (int)cat.Type));
            }

            if (catrows.Length == 0)
            {
                return false;
            }

            foreach (var cr in catrows)
            {
                foreach (var pr in cr.GetpartRows())
                {
                    if (pr != null)
                    {
                        genericPart.Add(FillPart(pr));
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns only name rows with manufacturer id 0. Any exception from the filter is logged
        /// and an empty list is returned.
        /// </summary>
        public List<XmlLibrary.partnameRow> GetPartRowsByName(string name)
        {
            var rows = new List<XmlLibrary.partnameRow>();

            try
            {
                // The name goes through Prepare so that quotes inside it do not break the filter
                // literal.
                rows = ((XmlLibrary.partnameRow[])_ds.partname.Select("partname = '" + Prepare(name) + "' and id_man = '0' ")).ToList();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, true);
            }
            return rows;
        }

        /// <summary>
        /// Sorts all rows of the GUID by version, highest first, and fills the first one. Returns
        /// null when the GUID has no rows.
        /// </summary>
        public GenericPart GetHighestVersionPart(string guid)
        {
            TestDates();
            GenericPart part = null;
            var rows = _ds.part.Select("uname='" + Prepare(guid) + "'", "version DESC");

            if (rows.Length > 0)
            {
                part = FillPart(_ds.part.FindByunameversion(guid, (int)rows[0]["version"]));
            }

            return part;
        }

        /// <summary>
        /// Accepts all pending row changes and writes the file, but only when neither flag holds
        /// saving back. Save itself may still return without writing; see Save().
        /// </summary>
        void CommitChanges()
        {
            if (_SaveLibFlag && _SaveEnabled)
            {
                // After this, rows removed from the tables are gone and modified rows count as
                // unchanged, so RejectChanges can no longer undo them.
                _ds.AcceptChanges();
                Save();
            }
        }

        /// <summary>
        /// Adds one name row per entry of part.PartNames. The first entry is marked main and later
        /// ones are not. A manufacturer row is found by name or created when missing.
        /// </summary>
        private void InnerRegPartNames(GenericPart part, XmlLibrary.partRow partRow)
        {
            var pn = true; //if name is primary
            foreach (PartnameValue vpn in part.PartNames)
            {
                var mr = _ds.manufacturer.Select("name='" + Prepare(vpn.Company) + "'").FirstOrDefault() as XmlLibrary.manufacturerRow;
                mr = mr ?? _ds.manufacturer.AddmanufacturerRow(vpn.Company);
                _ds.partname.AddpartnameRow(mr, partRow, vpn.Name, (int)vpn.Type, pn);
                pn = false;
            }

            // These two tables are accepted at once, whether or not CommitChanges later saves.
            _ds.manufacturer.AcceptChanges();
            _ds.partname.AcceptChanges();
        }

        /// <summary>
        /// Finds the category by path. One row of the same type is reused. One row of another type,
        /// or several rows with that path, are removed and one new row is added. No row means a new
        /// row.
        /// </summary>
        private XmlLibrary.categoryRow InnerRegCat(Category cat)
        {
            var aRows = _ds.category.Select("path='" + Prepare(cat.Path) + "'");
            // Example: path "Connectors" exists once with another type. That row is removed and a
            // new row with the requested type is returned.
            if (aRows.Length == 1)
            {
                var cr = aRows[0] as XmlLibrary.categoryRow;
                if (cr.type != (int)cat.Type)
                {
                    _ds.category.RemovecategoryRow(cr);
                    return _ds.category.AddcategoryRow(cat.Path, (int)cat.Type);
                }

                return cr;
            }

            // Several rows with the same path are all removed and replaced by one new row.
            if (aRows.Length > 1)
            {
                foreach (var row in aRows)
                {
                    _ds.category.RemovecategoryRow(row as XmlLibrary.categoryRow);
                }

                return _ds.category.AddcategoryRow(cat.Path, (int)cat.Type);
            }

            return _ds.category.AddcategoryRow(cat.Path, (int)cat.Type);
        }

        /// <summary>
        /// Reuses a property row only when exactly one row matches name, type and unit class. No
        /// match, or more than one, adds a new row.
        /// </summary>
        private XmlLibrary.propertyRow InnerRegProp(PropDef pd)
        {
            var aRows = _ds.property.Select($"name='{Prepare(pd.Name)}' and proptype={(int)pd.Type} and unitclass={(int)pd.Unit_Class}");
            if (aRows.Length == 1)
            {
                return aRows[0] as XmlLibrary.propertyRow;
            }
            else
            {
                return _ds.property.AddpropertyRow(pd.Name, (int)pd.Type, (int)pd.Unit_Class);
            }
        }

        /// <summary>
        /// Adds one propval row per property of the part. Properties tagged "deleted" are skipped,
        /// and a missing tag value counts as not deleted.
        /// </summary>
        private void InnerRegProps(GenericPart part, XmlLibrary.partRow partRow)
        {
            foreach (var prop in part.Properties.Values)
            {
                if (!(prop.Tag.GetValue<bool>("deleted") ?? false))
                {
                    var vh = prop.ValueHolder;
                    var prr = InnerRegProp(prop.PropDef);
                    if (prr != null)
                    {
                        _ds.propval.AddpropvalRow(partRow, prr, vh.StrVal, vh.NumVal_Lower, vh.NumVal, vh.UNIT, (int)vh.ValFormat);
                    }
                }
            }
        }

        /// <summary>
        /// Links are written in the newer format: id_child 0, plus the child's name, variant,
        /// version and category.
        /// </summary>
        private void InnerRegLinks(GenericPart p, XmlLibrary.partRow ppart)
        {
            foreach (var s in p.Links)
            {
                _ds.link.AddlinkRow(ppart, 0, (int)s.Type, s.Count_Unit, s.Unit, s.Placement, s.PartName, s.Variant, s.Version, (int)s.Category);
            }
        }

        /// <summary>
        /// A part whose Tags is null adds no tag rows.
        /// </summary>
        private void InnerRegTags(GenericPart p, XmlLibrary.partRow pr)
        {
            if (p.Tags == null) // part without tags
            {
                return;
            }

            foreach (var str in p.Tags)
            {
                _ds.tags.AddtagsRow(pr, str);
            }
        }

        /// <summary>
        /// Adds the part row and then its names, property values, links and tags. An empty variant
        /// becomes "1" on the caller's part object too.
        /// </summary>
        private void InnerRegPart(GenericPart part, XmlLibrary.categoryRow c)
        {
            if (part.Variant.IsNullOrEmpty())
            {
                part.Variant = "1";
            }

            // The row always gets this code's props and data format versions, whatever the
            // PropsVersion and DataVersion of the part object are.
            var p = _ds.part.AddpartRow(part.ID, part.Version, c, part.Bom, part.Family, (int)XmlPropsVersionConstants.XmlPropsVersion9003, (int)XmlDataVersionConstants.XmlDataVersion9006, part.Variant, (int)part.ValidationState);
            InnerRegPartNames(part, p);
            InnerRegProps(part, p);
            InnerRegLinks(part, p);
            InnerRegTags(part, p);
        }

        /// <summary>
        /// The category table is accepted at once; saving follows the CommitChanges rules.
        /// </summary>
        public void RegisterCategory(Category cat)
        {
            InnerRegCat(cat); // add category into DB
            _ds.category.AcceptChanges();
            CommitChanges();
        }

        /// <summary>
        /// The part's category may be created, or replaced when its type differs (see InnerRegCat),
        /// before the part row is added.
        /// </summary>
        public void RegisterPart(GenericPart p)
        {
            var c = InnerRegCat(p.Category);
            InnerRegPart(p, c);
            CommitChanges();
        }

        /// <summary>
        /// Every part goes under the given category, whatever each part's own Category says, and
        /// there is one commit at the end.
        /// </summary>
        public void RegisterParts(List<GenericPart> parts, Category cat)
        {
            var c = InnerRegCat(cat);
            foreach (var p in parts)
            {
                InnerRegPart(p, c);
            }
            CommitChanges();
        }

        /// <summary>
        /// Stores the part and, when origPart is given and the properties that variants share have
        /// changed, copies the name, category and ERP number to the other variants. Each variant
        /// that gets changed has its build version increased and its data file moved to the new
        /// version.
        /// </summary>
        public void UpdatePart(GenericPart part, GenericPart origPart = null)
        {
            SavePartData(part);

            // Without an original, or when the shared properties are unchanged, only the part
            // itself is saved.
            if (origPart == null || part.VariantCommonPropertyEquals(origPart))
            {
                return;
            }

            // Variants are looked up by the original's name and version, because the edited part
            // may already carry a new name.
            var variants = FindAllVariants(origPart);

            var others = new GenericPartList();
            foreach (var p in variants)
            {
                others.Add(FillPart(p.partRow));
            }

            // The edited part itself is removed from the list of variants to update.
            others.RemoveAll(p => p.Name == part.Name &&
                                  p.Version == part.Version &&
                                  p.GuidVer == part.GuidVer);

            // Example: variant A is renamed while variants B and C share its name and major.minor
            // version. B and C each get the new name, category and ERP number and a higher build
            // version, unless they already match A.
            others.ForEach(p =>
            {
                if (p.VariantCommonPropertyEquals(part))
                {
                    return;
                }

                p.Name = part.Name;
                p.Category = part.Category;
                p.Properties[FLEX_PROPERTY.ERP_Number] = part.Properties[FLEX_PROPERTY.ERP_Number];
                var newVersion = p.Version.IncrementBuildVersion();
                // Moving the row and file to the new version must happen before SavePartData.
                // SavePartData removes the row by p.Version, which is why p.Version is set to the
                // new value right after.
                UpdatePartVersion(p.GuidVer, newVersion);
                p.Version = newVersion;
                SavePartData(p);
            });
        }

        /// <summary>
        /// Replaces a part in place: it fixes links to the part's old name, removes the old row
        /// without deleting its file or incoming links, registers the part again and purges unused
        /// user properties. Saving is held back until the final CommitChanges.
        /// </summary>
        private void SavePartData(GenericPart part)
        {
            // Cleared so that RelinkParts, RemovePart and RegisterPart, which each call
            // CommitChanges, do not write the file in between.
            _SaveLibFlag = false;
            part.GroupId = part.ComposeGroupId();

            // Through GetPart this can match a stored row of another revision in the same range.
            var origIer = GetPart(part.GuidVer);
            if (origIer != null)
            {
                // A changed name or variant would leave links pointing at the old values, so they
                // are rewritten to the new ones.
                if (part.Name != origIer.Name || part.Variant != origIer.Variant)
                {
                    RelinkParts(part, new List<GenericPart> { origIer });
                }
            }

            // update=true keeps the data file and the links that point at the part; tag rows are
            // still removed.
            RemovePart(part, true, false);
            RegisterPart(part);
            RemoveUnusedCustomProperties();
            // Set back before the commit so that this CommitChanges does save.
            _SaveLibFlag = true;
            CommitChanges();
        }

        public void MergePart(GenericPart existingPart, GenericPart newPart, IStorage storage)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Rewrites link rows that point at any of the old parts so they point at newPart's name,
        /// variant and full version. Part links and accessory-list links are matched separately by
        /// their link category. Libraries in the old link format are left unchanged.
        /// </summary>
        public void RelinkParts(GenericPart newPart, List<GenericPart> parts)
        {
            try
            {
                // Old-format links refer to ids, not names, so there is nothing to rewrite. This
                // return also skips the CommitChanges below.
                if (GetLibraryVersion() < DBVersionLinksTableChange)
                {
                    return;
                }

                var oldParts = parts.Where(p => p.PartType != CategoryType._0x2000000F_AccessoryList).ToList();
                var oldAccLists = parts.Where(p => p.PartType == CategoryType._0x2000000F_AccessoryList).ToList();
                // Rows marked deleted are skipped, because reading their fields throws. A link
                // matches on name, variant and the same major and minor version.
                var partLinks = _ds.link.Where(link => link.RowState != DataRowState.Deleted)
                    .Where((link) => oldParts.Any(
                        (p) => p.Name == link.partname &&
                        p.Variant == link.variant &&
                        PartVersion.SameMajorMinor(p.Version, link.version) &&
                        link.category == (int)LinkCategory.Part)).ToList();

                var accListLinks = _ds.link.Where(link => link.RowState != DataRowState.Deleted)
                    .Where((link) => oldAccLists.Any(
                        (p) => p.Name == link.partname &&
                        p.Variant == link.variant &&
                        PartVersion.SameMajorMinor(p.Version, link.version) &&
                        link.category == (int)LinkCategory.AccessoriesList)).ToList();

                // Example: a link to "P" variant "1" version 2.1 rev 3, with newPart "Q" variant
                // "1" version 2.1 rev 5, becomes Q, 1, rev 5.
                foreach (var row in partLinks.Concat(accListLinks))
                {
                    row.partname = newPart.Name;
                    row.variant = newPart.Variant;
                    row.version = newPart.Version;
                }
            }
            catch (StrongTypingException ex)
            {
                Log.WriteException(ex, true);
                RedPillMod.Fail("jane.doe", "Link data are Null. " + ex, true);
            }

            CommitChanges();
        }

        /// <summary>
        /// Does nothing unless a row with exactly this GUID and version exists. The data file is
        /// moved before the row's version changes.
        /// </summary>
        public void UpdatePartVersion(GUIDVer gv, int newver)
        {
            var res = _ds.part.FindByunameversion(gv.GUID, gv.Version);
            if (res == null)
            {
                return;
            }

            // See MovePartFile: the file is renamed to the new version when it can be opened,
            // otherwise stale files are deleted.
            MovePartFile(gv, newver);
            res.version = newver;
            CommitChanges();
        }

        /// <summary>
        /// Deletes the part's file and row and, when asked, the links pointing at it. Afterwards it
        /// purges user properties no part uses any more.
        /// </summary>
        public void RemovePart(GenericPart part, bool removeLinks)
        {
            RemovePart(part, false, removeLinks);
            RemoveUnusedCustomProperties();
        }

        /// <summary>
        /// update=true is used by SavePartData: the data file and incoming links stay, only the
        /// rows are replaced. Does nothing when no row has exactly this GUID and version.
        /// </summary>
        private void RemovePart(GenericPart part, bool update, bool removeLinks)
        {
            XmlLibrary.partRow p = _ds.part.FindByunameversion(part.ID, part.Version);
            if (p == null)
            {
                return;
            }

            // The data file is deleted only on a real removal.
            if (!update)
            {
                _storage.DeleteFile(new GUIDVer(part.ID, part.Version));
            }

            if (!update & removeLinks)
            {
                try
                {
                    // Links pointing at the part are matched by name, variant and major.minor
                    // version. The list is built before any row is removed, so the table is not
                    // changed while it is being enumerated.
                    _ds.link.Where(l => l.RowState != DataRowState.Deleted && l.partname == part.Name
                    && l.variant == part.Variant
                    && PartVersion.SameMajorMinor(l.version, part.Version)).ToList().ForEach(_ds.link.RemovelinkRow);
                }
                catch (StrongTypingException ex)
                {
                    Log.WriteException(ex, true);
                    RedPillMod.Fail("jane.doe", "Link data are Null. " + ex, true);
                }
            }

            // Tag rows are removed explicitly before the part row.
            foreach (XmlLibrary.tagsRow tr in p.GettagsRows())
            {
                _ds.tags.RemovetagsRow(tr);
            }
            _ds.part.RemovepartRow(p);
            CommitChanges();
        }

        /// <summary>
        /// Finds the category by path only and deletes the data files and tag rows of all its parts
        /// before removing the category row. Does nothing for an unknown path.
        /// </summary>
        public void RemoveCategory(Category c)
        {
            XmlLibrary.categoryRow crow = GetCategoryRow(c);
            if (crow == null)
            {
                return;
            }

            // Parts are processed one by one; links pointing at them are not touched here.
            foreach (XmlLibrary.partRow pr in crow.GetpartRows())
            {
                _storage.DeleteFile(new GUIDVer(pr.uname, pr.version));
                foreach (XmlLibrary.tagsRow tr in pr.GettagsRows())
                {
                    _ds.tags.RemovetagsRow(tr);
                }
            }

            _ds.category.RemovecategoryRow(crow);
            RemoveUnusedCustomProperties();
            CommitChanges();
        }

        /// <summary>
        /// Removes user-property rows that no live propval row refers to. Each user property is
        /// checked against the whole propval table, so the cost grows with properties times values.
        /// Commits only when something was removed.
        /// </summary>
        private void RemoveUnusedCustomProperties()
        {
            var removedProperties = new List<XmlLibrary.propertyRow>();
            var exceptionWasThrown = false;
            foreach (XmlLibrary.propertyRow propertyRow in _ds.property)
            {
                if (propertyRow.proptype == (int)PROP_TYPE.User_Property)
                {
                    // Becomes true as soon as one non-deleted propval row refers to this property,
                    // which keeps the property.
                    var firstWriteAttempt = false;
                    foreach (XmlLibrary.propvalRow propValRow in _ds.propval)
                    {
                        try
                        {
                            // Values marked deleted do not count as a use.
                            if (propValRow.RowState == DataRowState.Deleted)
                            {
                                continue;
                            }

                            if (propValRow.id_prop == propertyRow.id)
                            {
                                firstWriteAttempt = true;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Checked exception - ArgumentException and DeletedRowInaccessibleException
                            // In case of some failure we won't delete any property because we cannot tell if not
                            // used custom property without checking all propvals first.
                            if (exceptionWasThrown)
                            {
                                // After the first exception the rest are skipped without logging
                                // or showing the message again. The loop then goes on with the
                                // next propval row.
                                continue;
                            }

                            Log.WriteException(ex, true);
                            RedPillMod.ShowMessage("john.roe", "RemovedUnusedCustomProperties problem, write down steps to reproduce and show this to DEV.");
                            exceptionWasThrown = true;
                        }
                    }

                    // A property with no live value at all is marked for removal. Removal happens
                    // after the scan, so the table is not changed while it is being enumerated.
                    if (firstWriteAttempt == false)
                    {
                        removedProperties.Add(propertyRow);
                    }
                }
            }

            foreach (XmlLibrary.propertyRow removedProperty in removedProperties)
            {
                _ds.property.RemovepropertyRow(removedProperty);
            }

            // Commits only when rows were actually removed.
            if (removedProperties.Any())
            {
                CommitChanges();
            }
        }

        /// <summary>
        /// First category row whose path matches exactly; the type is ignored.
        /// </summary>
        private XmlLibrary.categoryRow GetCategoryRow(Category category)
        {
            return _ds.category.FirstOrDefault(cat => cat.path == category.Path);
        }

        /// <summary>
        /// Matches on the category type, not an id: the first row of that type is returned.
        /// </summary>
        private XmlLibrary.categoryRow GetCategoryRowById(Category category)
        {
            return _ds.category.FirstOrDefault(cat => cat.type == (int)category.Type);
        }

        /// <summary>
        /// Checks by path only, whatever the type.
        /// </summary>
        public bool CategoryExist(Category category)
        {
            return _ds.category.Any(cat => cat.path == category.Path);
        }

        /// <summary>
        /// Refuses and returns false when any category with that path still has parts. Otherwise
        /// the category is removed and registered again with the new type; both steps commit.
        /// </summary>
        public bool ChangeCategoryType(Category newCategory)
        {
            if (_ds.category
                .Where(cat => cat.path == newCategory.Path)
                .SelectMany(cat => cat.GetpartRows())
                .Any())
            {
                return false;
            }

            RemoveCategory(newCategory);
            RegisterCategory(newCategory);
            return true;
        }

        public IQueryManager Queries => _queryManager;

        /// <summary>
        /// Each call gives a fresh XmlQuery over the current dataset, created after a reload check.
        /// </summary>
        private ILibraryQuery GetQueryInstance()
        {
            TestDates();
            return new XmlQuery(_ds, this);
        }

        /// <summary>Checks if erpnumber is unique for this part.</summary>
        /// <param name="erp">Erp Numnber.</param>
        /// <param name="genericPart">Checked part.</param>
        /// <returns>Erp unique?</returns>
        public bool CanUseErp(string erp, GenericPart genericPart)
        {
            // An empty or null ERP number can always be used.
            if (erp.IsNullOrEmpty())
            {
                return true;
            }

            // Candidates are the other parts with the same name, outside accessory lists, as
            // GUIDVers.
            var partsEnum = FindAllPartsWithName(genericPart).Select(row => new GUIDVer(row.partRow.uname, row.partRow.version));
            var partsList = partsEnum.ToList();
            var cache = new PropertyValueCache();
            // ERP values of every part in the library are loaded into the cache, which then
            // decides from the candidates and the part's own GUIDVer.
            var parts = SelectParts(new List<FLEX_PROPERTY> { FLEX_PROPERTY.ERP_Number });
            cache.Init(parts);
            return cache.CanUseSharedProperty(erp, partsList, genericPart.GuidVer);
        }

        /// <summary>
        /// Checks a proposed name and variant for the part with this GUIDVer. Accessory lists are
        /// compared only with accessory lists, and other parts only with other parts.
        /// </summary>
        public CanUsePartNameResult CanUsePartName(string partName, string partVariant, GUIDVer guidVer, CategoryType type)
        {
            // Only manufacturer-0 name rows, found by a filter that ignores letter case.
            var allParts = GetPartRowsByName(partName);
            if (type == CategoryType._0x2000000F_AccessoryList)
            {
                allParts.RemoveAll(p => p.partRow.categoryRow.type != (int)CategoryType._0x2000000F_AccessoryList);
            }
            else
            {
                allParts.RemoveAll(p => p.partRow.categoryRow.type == (int)CategoryType._0x2000000F_AccessoryList);
            }

            // No other row with that name means the name is free.
            if (allParts.IsNullOrEmpty())
            {
                return CanUsePartNameResult.PartNameIsUnique;
            }

            // The name is taken and the part being checked is unknown, so it counts as a clash.
            var origPart = GetPart(guidVer);
            if (origPart == null)
            {
                return CanUsePartNameResult.PartNameConflict;
            }

            // The name belongs to other parts and this part is being renamed onto it.
            if (origPart.Name != partName)
            {
                return CanUsePartNameResult.PartNameConflict;
            }

            // Example: the part keeps name "X" and its variant changes from "1" to "2". A conflict
            // is reported if another row named X already has variant "2" with the same major.minor
            // version. Accessory lists skip this check.
            if (type != CategoryType._0x2000000F_AccessoryList &&
                origPart.Variant != partVariant &&
                allParts.Any(p => PartVersion.SameMajorMinor(p.partRow.version, guidVer.Version) &&
                                  p.partRow.variant == partVariant))
            {
                return CanUsePartNameResult.PartNameVariantConflict;
            }

            return CanUsePartNameResult.PartNameIsUnique;
        }

        /// <summary>
        /// Returns false when any row with exactly this name and variant has the same major and
        /// minor version. Different revisions count as the same.
        /// </summary>
        public bool CanUseNewVariantName(string partName, string partVariant, PartVersion version)
        {
            var allParts = GetPartRowsByName(partName);
            if (allParts.IsNullOrEmpty())
            {
                return true;
            }

            foreach (var partNameRow in allParts)
            {
                // The stored int version is split into major, minor and revision by PartVersion.
                var partVersion = PartVersion.FromInt(partNameRow.partRow.version);

                if (partNameRow.partname == partName && 
                    partNameRow.partRow.variant == partVariant && 
                    partVersion.Major == version.Major && partVersion.Minor == version.Minor)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Provider is always connected
        /// </summary>
        public bool IsConnected()
        {
            // Always reports a connection; loading failures surface in Connect instead.
            return true;
        }

        /// <summary>
        /// This provider never asks for a save after an entity is loaded.
        /// </summary>
        public bool IsSaveNeedAfterLoad(LibEntity entity)
        {
            return false;
        }
        #endregion
        #region HarnessLibraryProvider2

        /// <summary>
        /// Adds a material row keyed by the GUID string, then writes the data file and commits
        /// through UpdateMaterialInternal. UpdateMaterial sends ids that already have a row to the
        /// update path instead.
        /// </summary>
        public bool RegisterMaterial(Material m)
        {
            var row = _ds.material.AddmaterialRow(m.Id.GUIDtoString(), m.Version, m.Name);
            return UpdateMaterialInternal(m, row);
        }

        public bool RegisterPattern(Pattern m)
        {
            var row = _ds.pattern.AddpatternRow(m.Id.GUIDtoString(), m.Version, m.Name);
            return UpdatePatternInternal(m, row);
        }

        /// <summary>
        /// Returns true even when no row has this id; in that case nothing is deleted and nothing
        /// is committed.
        /// </summary>
        public bool DeleteMaterial(Material m)
        {
            XmlLibrary.materialRow row = _ds.material.FindByid(m.Id.GUIDtoString());
            if (row != null)
            {
                _ds.material.RemovematerialRow(row);
                _storage.DeleteFile(new GUIDVer(m.Id.GUIDtoString(), m.Version));

                CommitChanges();
            }
            return true;
        }

        public bool DeletePattern(Pattern m)
        {
            XmlLibrary.patternRow row = _ds.pattern.FindByid(m.Id.GUIDtoString());
            if (row != null)
            {
                _ds.pattern.RemovepatternRow(row);
                _storage.DeleteFile(new GUIDVer(m.Id, m.Version));

                CommitChanges();
            }
            return true;
        }

        /// <summary>
        /// Looks up the stored version by GUID, then loads that version. Returns null for an
        /// unknown GUID.
        /// </summary>
        public Material GetMaterial(Guid uid)
        {
            var r = _ds.material.FindByid(uid.GUIDtoString());
            if (r != null)
            {
                return GetMaterial(uid.GUIDtoString(), r.version);
            }

            return null;
        }

        public Pattern GetPattern(Guid uid)
        {
            var r = _ds.pattern.FindByid(uid.GUIDtoString());
            if (r != null)
            {
                return GetPattern(uid.GUIDtoString(), r.version);
            }

            return null;
        }

        /// <summary>
        /// Registers the material when no row has its id, otherwise updates the existing row.
        /// </summary>
        public bool UpdateMaterial(Material m)
        {
            var row = _ds.material.FindByid(m.Id.GUIDtoString());
            if (row == null)
            {
                return RegisterMaterial(m);
            }

            return UpdateMaterialInternal(m, row);
        }

        public bool UpdatePattern(Pattern m)
        {
            var row = _ds.pattern.FindByid(m.Id.GUIDtoString());
            if (row == null)
            {
                return RegisterPattern(m);
            }

            return UpdatePatternInternal(m, row);
        }

        /// <summary>
        /// When the version changes, the old version's file is deleted before the row takes the new
        /// version. The data is then saved under the new GUIDVer and committed. Example: row
        /// version 3 and pattern version 4 delete file 3 and write file 4.
        /// </summary>
        private bool UpdatePatternInternal(Pattern p, XmlLibrary.patternRow r)
        {
            r.name = p.Name;
            if (r.version != p.Version)
            {
                _storage.DeleteFile(new GUIDVer(r.id, r.version));
            }

            r.version = p.Version;
            this.SaveData(new GUIDVer(p.Id, p.Version), PatternPrefix, p);
            CommitChanges();
            return true;

        }

        /// <summary>
        /// Same steps as UpdatePatternInternal, for material rows and the material prefix.
        /// </summary>
        private bool UpdateMaterialInternal(Material p, XmlLibrary.materialRow r)
        {
            r.name = p.Name;
            if (r.version != p.Version)
            {
                _storage.DeleteFile(new GUIDVer(r.id, r.version));
            }

            r.version = p.Version;
            this.SaveData(new GUIDVer(p.Id, p.Version), MaterialPrefix, p);
            CommitChanges();
            return true;

        }

        /// <summary>
        /// The reload check runs when this is called, but GetItem runs only as the result is
        /// enumerated, once per row each time.
        /// </summary>
        public IEnumerable<Material> GetAllMaterials()
        {
            this.TestDates();
            return
                from r in _ds.material
                select GetItem<Material>(r.id, r.version, MaterialPrefix);
        }

        public IEnumerable<Pattern> GetAllPatterns()
        {
            this.TestDates();
            return
                from r in _ds.pattern
                select GetItem<Pattern>(r.id, r.version, PatternPrefix);
        }
        #endregion

        #region Save & Load

        /// <summary>
        /// Writes a new library holding only a dbconfig row at the current version. It is saved as
        /// writable, and the path is remembered so that the first password check for it is skipped.
        /// </summary>
        internal void CreateLibrary(string path, Connection cn, string pwd)
        {
            var ds = new XmlLibrary();

            // Without this row GetLibraryVersion would have no first row to read.
            ds.dbconfig.AdddbconfigRow(CurrentDBVersion);

            Save(ds, path, cn, pwd, false);

            _createdPath = path;
        }

        /// <summary>
        /// Reads and deserializes only the CONN chunk. Returns null when the file is missing, the
        /// chunk cannot be read or the chunk is empty. The reader is finalized in every case.
        /// </summary>
        internal static Connection GetConnectionFromFile(string path)
        {
            IFlexReader fr = null;
            try
            {
                if (!FlexIOBase.FileExists(path))
                {
                    return null;
                }

                fr = FileManager.OpenRead(path, false);

                byte[] conn;
                try
                {
                    // Any read error is turned into a null result instead of an exception.
                    conn = fr.ReadChunk("CONN");
                }
                catch (Exception)
                {
                    return null;
                }

                if (conn != null)
                {
                    return (Connection)FileManager.DeserializeObject(conn);
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                FileManager.FinalizeReader(fr);
            }
        }

        /// <summary>
        /// Writes the current dataset to _path unless no path is set, the file is gone, or the
        /// library is read-only.
        /// </summary>
        private void Save()
        {
            // The FileExists test comes before IsLibraryReadOnly, whose getter calls Save when the
            // file is missing. The short-circuit keeps the two from calling each other endlessly.
            if (_path == null || !FlexIOBase.FileExists(_path) || IsLibraryReadOnly)
            {
                return;
            }

            Save(_ds, _path, _activeConn, _pwdHash, _ReadOnly);
        }

        /// <summary>
        /// Open handle on the ".~lc_saving" file while a save or load holds it; null otherwise.
        /// </summary>
        FileStream _lockSavingStream;

        /// <summary>
        /// Save steps, under the process-wide lock: get the saving lock, refuse when a ".bak"
        /// exists, write the dataset to a temporary ".xml" file, copy the library to ".bak", write
        /// CONN, copy the XML into the DATASET chunk, delete the XML, write "magic", finalize, then
        /// delete the ".bak". A failure after the copy leaves the ".bak" for the next load to
        /// restore.
        /// </summary>
        private void Save(XmlLibrary ds, string path, Connection cn, string pwd, bool readOnly)
        {
            lock (lock_x)
            {
                // A read-only save writes nothing but still records the file time below.
                if (!readOnly)
                {
                    GetExclusiveAccess(path);
                    try
                    {
                        // check if we haven't crashed last time
                        if (FlexIOBase.FileExists(path + ".bak"))
                        {
                            throw new STDProviderBAKException();
                        }

                        // The temporary XML file sits next to the library with the same base name
                        // and the extension ".xml".
                        var xmllibpath = FlexIOBase.BuildPath(FlexIOBase.GetParentPath(path), FlexIOBase.GetFileNameWithoutExt(path) + ".xml");
                        ds.WriteXml(xmllibpath);

                        // create bak
                        try
                        {
                            // The backup is taken before the container is opened for update, so
                            // the last finished state stays on disk.
                            if (FlexIOBase.FileExists(path))
                            {
                                File.Copy(path, path + ".bak", true);
                            }

                            Log.WriteVerbose("Creating BAK file: {0}", path + ".bak");
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(ex, true);
                            throw new STDProviderBAKCreateException(ex.Message);
                        }

                        // The writer works on the library file itself; the backup above covers it
                        // if writing stops halfway.
                        var fw = FileManager.OpenUpdate(path, FlexStreamFileType.SINGLE_FILE, false);

                        if (cn != null)
                        {
                            // A remembered password is taken out of the connection so that it is
                            // not serialized into CONN, and it is put back right after.
                            var test = cn.AditionalInfo.ContainsKey(LIB_HES);
                            var pass = "";
                            if (test)
                            {
                                pass = cn.AditionalInfo[LIB_HES].ToString();
                                cn.AditionalInfo.Remove(LIB_HES);
                            }

                            Log.WriteSuperVerbose("Writing data into: " + fw.FilePath);
                            fw.Write("CONN", QUADATO.Harness.Core.Serialization.Managers.FileManager.SerializeObject(cn), false);
                            if (test)
                            {
                                cn.AditionalInfo[LIB_HES] = pass;
                            }
                        }

                        Log.WriteVerbose("opening xp '{0}'", xmllibpath);
                        var fs = File.OpenRead(xmllibpath);
                        // The chunk is opened with its full length taken from the size of the XML
                        // file.
                        fw.BeginUpdateChunk("DATASET", (int)new FileInfo(xmllibpath).Length);
                        int which;
                        // Copies in 1024-byte pieces until a read returns fewer bytes. Example:
                        // 2500 bytes are read as 1024, 1024 and 452. A size that is an exact
                        // multiple of 1024 ends with an extra read of 0, which breaks the loop.
                        do
                        {
                            which = fs.Read(b, 0, SIZE);
                            if (which <= 0)
                            {
                                break;
                            }

                            fw.UpdateChunk("DATASET", b, which);
                        }
                        while (which == SIZE);
                        fs.Dispose();
                        fw.EndUpdateChunk("DATASET");
                        Log.WriteVerbose("fw.EndUpdate");

                        //delete temp library file
                        try
                        {
                            // Failure to delete the temporary file is ignored.
                            File.Delete(xmllibpath);
                        }
                        catch
                        {
                        }

                        // pwd is the Base64 text that TestPWD produced from this chunk, so the
                        // same bytes are written back.
                        if (pwd != null && pwd != "")
                        {
                            Log.WriteSuperVerbose("Writing password data into: " + fw.FilePath);
                            fw.Write("magic", Convert.FromBase64String(pwd), false);
                        }

                        // Only after this call is the new content complete on disk.
                        FileManager.FinalizeWriterStream(fw, true);

                        // Removing the backup marks the save as finished; a backup found later
                        // means a save did not complete.
                        if (FlexIOBase.FileExists(path + ".bak"))
                        {
                            FlexIOBase.DeleteFile(path + ".bak", false);
                        }
                    }
                    finally
                    {
                        UnlockSaving(path);
                    }
                }

                // Recording the time after the program's own write keeps TestDates from reloading
                // the data it has just written.
                if (_path != null)
                {
                    _DBlastwrite = File.GetLastWriteTime(_path);
                }
            }
        }

        /// <summary>
        /// Retries LockSaving every 500 ms until it succeeds, with no time limit. After the first
        /// failure a progress message is shown, and it is closed once access is gained.
        /// </summary>
        private void GetExclusiveAccess(string path)
        {
            bool showMessage = false;
            IProgressWithMessage pwm = null;

            while (true)
            {
                try
                {
                    // Throws while another holder has the ".~lc_saving" file open; see LockSaving.
                    LockSaving(path);
                    break;
                }
                catch
                {
                    if (!showMessage)
                    {
                        showMessage = true;
                        pwm = QUADATO.Harness.Common.IoC.SimpleIoCContainer.GetInstance<IProgressWithMessage>();
                        pwm.BeginProgress(Singleton<LRS>.Instance["Core", "XmlLibraryProviderExclusiveAccessHeader", "XmlLibraryProviderExclusiveAccessHeader"], false);
                        pwm.DoProgress(float.NaN, Singleton<LRS>.Instance["Core", "XmlLibraryProviderExclusiveAccessMessage", "XmlLibraryProviderExclusiveAccessMessage"]);
                    }
                }

                // The sleep runs only after a failed attempt, because success breaks out of the
                // loop first.
                Thread.Sleep(500);
            }

            if (showMessage)
            {
                pwm.EndProgress();
            }
        }

        #region testdates

        /// <summary>
        /// Set only during UpgradeVersion, so that reads made during the upgrade do not reload the
        /// file and drop in-memory changes.
        /// </summary>
        private bool _ForceNotTestDates;

        /// <summary>
        /// Reloads the dataset, without a password check, whenever the file's last write time
        /// differs from the recorded one in either direction. Load errors are logged and rethrown.
        /// </summary>
        private void TestDates()
        {
            if (_ForceNotTestDates)
            {
                return;
            }

            DateTime time = File.GetLastWriteTime(_path);
            if (time != _DBlastwrite)
            {
                try
                {
                    Log.WriteVerbose("Checking HExXMLProvider...");
                    Load(false);
                }
                catch (Exception ex)
                {
                    Log.Error("Checking HExXMLProvider error." + Environment.NewLine + ex, Log.VerbosityLevel.Public);
                    throw;
                }
            }
        }

        private void Load(bool testpwd)
        {
            // Waits for the saving lock so that the file is not read while another writer is in
            // the middle of a save.
            GetExclusiveAccess(_path);
            // Releases this instance's ".~lc" lock and deletes that file before reading.
            Unlock();
            try
            {
                Load_Inner(testpwd);
            }
            finally
            {
                UnlockSaving(_path);
            }
        }

        //load from _path to _ds
        private void Load_Inner(bool testpwd)
        {
            // A leftover ".bak" means the last save did not finish. RepairLib returns false in
            // every path, so after it has restored and loaded the backup, the load below runs
            // again on the restored file.
            if (FlexIOBase.FileExists(_path + ".bak"))
            {
                if (RepairLib(testpwd))
                {
                    return;
                }
            }

            if (!FlexIOBase.FileExists(_path))
            {
                throw new LibraryProviderConnectionException(_path);
            }

            IFlexReader fr = null;
            bool res = false;
            try
            {
                UpgradeType upgradeType = UpgradeType.None;
                fr = FileManager.OpenRead(_path, false);

                // The password is checked only on the first load from Connect; reloads from
                // TestDates skip it.
                if (testpwd)
                {
                    TestPWD(fr, ref _pwdHash, _activeConn);
                }

                // The whole DATASET chunk is read into memory and parsed from a stream.
                MemoryStream ms = new MemoryStream();
                var buff = fr.ReadChunk("DATASET");

                ms.Write(buff, 0, buff.Length);
                ms.Position = 0;

                // Data is read into the existing typed tables. IgnoreSchema drops any XML elements
                // that the schema does not define.
                _ds.Clear();
                _ds.ReadXml(ms, XmlReadMode.IgnoreSchema);
                ms.Dispose();

                // Duplicate part revisions are removed before any version checks or upgrades.
                CleanupDatabase();

                // Anything other than exactly the current version goes through the checks below.
                if (_ds.dbconfig.Rows.Count == 0 || _ds.dbconfig[0].version != CurrentDBVersion)
                {
                    // Versions below 4001 cannot be upgraded and are rejected; Api gets no message
                    // box.
                    if (GetLibraryVersion() < (int)XmlDBVersionConstants.XmlDBVersion4001)
                    {
                        if (ApplicationInfo.ApplicationName != "Api")
                        {
                            FlexMessageBox.Error("Library", "library_open_min_version_fail", _ds.dbconfig[0].version.ToString());
                        }
                        throw new LibraryProviderWrongVersionException(_activeConn.FileName);
                    }

                    // A library newer than this code is rejected.
                    if (GetLibraryVersion() > CurrentDBVersion)
                    {
                        if (ApplicationInfo.ApplicationName != "Api")
                        {
                            FlexMessageBox.Error("Library", "Libopen-ov", _ds.dbconfig[0].version.ToString());
                        }
                        throw new LibraryProviderWrongVersionException(_activeConn.FileName);
                    }

                    // A version between those limits is marked for the step-by-step low-level
                    // upgrade.
                    upgradeType |= UpgradeType.LowLevelUpgrade;
                }

                // Part rows whose props or data format is newer than this code understands
                // produce a message and a version exception. res stays false, and the
                // finally block resets the dataset.
                if (_ds.part.Any(pr => pr.props_version > (int)XmlPropsVersionConstants.XmlPropsVersion9003
                              || pr.data_version > (int)XmlDataVersionConstants.XmlDataVersion9006))
                {
                    FlexMessageBox.Error("Library", "Libopen-ov", _ds.dbconfig[0].version.ToString());
                    throw new LibraryProviderWrongVersionException(_activeConn.FileName);
                }

                // Part rows in an older props or data format need the per-part upgrade.
                if (_ds.part.Any(pr => pr.props_version < (int)XmlPropsVersionConstants.XmlPropsVersion9003
                               || pr.data_version < (int)XmlDataVersionConstants.XmlDataVersion9006))
                {
                    upgradeType |= UpgradeType.HighLevelUpgrade;
                }

                // The file is released before the upgrade dialog, because the upgrade writes to
                // it.
                FileManager.FinalizeReader(fr);

                if (upgradeType.TestFlag(UpgradeType.LowLevelUpgrade | UpgradeType.HighLevelUpgrade))
                {
                    // HStudio and Api do not upgrade libraries and fail the load instead.
                    if (ApplicationInfo.ApplicationName == "HStudio" || ApplicationInfo.ApplicationName == "Api")
                    {
                        throw new LibraryProviderWrongVersionException(_activeConn.FileName);
                    }

                    if (IsLibraryReadOnly)
                    {
                        throw new LibraryProviderWrongVersionException(_activeConn.FileName);
                    }

                    // The form runs UpgradeVersion with the collected flags. Cancelling it fails
                    // the load.
                    _upgradForm = new UpgradeLibraryForm(UpgradeVersion, upgradeType, _activeConn);

                    if (_upgradForm.ShowDialog() == DialogResult.Cancel)
                    {
                        throw new LibraryProviderWrongVersionException(_activeConn.FileName);
                    }
                }

                // May rename system property rows and save right away; see CheckOldNames.
                CheckOldNames();

                // Recorded so that the next TestDates does not reload what has just been read.
                _DBlastwrite = File.GetLastWriteTime(_path);
                res = true;
            }
            catch (UnauthorizedAccessException uaex)
            {
                // Access errors on the file are reported as connection failures.
                throw new LibraryProviderConnectionException(uaex.Message);
            }
            finally
            {
                // On any failure the dataset is reset, so no half-read library stays in memory.
                if (!res)
                {
                    _ds?.Reset();
                }

                if (fr != null)
                {
                    FileManager.FinalizeReader(fr);
                }

                fr = null;
            }
        }

        /// <summary>
        /// Shows a damaged-library message unless no GUI is wanted, moves the backup over the
        /// library file and loads it.
        /// </summary>
        private bool RepairLib(bool testpwd)
        {
            if (FlexIOBase.FileExists(_path + ".bak"))
            {
                if (!_noGui)
                {
                    FlexMessageBox.Error("Core", "lib_damaged");
                }

                // The backup replaces the library file, which undoes the unfinished save.
                FlexIOBase.MoveFile(_path + ".bak", _path, OVER_MODE.Def);
                Load_Inner(testpwd);
            }

            // Always false, so Load_Inner goes on to load the file itself too.
            return false;
        }


        /// <summary>
        /// Version from the first dbconfig row; the table needs at least one row.
        /// </summary>
        private int GetLibraryVersion()
        {
            return _ds.dbconfig[0].version;
        }

        private void SetLibraryVersion(int version)
        {
            _ds.dbconfig[0].version = version;
        }

        /// <summary>
        /// Called by the upgrade form. Saving is held back, the low-level and high-level steps run,
        /// the version must then equal CurrentDBVersion, and EndEdit saves once. On failure, rows
        /// changed since their last AcceptChanges are reverted, saving is allowed again, the form
        /// is told of the failure and the exception is rethrown.
        /// </summary>
        private void UpgradeVersion(UpgradeType upgradeType)
        {
            try
            {
                // Stops TestDates from reloading the file while the upgrade reads parts.
                _ForceNotTestDates = true;
                // Inner CommitChanges calls neither accept nor save until EndEdit.
                BeginEdit();

                if (upgradeType.HasFlag(UpgradeType.LowLevelUpgrade))
                {
                    LowLevelUpgrade();
                }

                if (upgradeType.HasFlag(UpgradeType.HighLevelUpgrade))
                {
                    HighLevelUpgrade();
                }

                // A step that forgets to stamp its version leaves the library below the current
                // one, and the upgrade then fails.
                if (GetLibraryVersion() != CurrentDBVersion)
                {
                    Log.Write("Database upgrade was unsuccessful. Database version doesn't match with current version (missing upgrade handler?).", Log.VerbosityLevel.Public);
                    throw new LibraryProviderWrongVersionException();
                }

                EndEdit();
                _upgradForm.Finish(true);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, true);
                // RejectChanges cannot revert tables that were accepted directly during the
                // upgrade.
                _ds.RejectChanges();
                _SaveEnabled = true;
                _upgradForm.Finish(false);
                throw;
            }
            finally
            {
                _ForceNotTestDates = false;
            }
        }

        /// <summary>
        /// Loads every part, passes each through the upgrade manager's FullUpgrade, collects
        /// renames and then fixes link names. Parts returned by FullUpgrade are added to the list
        /// and upgraded in the same loop.
        /// </summary>
        private void HighLevelUpgrade()
        {
            var gpUpgradeManager = QUADATO.Harness.Common.IoC.SimpleIoCContainer.GetInstance<IDataUpgradeManager>();

            gpUpgradeManager.PrepareForUpgrade();

            int iValue = 0;
            // Two steps per part: one for the upgrade and one for the link pass.
            _upgradForm.SetMaximum(2 * _ds.part.Count);

            var allParts = new List<GenericPart>(_ds.part.Count);
            // Parts that GetPart cannot return are skipped.
            foreach (var row in _ds.part)
            {
                var p = GetPart(new GUIDVer(row.uname, row.version));
                if (p != null)
                {
                    allParts.Add(p);
                }
            }

            var changedNamesOldToNew = new Dictionary<string, string>();

            // The Count is read on each pass, so parts appended during the loop are upgraded too.
            for (int i = 0; i < allParts.Count; i++)
            {
                var genericPart = allParts[i];
                var oldName = genericPart.Name;

                // update data type in genericPart to newest one
                var upgradeData = new UpgradePartData(genericPart);

                // The upgrade may change the part, including its name, and may return extra parts.
                var newParts = gpUpgradeManager.FullUpgrade(upgradeData, this);

                if (newParts.Count > 0)
                {
                    allParts.AddRange(newParts);
                    _upgradForm.SetMaximum(_upgradForm.GetMaximum() + newParts.Count);
                }

                // Maps the old name to the new one. If the same old name is renamed twice, the
                // later rename wins.
                if (genericPart.Name != oldName)
                {
                    changedNamesOldToNew[oldName] = genericPart.Name;
                }

                _upgradForm.SetProgressValue(iValue++);
            }

            // Progress goes on counting from where the upgrade loop stopped.
            ChangeNamesOfLinks(iValue, allParts, changedNamesOldToNew);
        }

        /// <summary>
        /// Replaces link part names that appear in the rename map. A part with a changed link is
        /// saved through UpdatePart without an original, so no variant propagation happens.
        /// </summary>
        private void ChangeNamesOfLinks(int idx, List<GenericPart> allParts, Dictionary<string, string> changedNamesOldToNew)
        {
            foreach (var genericPart in allParts)
            {
                var isModified = false;

                foreach (var link in genericPart.Links)
                {
                    if (changedNamesOldToNew.ContainsKey(link.PartName))
                    {
                        isModified = true;
                        link.PartName = changedNamesOldToNew[link.PartName];
                    }
                }

                if (isModified)
                {
                    // Saving is held back by BeginEdit, so this only updates the dataset.
                    UpdatePart(genericPart, null);
                }

                _upgradForm.SetProgressValue(idx++);
            }
        }

        /// <summary>
        /// Keeps only the highest version among part rows of the same GUID that differ only in
        /// revision. Example: two rows of GUID G at the same major.minor, revisions 1 and 3: the
        /// revision 3 row stays and the other is removed.
        /// </summary>
        private void RemoveDuplicity(XmlLibrary.partDataTable part)
        {
            // The extra rows are collected from the groups, highest version first, before they are
            // removed.
            foreach (var badRow in part.GroupBy(p => Tuple.Create(p.uname, PartVersion.VersionWithoutRevision(p.version))).
                                        Select(g => g.OrderByDescending(p => p.version).Skip(1)).
                                        SelectMany(p => p))
            {
                part.RemovepartRow(badRow);
            }
        }

        /// <summary>
        /// Runs on every load, before version checks and upgrades.
        /// </summary>
        private void CleanupDatabase()
        {
            RemoveDuplicity(_ds.part);
        }

        /// <summary>
        /// Each step compares against the version read at the start, so every step above it runs in
        /// ascending order. Most steps only stamp the version; 6003, 9013, 9019 and 9020 also
        /// change data. Example: a library at 9011 stamps 9012, fixes name duplicates, stamps 9014
        /// to 9018, converts links, purges unused user properties, then stamps 9021 and 9022.
        /// </summary>
        private void LowLevelUpgrade()
        {
            var libVersion = GetLibraryVersion();
            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion5006)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion5006);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion6002)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion6002);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion6003)
            {
                UpgradeVersion_6002To6003();
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion6004)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion6004);
            }
            
            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion6005)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion6005);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion6006)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion6006);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion6007)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion6007);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion7000)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion7000);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion7001)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion7001);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion8000)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion8000);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion8001)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion8001);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9000)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9000);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9001)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9001);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9002)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9002);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9003)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9003);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9004)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9004);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9005)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9005);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9006)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9006);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9007)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9007);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9008)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9008);
            }
            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9009)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9009);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9010)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9010);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9011)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9011);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9012)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9012);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9013)
            {
                UpgradeVersion_9012To9013();
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9014)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9014);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9015)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9015);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9016)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9016);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9017)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9017);
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9018)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9018);
            }

            // Link rows move from child ids to name, variant, version and category; see
            // UpgradeVersion_9018To9019.
            if (libVersion < DBVersionLinksTableChange)
            {
                UpgradeVersion_9018To9019();
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9020)
            {
                UpgradeVersion_9019To9020();
            }

            if (libVersion < (int)XmlDBVersionConstants.XmlDBVersion9021)
            {
                SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9021);
            }
            // Makes the final version the current one, even when no step above did.
            if (libVersion < CurrentDBVersion)
            {
                SetLibraryVersion(CurrentDBVersion);
            }

        }
        #region LowLevelUpgrade handlers
        /// <summary>
        /// Merges duplicate system property rows, then corrects the type and unit class of known
        /// system properties.
        /// </summary>
        private void UpgradeVersion_6002To6003()
        {
            DebugWrite_UpgradeStart((int)XmlDBVersionConstants.XmlDBVersion6003);

            // Must run before the corrections, because it chooses which row of each duplicate name
            // survives.
            CheckPropertyDuplicates();
            CorrectPropertyDefinitions();

            SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion6003);
        }

        /// <summary>
        /// Makes manufacturer-0 part names unique per major.minor version.
        /// </summary>
        private void UpgradeVersion_9012To9013()
        {
            DebugWrite_UpgradeStart((int)XmlDBVersionConstants.XmlDBVersion9013);
            FixPartNameDuplicates();
            SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9013);
        }

        /// <summary>
        /// Removes user properties that no part uses.
        /// </summary>
        private void UpgradeVersion_9019To9020()
        {
            DebugWrite_UpgradeStart((int)XmlDBVersionConstants.XmlDBVersion9020);
            RemoveUnusedCustomProperties();
            SetLibraryVersion((int)XmlDBVersionConstants.XmlDBVersion9020);
        }

        /// <summary>
        /// Converts each link row's id_child into the child's main name, variant, version and
        /// category and sets id_child to 0. Links whose child or name cannot be found are deleted
        /// afterwards.
        /// </summary>
        private void UpgradeVersion_9018To9019()
        {
            DebugWrite_UpgradeStart(DBVersionLinksTableChange);

            // Conversion reads the old child ids, so it must run while those ids still point at
            // part rows.
            foreach (XmlLibrary.linkRow linkRow in _ds.link)
            {
                XmlLibrary.partRow childRow = _getPartbyID(linkRow.id_child);
                if (childRow != null)
                {
                    XmlLibrary.partnameRow mainName = _ds.partname.FirstOrDefault(pn => pn.id_part == childRow.id && pn.id_man == 0); // id_man=0 means to name type.
                    if (mainName != null)
                    {
                        linkRow.partname = mainName.partname;
                        linkRow.variant = childRow.variant;
                        linkRow.version = childRow.version;
                        // The category depends on whether the child's category is an accessory
                        // list.
                        linkRow.category = childRow.categoryRow?.type == (int)CategoryType._0x2000000F_AccessoryList ? 0x2 : 0x1;
                        linkRow.id_child = 0;
                    }
                }
            }

            // Only rows that could not be converted still have a non-zero id_child.
            _ds.link.Where(l => l.id_child != 0).ToList().ForEach(_ds.link.RemovelinkRow);
            // During an upgrade this neither accepts nor saves, because BeginEdit has cleared
            // _SaveEnabled.
            CommitChanges();
            SetLibraryVersion(DBVersionLinksTableChange);
        }

        /// <summary>
        /// Walks manufacturer-0 name rows and tracks name plus major and minor version. A repeat
        /// gets a unique name from PartNameHelperMethods, with a length limit of 255. The renames
        /// are then applied to parts that have an ERP part name, each with a higher build version.
        /// </summary>
        private void FixPartNameDuplicates()
        {
            var existingPartNames = new List<PartNameMinorMajorVer>();
            var changed = new List<Tuple<GUIDVer, string>>();

            // Rows are visited in table order, so the first row with a given name and version
            // keeps its name.
            foreach (XmlLibrary.partnameRow row in _ds.partname.Where(pn => pn.id_man == 0))
            {
                var partVersion = PartVersion.FromInt(row.partRow.version);
                var partMinMajName = new PartNameMinorMajorVer(row.partname, partVersion.Minor, partVersion.Major);

                // A repeated name and major.minor pair needs a new name.
                if (existingPartNames.Contains(partMinMajName))
                {
                    var gv = new GUIDVer(row.partRow.uname, row.partRow.version);
                    var uniqueName = PartNameHelperMethods.GetUniquePartName(partMinMajName, existingPartNames, 255,
                        UniquePartNameMethod.ReplaceLettingLength);
                    // When no unique name can be made, the row is left as it is and is not
                    // tracked.
                    if (uniqueName == null)
                    {
                        continue;
                    }

                    changed.Add(new Tuple<GUIDVer, string>(gv, uniqueName));
                    partMinMajName.PartName = uniqueName;
                }

                // The renamed entry is tracked too, so later rows cannot take the same new name.
                existingPartNames.Add(partMinMajName);
            }

            // Renames are applied after the scan, once all new names are known.
            foreach (var t in changed)
            {
                var part = GetPart(t.Item1);
                // Only parts that have at least one ERP-type name get the new version and name.
                if (!part.PartNames.All(pn => pn.Type != PartnameType.ERP))
                {
                    var newVer = part.Version.IncrementBuildVersion();
                    var newNameValue = t.Item2;

                    // Moves the row and data file to the new build version first.
                    UpdatePartVersion(t.Item1, newVer);
                    // The row is found again by GUID and the same major.minor version, because its
                    // version has just changed.
                    var partRow = _ds.part.FirstOrDefault(p => p.uname == part.GuidVer.GUID && PartVersion.SameMajorMinor(p.version, part.GuidVer.Version));
                    var nameRow = _ds.partname.FirstOrDefault(p => p.id_part == partRow?.id && p.main);
                    if (partRow != null && nameRow != null)
                    {
                        partRow.version = newVer;
                        nameRow.partname = newNameValue;

                        // The value of the property whose definition name is the literal in the
                        // code gets the new version number in numval1.
                        var prop = part.Properties.Values.FirstOrDefault(pr => pr.PropDef.Name == "c512d5");
                        var propDb = _ds.property.FirstOrDefault(p => p.name == prop?.PropDef.Name);
                        var oldNameRow = _ds.propval.FirstOrDefault(p => p.id_part == partRow.id && p.id_prop == propDb?.id);
                        if (oldNameRow != null)
                        {
                            oldNameRow.numval1 = newVer;
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Renames system property rows whose stored name is a key in PropDefArray's name map to
        /// the mapped value, and saves when anything changed.
        /// </summary>
        private void CheckOldNames()
        {
            var aPdNamesGuids = PropDefArray.Instance.GetNamesGuids();
            bool save = false;
            foreach (XmlLibrary.propertyRow pr in _ds.property)
            {
                // Only rows flagged as system properties are renamed; user properties with the
                // same name keep it.
                if (aPdNamesGuids.ContainsKey(pr.name) && ((PROP_TYPE)pr.proptype).HasFlag(PROP_TYPE.System_Property))
                {
                    try
                    {
                        pr.name = aPdNamesGuids[pr.name];
                        save = true;
                    }
                    catch (Exception) { }
                }
            }
            if (save)
            {
                // Inside Load the saving lock is already held, so Save's own GetExclusiveAccess
                // succeeds at once.
                Save();
            }
        }

        /// <summary>
        /// A library without a "magic" chunk has no password. Otherwise the chunk's Base64 text is
        /// the value to match. The check is skipped for a library this process just created or when
        /// the connection holds the matching remembered value. If not, up to three prompts are
        /// shown; failure sets _pwdfailed and throws FlexSecurityException.
        /// </summary>
        private void TestPWD(IFlexReader fw, ref string pw, Connection conn)
        {
            _pwdfailed = false;
            try
            {
                // A null chunk means the library is not protected, and the method returns without
                // prompting.
                byte[] pwMagic = fw.ReadChunk("magic");
                if (pwMagic != null)
                {
                    pw = Convert.ToBase64String(pwMagic);
                    // Skipped only when the connection's path equals the path just created and
                    // that path is not empty.
                    if (GetLibraryPath(conn) == _createdPath && !string.IsNullOrEmpty(_createdPath))
                    {
                        return;
                    }

                    // A value remembered earlier through RememberPWD, compared as text.
                    if (conn.AditionalInfo.ContainsKey(LIB_HES))
                    {
                        if (conn.AditionalInfo[LIB_HES].ToString() == pw)
                        {
                            return;
                        }
                    }

                    // password authentication is here...
                    for (int i = 0; i < 3; i++)
                    {
                        // Each attempt opens a new password form titled with the connection
                        // description.
                        var pwd = new PasswordForm();
                        pwd.Text = conn.Description;
                        string pass;
                        if (ApplicationInfo.ApplicationName != "Api" && pwd.GetPassword(out pass))
                        {
                            // The typed password is transformed by GetCData and then compared with
                            // the stored Base64 text.
                            var pass2 = QUADATO.Harness.Core.Utils.Utils.GetCData(pass);

                            if (pass2 == pw)
                            {
                                // When asked, the matching value is stored in the connection and
                                // the connection is saved, so later connects skip the prompt.
                                if (pwd.RememberPWD)
                                {
                                    conn.AditionalInfo[LIB_HES] = pass2;
                                    conn.Save();
                                }
                                return;
                            }
                            else
                            {
                                // No warning follows the third wrong entry; the failure below
                                // follows instead.
                                if (i != 2)
                                {
                                    FlexMessageBox.Warning("Core", "wrong_pwd");
                                }
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    // Reached after three wrong entries, a cancelled prompt, or when running as
                    // Api, which never prompts.
                    _pwdfailed = true;
                    throw new FlexSecurityException();
                }
            }
            finally
            {
                // Cleared on every path, so the skip for a new library applies once at most.
                _createdPath = "";
            }
        }

        /// <summary>
        /// Saves unless the password check failed, then releases the ".~lc" lock and disposes the
        /// base. Save errors are swallowed unless LibrarySystem.ShouldRaiseExceptions is set.
        /// </summary>
        public override void Dispose()
        {
            if (!_pwdfailed)
            {
                try
                {
                    Save();
                }
                catch (Exception)
                {
                    if (LibrarySystem.ShouldRaiseExceptions)
                    {
                        throw;
                    }
                }
            }

            // The lock is released even when the save threw and the exception was swallowed.
            Unlock();
            base.Dispose();
        }
        #endregion
        #endregion
        #endregion

        #region IPlugin Members
        public const string PLG_NAME = "STDProvider.XML.Internal";

        public string PluginName { get { return PLG_NAME; } }

        /// <summary>
        /// The description text is taken from the "Core" resources.
        /// </summary>
        public string PluginDescription
        {
            get { return Singleton<LRS>.Instance["Core", "XML_Library", "XML_Library"]; }
        }

        public int PluginVersion { get { return 1; } }
        #endregion

        /// <summary>
        /// Doubles single quotes so that a value can sit inside a quoted DataTable filter literal;
        /// null stays null. Example: it's becomes it''s.
        /// </summary>
        private string Prepare(string s)
        {
            return s?.Replace("'", "''");
        }
        #region ILibraryProvider Members

        /// <summary>
        /// True when the file has the read-only attribute, or when a ".~lc" lock file exists that
        /// this instance does not hold. Holding the lock makes it writable.
        /// </summary>
        public bool IsLibraryReadOnly
        {
            get
            {
                // Save returns at once for a missing file, so this call writes nothing.
                if (!FlexIOBase.FileExists(_path))
                {
                    Save();
                }

                if (FlexIOBase.IsReadonly(_path))
                {
                    return true;
                }

                // This instance owns the lock, so the library is writable for it.
                if (_lockStream != null)
                {
                    return false;
                }

                // A ".~lc" file left by another holder marks the library as in use.
                return FlexIOBase.FileExists(FlexIOBase.GetPathWithoutExt(_path) + ".~lc");
            }
        }

        /// <summary>
        /// Capabilities this provider reports to callers.
        /// </summary>
        public SupportedFeatures SupportedFeatures
        {
            get { return SupportedFeatures.Partnames | SupportedFeatures.Version | SupportedFeatures.AccessoryList | SupportedFeatures.VariantLinks | SupportedFeatures.Bom | SupportedFeatures.Tags; }
        }

        /// <summary>
        /// Open handle on the ".~lc" file while this instance holds the library lock; null
        /// otherwise.
        /// </summary>
        FileStream _lockStream;

        /// <summary>
        /// Returns true when the lock could not be taken and false when it succeeded.
        /// </summary>
        public bool LockLibrary()
        {
            try
            {
                Lock();
            }
            catch (Exception)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Starts a batch: CommitChanges neither accepts nor saves until EndEdit. Always returns
        /// true.
        /// </summary>
        public bool BeginEdit()
        {
            this._SaveEnabled = false;

            return true;
        }

        /// <summary>
        /// Ends the batch and commits once. Without this call nothing in the batch reaches the
        /// file.
        /// </summary>
        public void EndEdit()
        {
            this._SaveEnabled = true;
            CommitChanges();
        }

        /// <summary>
        /// Throws when the library file is missing.
        /// </summary>
        public double GetLastestAction()
        {
            if (!FlexIOBase.FileExists(_path))
            {
                throw new LibraryProviderConnectionException(_path);
            }
            else
            {
                // The local last write time is converted to UTC file time, in 100-nanosecond
                // ticks.
                return File.GetLastWriteTime(_path).ToFileTimeUtc();
            }
        }

        /// <summary>
        /// Counts part rows whose category has exactly this type.
        /// </summary>
        public int GetPartCount(CategoryType type)
        {
            int ret = 0;
            int c = (int)type;
            // Accepts all pending changes in memory first, without saving.
            _ds.AcceptChanges();
            foreach (XmlLibrary.partRow pr in _ds.part)
            {
                if (pr.categoryRow.type == c)
                {
                    ret++;
                }
            }

            return ret;
        }

        /// <summary>
        /// Opens the ".~lc" file and keeps it open until Unlock. A second call does nothing while
        /// the handle is held.
        /// </summary>
        void Lock()
        {
            if (_lockStream != null)
            {
                return;
            }

            string path = FlexIOBase.GetPathWithoutExt(_path) + ".~lc";

            // File.OpenWrite does not share the file, so the call throws while another process has
            // it open; LockLibrary reports that as failure.
            _lockStream = File.OpenWrite(path);
        }

        /// <summary>
        /// Closes the handle and deletes the ".~lc" file; delete failures are ignored.
        /// </summary>
        void Unlock()
        {
            _lockStream?.Dispose();
            _lockStream = null;

            try
            {
                FlexIOBase.DeleteFile(FlexIOBase.GetPathWithoutExt(_path) + ".~lc", true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens ".~lc_saving" next to the library and keeps it until UnlockSaving. Returns at once
        /// when the handle is already held.
        /// </summary>
        void LockSaving(string path)
        {
            if (_lockSavingStream != null)
            {
                return;
            }

            var opath = FlexIOBase.GetPathWithoutExt(path);

            // A probe file with a random GUID extension tests whether the folder can be written.
            // When it cannot, no lock is taken and the caller carries on without one.
            if (FlexIOBase.IsFileWritable(opath + "." + Guid.NewGuid(), false) == false)
            {
                return;
            }

            // Throws while another holder has the file open, which makes GetExclusiveAccess retry.
            _lockSavingStream = File.OpenWrite(opath + ".~lc_saving");
        }

        /// <summary>
        /// Closes the handle and deletes the ".~lc_saving" file; failures are ignored.
        /// </summary>
        void UnlockSaving(string path)
        {
            _lockSavingStream?.Dispose();

            _lockSavingStream = null;

            try
            {
                path = FlexIOBase.GetPathWithoutExt(path);
                path += ".~lc_saving";
                FlexIOBase.DeleteFile(path, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Renames every category whose path equals oldname exactly; longer paths that only start
        /// with it keep their names.
        /// </summary>
        public void UpdateCategoryName(string oldname, string newname)
        {
            foreach (XmlLibrary.categoryRow cat in _ds.category)
            {
                if (cat.path == oldname)
                {
                    cat.path = newname;
                }
            }

            // The category table is accepted before the commit, so the rename stays even while
            // saving is held back.
            _ds.category.AcceptChanges();
            CommitChanges();
        }

        /// <summary>
        /// Each tag text appears once, however many parts carry it.
        /// </summary>
        public List<string> GetAllTags()
        {
            var d = new Dictionary<string, bool>();

            foreach (XmlLibrary.tagsRow tag in _ds.tags)
            {
                d[tag.tag] = true;
            }

            return new List<string>(d.Keys);
        }

        /// <summary>
        /// Collects the matching tag rows first and then removes them, so the table is not changed
        /// while it is being enumerated.
        /// </summary>
        public void DeleteTag(string tag)
        {
            var ll = new List<XmlLibrary.tagsRow>();

            foreach (XmlLibrary.tagsRow tag2 in _ds.tags)
            {
                if (tag2.tag == tag)
                {
                    ll.Add(tag2);
                }
            }

            foreach (XmlLibrary.tagsRow tag2 in ll)
            {
                _ds.tags.RemovetagsRow(tag2);
            }

            // The tag table and the whole dataset are accepted even while saving is held back.
            _ds.tags.AcceptChanges();
            _ds.AcceptChanges();
            CommitChanges();
        }

        /// <summary>
        /// Among non-user property rows with the same name, the first by PropRowComparer is kept
        /// and the rest are removed. For each removed duplicate, a system-property row with that
        /// name is chosen and the values are moved onto it.
        /// </summary>
        private void CheckPropertyDuplicates()
        {
            // Selects the rows to remove: every row after the first in each name group.
            var removedSystemProperties =
                _ds.property.Where(pr => !((PROP_TYPE)pr.proptype).HasFlag(PROP_TYPE.User_Property)).GroupBy(pr => pr.name).
                                 SelectMany(g => g.OrderBy(pr => pr, PropRowComparer.Instance).Skip(1)).ToArray();

            removedSystemProperties.ForEach(deletedProp =>
            {
                var prop = _ds.property.Where(pr => pr.name == deletedProp.name && ((PROP_TYPE)pr.proptype).HasFlag(PROP_TYPE.System_Property)).
                                        OrderBy(pr => pr, PropRowComparer.Instance).FirstOrDefault();
                if (prop != null)
                {
                    // The chosen row's own values are deleted first; ToArray takes the list before
                    // any row is removed.
                    _ds.propval.Where(pv => pv.id_prop == prop.id).ToArray().ForEach(_ds.propval.RemovepropvalRow);
                    // The duplicate's values are then reassigned to the chosen row, so no value is
                    // left pointing at a removed property.
                    _ds.propval.Where(pv => pv.id_prop == deletedProp.id).ForEach(pv => pv.id_prop = prop.id);
                }
            });
            // The duplicate property rows are removed only after their values have been moved.
            removedSystemProperties.ForEach(_ds.property.RemovepropertyRow);
        }

        /// <summary>
        /// Gives each property row that has a known system property's name that property's type and
        /// unit class when they differ. Progress counts only the rows changed, then jumps to the
        /// full count.
        /// </summary>
        private void CorrectPropertyDefinitions()
        {
            var systemProperties = PropDefArray.Instance.GetSystemPropDefs().Select(pd => (PropID)pd)
                                                                            .Where(pid => !pid.Type.HasFlag(PROP_TYPE.User_Property))
                                                                            .ToDictionary(p => p.Name, p => p);

            int counter = 0;
            _upgradForm.SetMaximum(_ds.property.Count);
            foreach (var propRow in _ds.property)
            {
                var curr = (PropID)propRow;

                PropID newProp;
                // The row must be valid, have a system property of the same name, and differ from
                // it.
                if (curr.IsValid() && systemProperties.TryGetValue(curr.Name, out newProp) && !curr.Equals(newProp))
                {
                    DebugWrite_Upgrade("updating property '{0}'", newProp.Name);
                    propRow.proptype = (int)newProp.Type;
                    propRow.unitclass = (int)newProp.Class;

                    _upgradForm.SetProgressValue(++counter);
                }
            }
            // The progress bar is set to complete even when few or no rows changed.
            _upgradForm.SetProgressValue(_ds.property.Count);
        }

        private void DebugWrite_UpgradeStart(int toVersion)
        {
            DebugWrite_Upgrade("Starting upgrade to version {0}", toVersion);
        }

        private void DebugWrite_Upgrade(string msg, params object[] args)
        {
            DebugWrite("DB Upgrade - " + msg.FormatMe(args));
        }

        /// <summary>
        /// A null message is ignored; otherwise it is formatted with its arguments and logged with
        /// a provider prefix.
        /// </summary>
        private void DebugWrite(string msg, params object[] args)
        {
            if (msg == null)
            {
                return;
            }

            Log.WriteVerbose("Xml Provider: " + msg.FormatMe(args));
        }

        /// <summary>
        /// Moves part file to correct _data folder and update its GUIDVer when it is needed.
        /// If there is no file with given GUIDVer, it does nothing.
        /// </summary>
        /// <param name="gv">identification of part</param>
        /// <param name="newVersion">new version of part</param>
        private void MovePartFile(GUIDVer gv, int newVersion)
        {
            // When the old file exists and can be opened it is renamed to the new version, and
            // nothing else happens.
            if (_storage.StorageContains(gv))
            {
                if (CanWritePartFile(gv))
                {
                    _storage.RenameFile(gv, newVersion);
                    return;
                }
                else
                {
                    // An old file that exists but cannot be opened is deleted instead of renamed.
                    _storage.DeleteFile(gv);
                }
            }

            // When no rename happened, a file already stored under the new version is deleted if
            // it cannot be opened.
            var newGv = new GUIDVer(gv.GUID, newVersion);
            if (!CanWritePartFile(newGv))
            {
                _storage.DeleteFile(newGv);
            }
        }

        /// <summary>
        /// True when the file opens (it is closed again right away) or when it does not exist.
        /// False only when the file exists but cannot be opened.
        /// </summary>
        private bool CanWritePartFile(GUIDVer gv)
        {
            var id = _storage.StorageOpenRead(gv);
            if (id < 0)
            {
                // A failed open counts as writable only when the file is not there.
                return _storage.StorageContains(gv) == false;
            }

            _storage.StorageClose(id);
            return true;
        }

        /// <summary>
        /// Collects the GUIDVers of the part rows and of the stored files and logs any mismatch
        /// between the two.
        /// </summary>
        private void CheckGuidVerConsistency()
        {
            var guidVerWithRefHeavyData = GetAllPartReferenceGuidVers();
            var guidVerWithHeavyData = GetAllHeavyDataGuidVers();

            var consistencyChecker = new GuidVerConsistencyChecker(guidVerWithRefHeavyData, guidVerWithHeavyData, this);
            consistencyChecker.CheckConsistency();
        }

        /// <summary>
        /// Reloads if needed, then yields the GUIDVer of every part row.
        /// </summary>
        private IEnumerable<GUIDVer> GetAllPartReferenceGuidVers()
        {
            TestDates();

            return _ds.part.Select().EmptyIfNull().OfType<XmlLibrary.partRow>()
                .Select((pr) => new GUIDVer(pr.uname, pr.version));
        }

        /// <summary>
        /// Each stored file name without its extension must parse as a GUIDVer.
        /// </summary>
        private IEnumerable<GUIDVer> GetAllHeavyDataGuidVers()
        {
            return _storage.GetAllFiles()
                .Select((fn) => GUIDVer.Parse(FlexIOBase.GetFileNameWithoutExt(fn)));
        }
    }

    #endregion
}
