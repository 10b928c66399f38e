/*
 * Merges stored master-data rows into a list of harness parts of type T. GetUpdatedEntities
 * indexes the existing parts by the Guid that GetGuid gives, runs the BeforeUpdatePart hook once,
 * and then passes each MasterDataRow to UpdatedPart. Derived classes supply the abstract members
 * that read and write the CPM table. Those classes also decide how a part is defaulted and how its
 * properties are copied from a row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.PlatformCore.FunctionDefinitions;
using QUADATO.Harness.PlatformCore.FunctionDefinitions.Abstractions;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows;
using QUADATO.Harness.StdProviders.MasterData.Storage.FunctionTemplates;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.StdProviders.Storage;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    public abstract class StorageLogic<T> : StorageLogicBase
    {
        internal abstract string GetGuid(T part);

        protected abstract void SaveDataToCpm(MasterDataStorage storage, int fid, bool fastAccess, int currentFid,
            Connection connection, List<T> parts);

        public abstract byte[] GetChunk(MasterDataStorage storage, int fid, string name,
            bool onlyQuickAccess, int currentFid, int fakeFid, Connection connection);

        protected abstract T GetDefaultHpdPart(MasterDataRow p8PartData);

        protected abstract void UpdatePartProperties(T updatedPart, MasterDataRow p8Part);

        protected abstract MasterDataRow GetMasterDataRow(SqlData record, List<string> guids,
            MasterDataRow createdConcreteInstance = null);

        protected abstract List<MasterDataRow> GetMasterDataRows(int currentFid,
            System.Data.IDbTransaction transaction, ref bool saveMappingInfo, bool readOnly = false,
            MappingLinkData mld = null, MappingInfoRecord mir = null);

        protected abstract Table GetCpmTable();
        internal abstract void SavePart(MasterDataStorage storage, int fid, ref byte[] data, bool fastAccess,
            int currentFid,
            Connection connection);

        /// <summary>
        /// Returns an empty list when p8PartData is null; otherwise the result has exactly one
        /// entry per row, in row order. Parts in hpdPartsList whose Guid matches no row are left
        /// out, so this also drops parts that no longer exist in storage.
        /// </summary>
        internal List<T> GetUpdatedEntities(List<T> hpdPartsList, List<MasterDataRow> p8PartData)
        {
            List<T> parts = new List<T>();
            if (p8PartData == null)
                return parts;

            // A lookup rather than a dictionary, so duplicate Guids in hpdPartsList do not throw;
            // UpdatedPart takes the first part for each Guid.
            ILookup<string, T> pinsInfo = hpdPartsList.ToLookup(GetGuid, p => p);

            BeforeUpdatePart(hpdPartsList, p8PartData);

            foreach (var p8Data in p8PartData)
                UpdatedPart(pinsInfo, p8Data, parts);

            return parts;
        }

        /// <summary>
        /// Reuses the existing part whose Guid equals the row's Guid, or asks GetDefaultHpdPart for
        /// a new one, then copies the row's properties onto it. If two rows share a Guid, the same
        /// part object is updated twice and added twice.
        /// </summary>
        protected virtual void UpdatedPart(ILookup<string, T> hpdPinsInfo, MasterDataRow p8Data, List<T> parts)
        {
            T part = hpdPinsInfo.Contains(p8Data.Guid) ? hpdPinsInfo[p8Data.Guid].FirstOrDefault() : GetDefaultHpdPart(p8Data);
            UpdatePartProperties(part, p8Data);
            parts.Add(part);
        }

        /// <summary>
        /// Empty hook that runs before any row is merged, so overrides can read both full lists
        /// first.
        /// </summary>
        protected virtual void BeforeUpdatePart(IEnumerable<T> hpdPartsList, IEnumerable<MasterDataRow> p8PartData)
        {
        }
    }
}
