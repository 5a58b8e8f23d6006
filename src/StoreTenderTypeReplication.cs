/*
 * Brings store tender-type records from the remote replication service into the local import
 * repository. Replicate pages through the data with a key pair: saved keys on delta runs, empty
 * keys on full runs. Each pass fetches one batch, wipes the table once if the run is full, stores
 * the rows and saves the new keys with the counts. ReplicateStoreTenderTypes and SaveToSql hold
 * the retry logic for the remote and local sides.
 */
using System;
using System.Collections.Generic;
using MelriVik.Omni.Domain.DataModel.Base.Replication;


namespace Infrastructure.Replication
{
    public class StoreTenderTypeReplication : BaseReplication
    {
        private MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.StoreTenderTypeImportRepository importRepository; // local db

        public StoreTenderTypeReplication()
            : base()
        {
            this.importRepository = new MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.StoreTenderTypeImportRepository();
        }

        public void Replicate(string appId, string appType, string storeId, bool fullReplication, int batchSize = 100)
        {
            string lastKey = string.Empty;
            string maxKey = string.Empty;
            int iteration = 0;
            int recordsRemaining = 0;
            int replicatedCount = 0;
            // Reset at the start so the total from an earlier run cannot leak into this one.
            TotalCount = 0;

            if (!fullReplication)
            {
                // Skipped on full runs, which must begin from empty keys.
                GetLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.StoreTenderType, ref lastKey, ref maxKey);
            }

            do
            {
                ReplStoreTenderTypeResponse result = this.ReplicateStoreTenderTypes(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                recordsRemaining = result.RecordsRemaining;
                lastKey = result.LastKey;
                // The reply's keys replace the local ones each pass, so the next request starts
                // after this batch.
                maxKey = result.MaxKey;
                replicatedCount += result.StoreTenderTypes.Count;

                if (iteration == 0)
                {
                    // Set once: 100 tender types plus 20 remaining gives a total of 120, reached
                    // in two passes.
                    TotalCount = recordsRemaining + replicatedCount; // first iteration
                }

                if (fullReplication)
                {
                    if (iteration == 0)
                    {
                        // A full run removes local rows only after the first batch is fetched, so
                        // a failed fetch keeps the old data.
                        DeleteAll();
                    }
                }

                SaveToSql(result.StoreTenderTypes);
                // Saving progress after the rows means a failed save records nothing for that
                // batch; the flag is true once zero records remain.
                SaveLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.StoreTenderType, fullReplication, lastKey, maxKey, replicatedCount, TotalCount, ThreadId, recordsRemaining == 0);
                iteration++;
            }
            while (recordsRemaining > 0 && iteration < 200); // jump out after ~20000 records if something is wrong with replication counter so it does not loop forever

        }

        private ReplStoreTenderTypeResponse ReplicateStoreTenderTypes(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository rep = new MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository();

            ReplStoreTenderTypeResponse response = null;
            // Up to retryCounter attempts with a fresh repository per batch; success breaks out
            // immediately.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = rep.ReplicateStoreTenderTypes(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                    break;
                }
                catch (Exception ex)
                {
                    // Failures before the last attempt are ignored so that the next attempt can
                    // run.
                    if (i == retryCounter)
                    {
                        throw ex;
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Retries only the local write, bounded by sqlRetryCounter.
        /// </summary>
        private void SaveToSql(List<ReplStoreTenderType> items)
        {
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    this.importRepository.Save(items);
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
