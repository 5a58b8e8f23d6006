/*
 * Brings the currency list from the replication service into local SQLite storage in pages.
 * Replicate pairs each fetched page with a store step and a status save through BaseReplication,
 * so the last saved key pair always matches the last stored page. Full runs clear the table before
 * the first page is written.
 */
using System;
using System.Collections.Generic;
using MelriVik.Omni.Domain.DataModel.Base.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport;
using MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DB;

namespace Infrastructure.Replication
{
    public class CurrencyReplication : BaseReplication
    {
        private CurrencyImportRepository importRepository;

        public CurrencyReplication()
        {
            importRepository = new CurrencyImportRepository();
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

            // Skipped for full runs, which send empty keys.
            if (!fullReplication)
                GetLastKey(TableName.Currency, ref lastKey, ref maxKey);

            do
            {
                // Each call sends the keys returned with the previous page, or the stored ones on
                // the first pass.
                var response = ReplicateCurrency(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                remainingRecords = response.RecordsRemaining;
                lastKey = response.LastKey;
                maxKey = response.MaxKey;
                totalProcessed += response.Currencies.Count;

                // For example, 100 received with 150 remaining gives TotalCount 250; later pages
                // add only to totalProcessed.
                if (counter == 0)
                    TotalCount = remainingRecords + totalProcessed;

                if (fullReplication && counter == 0)
                    DeleteAll();

                SaveToSql(response.Currencies);
                // This is written after the store step, so a failed save leaves the previous key
                // pair as the resume point.
                SaveLastKey(TableName.Currency, fullReplication, lastKey, maxKey, totalProcessed, TotalCount, ThreadId, remainingRecords == 0);

                // The counter drives the first-pass checks above and the 200-pass limit on the
                // loop.
                counter++;
            }
            while (remainingRecords > 0 && counter < 200);
        }

        private ReplCurrencyResponse ReplicateCurrency(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            ReplicationRepository repository = new ReplicationRepository();
            ReplCurrencyResponse response = null;
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = repository.ReplicateCurrency(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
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

        private void SaveToSql(List<ReplCurrency> currencies)
        {
            // Two attempts by default; the exception from the second attempt propagates out of
            // Replicate.
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(currencies);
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
