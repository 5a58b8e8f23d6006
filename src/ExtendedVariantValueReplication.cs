/*
 * Fetches extended variant values from the replication service in pages and inserts them into
 * local SQLite storage. Each pass of Replicate fetches with retries, stores with retries, then
 * saves the key pair and counts under TableName.ExtendedVariantValue. Those saved keys are what a
 * later delta run reads back in order to continue.
 */
using System;
using System.Collections.Generic;
using MelriVik.Omni.Domain.DataModel.Base.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport;
using MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication;

namespace Infrastructure.Replication
{
    public class ExtendedVariantValueReplication : BaseReplication
    {
        private ExtendedVariantValueImportRepository importRepository;

        public ExtendedVariantValueReplication()
        {
            importRepository = new ExtendedVariantValueImportRepository();
        }

        public void Replicate(string appId, string appType, string storeId, bool fullReplication, int batchSize = 100)
        {
            string lastKey = "";
            string maxKey = "";
            int counter = 0;
            int remainingRecords = 0;
            int totalProcessed = 0;

            //Reset
            TotalCount = 0;

            // Full runs skip reading the stored keys and start from empty ones.
            if (!fullReplication)
                GetLastKey(TableName.ExtendedVariantValue, ref lastKey, ref maxKey);

            do
            {
                var response = ReplicateExtendedVariantValues(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                remainingRecords = response.RecordsRemaining;
                lastKey = response.LastKey;
                maxKey = response.MaxKey;
                // The response list is read from ExtendedVariantValue; its Count adds to the
                // running total, so pages of 100, 100 and 37 give 237.
                totalProcessed += response.ExtendedVariantValue.Count;

                // On the first pass, the server's remaining count plus this page gives the run
                // total that every status save reports.
                if (counter == 0)
                    TotalCount = remainingRecords + totalProcessed;

                // First pass only, and after the fetch, so the table is never emptied without a
                // page ready to store.
                if (fullReplication && counter == 0)
                    DeleteAll();

                SaveToSql(response.ExtendedVariantValue);
                SaveLastKey(TableName.ExtendedVariantValue, fullReplication, lastKey, maxKey, totalProcessed, TotalCount, ThreadId, remainingRecords == 0);

                // The loop ends on zero remaining or after 200 passes.
                counter++;
            }
            while (remainingRecords > 0 && counter < 200);
        }

        private ReplExtendedVariantValuesResponse ReplicateExtendedVariantValues(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            ReplicationRepository repository = new ReplicationRepository();
            ReplExtendedVariantValuesResponse response = null;
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = repository.ReplicateExtendedVariantValues(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                    break;
                }
                catch (Exception x)
                {
                    if (i == retryCounter)
                        throw x;
                }
            }

            return response;
        }

        private void SaveToSql(List<ReplExtendedVariantValue> extendedVariantValues)
        {
            // Attempts the insert up to sqlRetryCounter times (2 by default); only the final
            // failure is rethrown.
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(extendedVariantValues);
                    break;
                }
                catch (Exception x)
                {
                    if (i == sqlRetryCounter)
                        throw x;
                }
            }
        }

        private void DeleteAll()
        {
            importRepository.DeleteAll();
        }
    }
}
