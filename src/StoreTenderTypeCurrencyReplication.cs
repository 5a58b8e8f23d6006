/*
 * Fetches store tender-type currency records from the remote replication service and loads them
 * into the local import repository batch by batch. Replicate owns the loop. On a delta run it
 * starts from the key pair stored for this table, and on a full run it clears the table once the
 * first batch has arrived. Each pass passes the returned keys to the next request, saves the rows
 * with SaveToSql, then records keys and counts with SaveLastKey. Both the fetch and the save retry
 * a fixed number of times before their exception escapes.
 */
using System;
using System.Collections.Generic;

namespace Infrastructure.Replication
{
    public class StoreTenderTypeCurrencyReplication : BaseReplication
    {
        /// <summary>
        /// Shared by SaveToSql and DeleteAll; one instance lives for the lifetime of this object.
        /// </summary>
        private MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.StoreTenderTypeCurrencyImportRepository importRepository; // local db

        public StoreTenderTypeCurrencyReplication()
            : base()
        {
            this.importRepository = new MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.StoreTenderTypeCurrencyImportRepository();
        }

        /// <summary>
        /// The batchSize is forwarded to the service on every request; with 50 instead of 100, the
        /// 200-pass cap limits a run to about 10000 records.
        /// </summary>
        public void Replicate(string appId, string appType, string storeId, bool fullReplication, int batchSize = 100)
        {
            string lastKey = string.Empty;
            string maxKey = string.Empty;
            int iteration = 0;
            int recordsRemaining = 0;
            int replicatedCount = 0;
            TotalCount = 0;

            if (!fullReplication)
            {
                // Delta runs pick up where the stored keys leave off instead of starting from
                // empty keys.
                GetLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.StoreTenderTypeCurrency, ref lastKey, ref maxKey);
            }

            do
            {
                MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplStoreTenderTypeCurrencyResponse result = this.ReplicateStoreTenderTypeCurrency(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                recordsRemaining = result.RecordsRemaining;
                lastKey = result.LastKey;
                maxKey = result.MaxKey;
                // This running count is what SaveLastKey receives, alongside the fixed total.
                replicatedCount += result.StoreTenderTypeCurrencies.Count;

                if (iteration == 0)
                {
                    // For example, with batchSize 50 the first reply brings 50 rows and 120
                    // remaining, so the total is 170; the passes then reach 50, 100, 150 and 170.
                    TotalCount = recordsRemaining + replicatedCount; // first iteration
                }

                if (fullReplication)
                {
                    if (iteration == 0)
                    {
                        // Clearing after the first fetch keeps the old rows if that fetch throws.
                        DeleteAll();
                    }
                }

                SaveToSql(result.StoreTenderTypeCurrencies);
                // This call follows the save, so a failed save leaves the previous progress record
                // in place.
                SaveLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.StoreTenderTypeCurrency, fullReplication, lastKey, maxKey, replicatedCount, TotalCount, ThreadId, recordsRemaining == 0);
                iteration++;
            }
            while (recordsRemaining > 0 && iteration < 200); // jump out after ~20000 records if something is wrong with replication counter so it does not loop forever

        }

        private MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplStoreTenderTypeCurrencyResponse ReplicateStoreTenderTypeCurrency(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository rep = new MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository();

            MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplStoreTenderTypeCurrencyResponse response = null;
            // Sends the request up to retryCounter times through a repository created for this
            // batch alone.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = rep.ReplicateStoreTenderTypeCurrency(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                    break;
                }
                catch (Exception ex)
                {
                    if (i == retryCounter)
                    {
                        throw ex;
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// If every one of the sqlRetryCounter attempts throws, the last exception reaches
        /// Replicate and the loop stops.
        /// </summary>
        private void SaveToSql(List<MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplStoreTenderTypeCurrency> items)
        {
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(items);
                    break;
                }
                catch (Exception ex)
                {
                    if (i == sqlRetryCounter)
                        throw ex;
                }
            }
        }

        private void DeleteAll()
        {
            this.importRepository.DeleteAll();
        }
    }
}
