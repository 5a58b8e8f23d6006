/*
 * Replicates currency exchange rates from the server into the local SQLite store, one page per
 * loop pass. The page loop, the retrying fetch and the retrying save work together, so each stored
 * page is followed by a status record holding the newest key pair, the running count and the
 * first-pass total.
 */
using System;
using System.Collections.Generic;
using MelriVik.Omni.Domain.DataModel.Base.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport;
using MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DB;

namespace Infrastructure.Replication
{
    public class CurrencyExchRateReplication : BaseReplication
    {
        private CurrencyExchRateImportRepository importRepository;

        public CurrencyExchRateReplication()
        {
            importRepository = new CurrencyExchRateImportRepository();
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

            // Delta mode loads the keys that a previous run saved under
            // TableName.CurrencyExchRate; full mode skips this, so both keys stay empty.
            if (!fullReplication)
                GetLastKey(TableName.CurrencyExchRate, ref lastKey, ref maxKey);

            do
            {
                // This may throw after three failed attempts, which ends Replicate and leaves the
                // pages already saved in place.
                var response = ReplicateCurrencyExchRate(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                remainingRecords = response.RecordsRemaining;
                lastKey = response.LastKey;
                maxKey = response.MaxKey;
                // Counts what actually came back, which can be fewer than batchSize on the last
                // page.
                totalProcessed += response.CurrencyExchRates.Count;

                // For example, a first page of 30 records with 0 remaining gives TotalCount 30,
                // and the loop exits after this pass.
                if (counter == 0)
                    TotalCount = remainingRecords + totalProcessed;

                // Runs once per full replication, on the first pass only; placing it before
                // SaveToSql keeps the first page from being deleted.
                if (fullReplication && counter == 0)
                    DeleteAll();

                SaveToSql(response.CurrencyExchRates);
                SaveLastKey(TableName.CurrencyExchRate, fullReplication, lastKey, maxKey, totalProcessed, TotalCount, ThreadId, remainingRecords == 0);

                counter++;
            }
            while (remainingRecords > 0 && counter < 200);
        }

        private ReplCurrencyExchRateResponse ReplicateCurrencyExchRate(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            ReplicationRepository repository = new ReplicationRepository();
            ReplCurrencyExchRateResponse response = null;
            // retryCounter from the base class (3) bounds the attempts; an earlier failure is
            // ignored and the request is repeated with the same keys.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = repository.ReplicateCurrencyExchRate(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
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

        private void SaveToSql(List<ReplCurrencyExchRate> currencyExchRates)
        {
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(currencyExchRates);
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
