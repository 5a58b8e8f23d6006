/*
 * Replicates store records from the remote service into the local store table in batches.
 * Replicate resumes from the stored keys unless a full run is asked for. It then repeats fetch,
 * optional one-time wipe, save and progress record until the service reports zero records left or
 * 200 passes have run. ReplicateStores and SaveToSql each wrap one call in a retry loop that
 * rethrows only on its last attempt.
 */
using System;
using System.Collections.Generic;
using MelriVik.Omni.Domain.DataModel.Base.Replication;


namespace Infrastructure.Replication
{
    public class StoreReplication : BaseReplication
    {
        private MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.StoreImportRepository importRepository; // local db

        public StoreReplication()
            : base()
        {
            this.importRepository = new MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.StoreImportRepository();
        }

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
                // Delta runs only; a full run keeps the empty keys set above.
                GetLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.Store, ref lastKey, ref maxKey);
            }

            do
            {
                ReplStoreResponse result = ReplicateStores(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                recordsRemaining = result.RecordsRemaining;
                // The next request continues from the keys this reply returns, not from anything
                // computed locally.
                lastKey = result.LastKey;
                maxKey = result.MaxKey;
                replicatedCount += result.Stores.Count;

                if (iteration == 0)
                {
                    // With a batch of 40 stores and 0 remaining, the total is 40 and the loop ends
                    // after this single pass.
                    TotalCount = recordsRemaining + replicatedCount; // first iteration
                }

                if (fullReplication)
                {
                    if (iteration == 0)
                    {
                        // This is reached only on the first pass of a full run, after that batch
                        // has arrived and before it is saved.
                        DeleteAll();
                    }
                }

                SaveToSql(result.Stores);
                // The final argument is true only when the service reports no records left,
                // marking this as the closing batch.
                SaveLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.Store, fullReplication, lastKey, maxKey, replicatedCount, TotalCount, ThreadId, recordsRemaining == 0);
                iteration++;
            }
            while (recordsRemaining > 0 && iteration < 200); // jump out after ~20000 records if something is wrong with replication counter so it does not loop forever

        }

        private ReplStoreResponse ReplicateStores(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository rep = new MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository();

            ReplStoreResponse response = null;
            // Each attempt calls the service again with the same arguments; no delay is taken
            // between attempts.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = rep.ReplicateStores(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                    break;
                }
                catch (Exception ex)
                {
                    // On every attempt but the last, the exception is dropped and the loop tries
                    // again.
                    if (i == retryCounter)
                    {
                        throw ex;
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Stops retrying as soon as Save returns, or rethrows after sqlRetryCounter failed
        /// attempts.
        /// </summary>
        private void SaveToSql(List<ReplStore> stores)
        {
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(stores);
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
