/*
 * Fetches part XML from the cloud service over HTTPS. The constructors turn a server URL into one
 * base address ending in /api/v1/ConvertedParts/. GetXmlPart and GetXmlChunks append
 * HarnessXml/{GUID}, and /chunks for the chunk list, then call GetXml, which sends AccessToken as
 * a bearer token. A failed request yields null instead of an exception, and the chunk methods pass
 * that null on.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Net;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Library;

namespace QUADATO.Harness.StdProviders.Cloud
{
    [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
    public class ApiHelper
    {
        private static readonly string format = @"HarnessXml/";
        private static readonly string chunks = @"/chunks";
        private static readonly string api = @"/api/v1/ConvertedParts/";

        private readonly Uri _baseUri;
        public string AccessToken { get; set; }

        public ApiHelper(Uri uri)
        {
            _baseUri = new Uri(uri, api);
        }

        public ApiHelper(string address)
            : this(new Uri(address))
        {
        }

        /// <summary>
        /// A missing or empty CloudUrl gives an empty string, which new Uri rejects with
        /// UriFormatException.
        /// </summary>
        public ApiHelper(Connection connection)
            : this(GetServerUrl(connection))
        {
        }

        public XDocument GetXmlPart(GUIDVer guid)
        {
            var uri = new Uri(_baseUri, format + guid.GUID);
            return GetXml(uri);
        }

        public IEnumerable<XElement> GetXmlChunks(GUIDVer guid)
        {
            var uri = new Uri(_baseUri, format + guid.GUID + chunks);
            return GetXml(uri)?.Descendants("data");
        }

        public XElement GetXmlChunk(GUIDVer guid, string name)
        {
            var allChunks = GetXmlChunks(guid);
            // Returns null when the request failed or when no data element has a name attribute
            // equal to name.
            return allChunks?.FirstOrDefault(element => element.Attribute("name")?.Value == name);
        }

        private XDocument GetXml(Uri uri)
        {
            try
            {
                // ServicePointManager.SecurityProtocol is a process-wide setting, so this also
                // applies to other requests in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var request = WebRequest.CreateHttp(uri);
                request.Headers[HttpRequestHeader.Authorization] = $"Bearer {AccessToken}";
                using (var stream = request.GetResponse().GetResponseStream())
                {
                    return stream == null ? null : XDocument.Load(stream, LoadOptions.PreserveWhitespace);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.Read();
                return null;
            }
        }

        private static string GetServerUrl(Connection connection)
        {
            return connection?.AditionalInfo?.GetString(Core.Constants.AdditionalInfoKeys.CloudUrl, "") ?? string.Empty;
        }
    }
}
