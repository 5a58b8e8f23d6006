/*
 * Pulls tender type records from the remote replication service into the local import repository
 * in batches. Replicate keeps the paging keys, the running count and the loop counter as locals.
 * Only TotalCount is written to inherited state, and it is set from the first reply. Each pass
 * fetches, clears the table once on a full run, saves the rows and then calls SaveLastKey with the
 * keys and counts. Both sides of the transfer retry before rethrowing.
 */
using System;
using System.Collections.Generic;

namespace Infrastructure.Replication
{
    public class TenderTypeReplication : BaseReplication
    {
        /// <summary>
        /// Created in the constructor and used by both SaveToSql and DeleteAll.
        /// </summary>
        private MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TenderTypeImportRepository importRepository; // local db

        public TenderTypeReplication()
            : base()
        {
            this.importRepository = new MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TenderTypeImportRepository();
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
                // Delta runs continue from the stored key pair; full runs begin from the empty
                // keys above.
                GetLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.TenderType, ref lastKey, ref maxKey);
            }

            do
            {
                MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplTenderTypeResponse result = ReplicateTenderType(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                recordsRemaining = result.RecordsRemaining;
                lastKey = result.LastKey;
                // The returned keys drive the next request, so a reply that keeps the same keys
                // would fetch the same batch again until the pass cap.
                maxKey = result.MaxKey;
                replicatedCount += result.TenderTypes.Count;

                if (iteration == 0)
                {
                    // Example: 100 tender types in the first reply with 5 remaining gives 105, and
                    // the second pass brings the running count to 105.
                    TotalCount = recordsRemaining + replicatedCount; // first iteration
                }

                if (fullReplication)
                {
                    if (iteration == 0)
                    {
                        // Clearing the table only after the first fetch has succeeded keeps the
                        // old data if that fetch fails.
                        DeleteAll();
                    }
                }

                SaveToSql(result.TenderTypes);
                // The keys and counts are recorded after the rows are stored, and the last flag
                // marks the final batch.
                SaveLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.TenderType, fullReplication, lastKey, maxKey, replicatedCount, TotalCount, ThreadId, recordsRemaining == 0);
                iteration++;
            }
            while (recordsRemaining > 0 && iteration < 200); // jump out after ~20000 records if something is wrong with replication counter so it does not loop forever

        }

        private MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplTenderTypeResponse ReplicateTenderType(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository rep = new MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository();

            MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplTenderTypeResponse response = null;
            // Attempts the fetch at most retryCounter times, leaving the loop as soon as one
            // succeeds.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = rep.ReplicateTenderType(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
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
        /// Retries the local save up to sqlRetryCounter times; the exception from the last try is
        /// rethrown.
        /// </summary>
        private void SaveToSql(List<MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplTenderType> tenderTypes)
        {
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    this.importRepository.Save(tenderTypes);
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
