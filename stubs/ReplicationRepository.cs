// Stand-in for the back-office service client and the service behind it: serves the records of
// one JSON file per record type, <DataFolder>/<record type>.json, paged by Id. See README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MelriVik.Omni.Domain.DataModel.Base.Replication;
using MelriVik.Omni.Domain.DataModel.Pos.Replication;

namespace MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication
{
    /// <summary>
    /// appId, appType, storeId, terminalId, fullReplication and maxKey are taken and ignored.
    /// </summary>
    public class ReplicationRepository
    {
        /// <summary>
        /// The folder holding the service's data files.
        /// </summary>
        public static string DataFolder { get; set; } = "data";

        public ReplStaffResponse ReplicateStaff(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplStaff, ReplStaffResponse>(batchSize, lastKey, (response, batch) => response.Staff = batch);
        }

        public ReplStaffStoreLinkResponse ReplicateStaffStoreLink(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplStaffStoreLink, ReplStaffStoreLinkResponse>(batchSize, lastKey, (response, batch) => response.StaffStoreLinks = batch);
        }

        public ReplStoreResponse ReplicateStores(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplStore, ReplStoreResponse>(batchSize, lastKey, (response, batch) => response.Stores = batch);
        }

        public ReplStoreTenderTypeResponse ReplicateStoreTenderTypes(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplStoreTenderType, ReplStoreTenderTypeResponse>(batchSize, lastKey, (response, batch) => response.StoreTenderTypes = batch);
        }

        public ReplStoreTenderTypeCurrencyResponse ReplicateStoreTenderTypeCurrency(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplStoreTenderTypeCurrency, ReplStoreTenderTypeCurrencyResponse>(batchSize, lastKey, (response, batch) => response.StoreTenderTypeCurrencies = batch);
        }

        public ReplSystemSettingsResponse ReplicateSystemSettings()
        {
            return Page<ReplSystemSettings, ReplSystemSettingsResponse>(int.MaxValue, string.Empty, (response, batch) => response.SystemSettings = batch);
        }

        public ReplTaxSetupResponse ReplicateTaxSetup(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplTaxSetup, ReplTaxSetupResponse>(batchSize, lastKey, (response, batch) => response.TaxSetups = batch);
        }

        public ReplTenderTypeResponse ReplicateTenderType(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplTenderType, ReplTenderTypeResponse>(batchSize, lastKey, (response, batch) => response.TenderTypes = batch);
        }

        public ReplTerminalResponse ReplicateTerminals(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplTerminal, ReplTerminalResponse>(batchSize, lastKey, (response, batch) => response.Terminals = batch);
        }

        public ReplUnitOfMeasureResponse ReplicateUnitOfMeasure(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplUnitOfMeasure, ReplUnitOfMeasureResponse>(batchSize, lastKey, (response, batch) => response.UnitOfMeasures = batch);
        }

        public ReplBarcodeMaskResponse ReplInvBarcodeMasks(string appId, string appType, string storeId, string terminalId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplBarcodeMask, ReplBarcodeMaskResponse>(batchSize, lastKey, (response, batch) => response.BarcodeMasks = batch);
        }

        public ReplBarcodeMaskSegmentResponse ReplInvBarcodeMaskSegments(string appId, string appType, string storeId, string terminalId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplBarcodeMaskSegment, ReplBarcodeMaskSegmentResponse>(batchSize, lastKey, (response, batch) => response.BarcodeMaskSegments = batch);
        }

        public ReplBarcodeResponse ReplicateBarcodes(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplBarcode, ReplBarcodeResponse>(batchSize, lastKey, (response, batch) => response.Barcodes = batch);
        }

        public ReplCurrencyResponse ReplicateCurrency(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplCurrency, ReplCurrencyResponse>(batchSize, lastKey, (response, batch) => response.Currencies = batch);
        }

        public ReplCurrencyExchRateResponse ReplicateCurrencyExchRate(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplCurrencyExchRate, ReplCurrencyExchRateResponse>(batchSize, lastKey, (response, batch) => response.CurrencyExchRates = batch);
        }

        public ReplDiscountResponse ReplicateDiscounts(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplDiscount, ReplDiscountResponse>(batchSize, lastKey, (response, batch) => response.Discounts = batch);
        }

        public ReplExtendedVariantValuesResponse ReplicateExtendedVariantValues(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplExtendedVariantValue, ReplExtendedVariantValuesResponse>(batchSize, lastKey, (response, batch) => response.ExtendedVariantValue = batch);
        }

        public ReplHierarchyResponse ReplicateHierarchy(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplHierarchy, ReplHierarchyResponse>(batchSize, lastKey, (response, batch) => response.Hierarchies = batch);
        }

        public ReplHierarchyNodeResponse ReplicateHierarchyNode(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplHierarchyNode, ReplHierarchyNodeResponse>(batchSize, lastKey, (response, batch) => response.Nodes = batch);
        }

        public ReplHierarchyLeafResponse ReplicateHierarchyLeaf(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            return Page<ReplHierarchyLeaf, ReplHierarchyLeafResponse>(batchSize, lastKey, (response, batch) => response.Leafs = batch);
        }

        /// <summary>
        /// The first batchSize records, ordered by Id, whose Id is greater than lastKey. A file
        /// that can't be read throws, as an unreachable service would.
        /// </summary>
        private static TResponse Page<TRecord, TResponse>(int batchSize, string lastKey, Action<TResponse, List<TRecord>> setBatch)
            where TRecord : ReplEntity
            where TResponse : ReplResponse, new()
        {
            string json = File.ReadAllText(Path.Combine(DataFolder, typeof(TRecord).Name + ".json"));
            List<TRecord> all = JsonSerializer.Deserialize<List<TRecord>>(json).OrderBy(r => r.Id, StringComparer.Ordinal).ToList();
            List<TRecord> after = all.Where(r => string.CompareOrdinal(r.Id, lastKey) > 0).ToList();
            List<TRecord> batch = after.Take(batchSize).ToList();

            TResponse response = new TResponse
            {
                RecordsRemaining = after.Count - batch.Count,
                LastKey = batch.Count > 0 ? batch[batch.Count - 1].Id : lastKey,
                MaxKey = all.Count > 0 ? all[all.Count - 1].Id : string.Empty
            };
            setBatch(response, batch);
            return response;
        }
    }
}
