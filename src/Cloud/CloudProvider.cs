using System;
using System.Collections.Generic;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Appearance;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Library.ImportExport.HdzImport;
using QUADATO.Harness.Core.Library.ImportExport.HdzImport.Conversion;
using QUADATO.Harness.Core.Library.Collections;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.LrsSystem;
using QUADATO.Harness.Common.Plugins;
using QUADATO.Harness.Core.Library.Exceptions;
using QUADATO.Harness.StdProviders.Storage;
using System.Linq;

namespace QUADATO.Harness.StdProviders.Cloud
{
    /// <summary>
    /// A read-only provider over the cloud service; the listing methods return empty results.
    /// </summary>
    public class CloudProvider : ILibraryProviderRead, IDisposable, IPluginDescriptor
    {
        public const string PluginNameInternal = "LibrarySystem.Cloud.Internal";

        private CloudStorage _storage;
        private ApiHelper _apiHelper;
        private PartConverter _partConverter;

        public CloudProvider()
        {
            _partConverter = new PartConverter();
        }

        /// <summary>
        /// Read only Storage
        /// </summary>
        public IStorageRead StorageRead => _storage;

        /// <summary>
        /// Currently active connection (Get the parameters with which it was connected, <c>null</c> if not connected)
        /// </summary>
        public Connection ActiveConnection { get; private set; }

        /// <summary>
        /// Is the library open in readonly mode? 
        /// </summary>
        public bool IsLibraryReadOnly => true;

        public SupportedFeatures SupportedFeatures => SupportedFeatures.Cloud;

        /// <summary>
        /// Connects to the cloud service named by the connection's CloudUrl.
        /// </summary>
        /// <param name="connection">Connection parameters</param>
        /// <param name="readOnly">Determines if the connection has write access</param>
        public void Connect(Connection connection, bool readOnly)
        {
            // The storage shares this ApiHelper, so the token from SetAccessToken reaches its requests.
            _apiHelper = new ApiHelper(connection);
            _storage = new CloudStorage(connection, _apiHelper);
            ActiveConnection = connection;
        }


        /// <summary>
        /// Check if a connect to the library is already established.
        /// </summary>
        /// <returns><c>true</c> if connection exists, <c>false</c> if there is no connection</returns>
        public bool IsConnected()
        {
            return ActiveConnection != null;
        }

        /// <summary>
        /// Get a list of ALL property definitions from the library
        /// </summary>
        /// <returns></returns>
        public List<PropDef> GetAllProperties()
        {
            return new List<PropDef>();
        }

        /// <summary>
        /// Get a list of all Families within the specified library
        /// whether there are sub families or not
        /// </summary>
        /// <returns></returns>
        public List<string> GetAllFamilies()
        {
            return new List<string>();
        }

        /// <summary>
        /// Get a list of all Companies within the specified library
        /// </summary>
        /// <returns></returns>
        public List<string> GetAllCompanies()
        {
            return new List<string>();
        }

        /// <summary>
        /// Retrieves all part names available in the library
        /// </summary>
        /// <returns>Returns a part pair structure GUID/PartName</returns>
        public List<PartNameGuidVerCat> GetAllPartNames()
        {
            return new List<PartNameGuidVerCat>();
        }

        /// <summary>
        /// Get the part from library
        /// </summary>
        /// <param name="guidVer"></param>
        /// <returns></returns>
        public GenericPart GetPart(GUIDVer guidVer)
        {
            // With no ApiHelper, null XML is passed straight to the parser.
            var hdzPart = HdzPartParser.ParsePart(_apiHelper?.GetXmlPart(guidVer), guidVer);

            return _partConverter.GetPart(hdzPart);
        }

        /// <summary>
        /// Returns the LibrarySettings control to allow direct embedding
        /// </summary>
        public ILibrarySystemSettings GetSystemSettings()
        {
            return new CloudSettings();
        }

        /// <summary>
        /// Never assigned, so this is always null.
        /// </summary>
        public IQueryManager Queries { get; }

        public IEnumerable<Material> GetAllMaterials()
        {
            return Enumerable.Empty<Material>();
        }

        public IEnumerable<Pattern> GetAllPatterns()
        {
            return Enumerable.Empty<Pattern>();
        }

        public Material GetMaterial(Guid guid)
        {
            return null;
        }

        public Pattern GetPattern(Guid guid)
        {
            return null;
        }

        public bool GetCategories(CategoryList categoryList, params CategoryType[] categoryTypes)
        {
            // Reports success without adding anything to the list.
            return true;
        }

        public Category GetCategory(string path)
        {
            return new Category();
        }

        public bool CategoryExist(Category category)
        {
            return false;
        }

        /// <summary>
        /// Only drops references; nothing is disposed.
        /// </summary>
        public void Dispose()
        {
            // If application want to close
            if (_storage != null)
            {
                _storage = null;
            }

            _apiHelper = null;
            _partConverter = null;
        }

        public void SetAccessToken(string accessToken)
        {
            // Throws NullReferenceException while _apiHelper is unset, i.e. before Connect.
            _apiHelper.AccessToken = accessToken;
        }

        #region IPluginDescriptor implementation
        /// <summary>
        /// Name of the plugin
        /// </summary>
        public string PluginName => PluginNameInternal;

        /// <summary>
        /// Plugins description
        /// </summary>
        public string PluginDescription => 
            Singleton<LRS>.Instance["Core", "Cloud_Library", "Cloud_Library"];

        /// <summary>
        /// Plugin version
        /// </summary>
        public int PluginVersion => 1;
        #endregion
    }
}
