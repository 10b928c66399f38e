/*
 * Produces the binary chunks of a cloud part by chunk name and, as a side effect, fills a
 * CloudMemoryStorage for the same fid. The pin chunk also serializes a generated 3D scene into
 * that storage. The document chunk stores each document's bytes there as a separate entry.
 * GetAllChunks and GetAllChunkNames first load the part's library entity, then report what the
 * memory storage holds for fid.
 */
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Library.ImportExport.HdzImport;
using QUADATO.Harness.Core.Monolithic.Logic;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.Graphics;
using QUADATO.Harness.Graphics.Geometrics;
using QUADATO.Harness.Graphics.LoadContext;
using QUADATO.Harness.StdProviders.Storage;
using QUADATO.Harness.StdProviders.Cloud.Conversion.BinaryConversion;
using QUADATO.Harness.Common.Extensions;

namespace QUADATO.Harness.StdProviders.Cloud.Conversion.Converters
{
    public class BinaryDataConverter
    {
        private readonly CloudMemoryStorage _memoryStorage;

        public BinaryDataConverter(CloudMemoryStorage memoryStorage)
        {
            _memoryStorage = memoryStorage;
        }

        public byte[] GetChunk(HdzPart part, int fid, string chunkName)
        {
            // Unknown chunk names return null, and the two serialization flags return fixed byte
            // arrays from ControlSceneManager.
            switch (chunkName)
            {
                case "pin_list":
                    return GetPinChunkWithGeneratedGraphics(part, fid);
                case "Attached_Doc":
                    return GetAttachedDocuments(part, fid);
                case "NEW_SER_FLAG":
                    return ControlSceneManager.NEW_SER_FLAG_BIN;
                case "NEW_SER_POOL":
                    return ControlSceneManager.NEW_SER_POOL_BIN;
                default:
                    return null;
            }
        }

        public IEnumerable<KeyValuePair<string, byte[]>> GetAllChunks(HdzPart part, int fid, IStorageRead readStorage)
        {
            //Load the linked docs
            LibEntityFactory.CreateInstance(part.CategoryType)?.Load(fid, readStorage, null);

            // The load runs before this read, so any entries written to the memory storage during
            // the load are included. If no entity is created for the category type, the load is
            // skipped.
            return _memoryStorage.GetAllChunks(fid);
        }
        public IEnumerable<string> GetAllChunkNames(HdzPart part, int fid, IStorageRead readStorage)
        {
            //Load the linked docs
            LibEntityFactory.CreateInstance(part.CategoryType)?.Load(fid, readStorage, null);
            return _memoryStorage.StorageGetAllParts(fid, false);
        }

        private byte[] GetPinChunkWithGeneratedGraphics(HdzPart part, int fid)
        {
            var pinConverter = new PinConverter();
            var cloudPins = pinConverter.ConvertCloudPins(part);
            var pins = pinConverter.ConvertToPinInfo(cloudPins).ToList();

            //Convert the pins into ConnectableObjects and generate scene node
            var connObjDataConv = new ConnectableObject3DConverter();
            using (var loadingContext = new LoadingContext(@"ExchangeGeomtetrics-SaveCreateConnectorNodes") { InstanceMaterialResolver = new StdSystemMaterialStyleResolver() })
            {
                var connectableNode = connObjDataConv.Convert3D(part, pins, loadingContext);
                _memoryStorage.SerializeScene(fid, connectableNode);
            }

            // Only Item1 of each pin goes into the serialized PinInfoList, while the scene above
            // is built from the full pins.
            return FileManager.SerializeObject(new PinInfoList(pins.Select(pin => pin.Item1)));
        }

        private byte[] GetAttachedDocuments(HdzPart part, int fid)
        {
            var attachedDocConv = new AttachedDocumentConverter();
            // ToList keeps one set of objects, so the Ids used as storage keys below are the same
            // ones serialized in the list.
            var docs = attachedDocConv.ConvertToAttachedDocInfo(part.Documents).ToList();
            foreach (var attDoc in from attDoc in docs where attDoc.Data != null select attDoc) 
            {
                _memoryStorage.StorageSaveImmediately(fid, $"Attached_Doc{attDoc.Id}", attDoc.Data, false);
                // Clearing Data leaves only metadata in the serialized list, while the bytes stay
                // under Attached_Doc followed by the Id.
                attDoc.Data = null;
            }

            return FileManager.SerializeObject(new AttachedDocInfoList(docs));
        }       
    }
}
