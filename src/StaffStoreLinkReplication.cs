/*
 * Copies staff-to-store link records from the remote replication service into the local import
 * repository, one batch per pass. On a delta run Replicate reads the saved keys for the link
 * table. Every pass then calls ReplicateStaffStoreLink, deletes all local links once if the run is
 * full, stores the batch and saves the new key pair with the running count. The loop ends when the
 * service reports nothing remaining or after 200 passes.
 */
using System;
using System.Collections.Generic;

namespace Infrastructure.Replication
{
    public class StaffStoreLinkReplication : BaseReplication
    {
        /// <summary>
        /// Created once in the constructor; SaveToSql and DeleteAll both write through this same
        /// instance.
        /// </summary>
        private MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.StaffStoreLinkImportRepository importRepository; // local db

        public StaffStoreLinkReplication()
            : base()
        {
            this.importRepository = new MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.StaffStoreLinkImportRepository();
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
                // The keys are filled by reference, so whatever the base class loads here becomes
                // the first request's keys.
                GetLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.StaffStoreLink, ref lastKey, ref maxKey);
            }

            do
            {
                MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplStaffStoreLinkResponse result = ReplicateStaffStoreLink(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                recordsRemaining = result.RecordsRemaining;
                lastKey = result.LastKey;
                maxKey = result.MaxKey;
                // The count grows by the list size each pass, so after batches of 100, 100 and 30
                // it reads 230.
                replicatedCount += result.StaffStoreLinks.Count;

                if (iteration == 0)
                {
                    // Only the first reply sets the total; for example, 100 links plus 130
                    // remaining gives 230, which matches the running count once the last batch
                    // lands.
                    TotalCount = recordsRemaining + replicatedCount; // first iteration
                }

                if (fullReplication)
                {
                    if (iteration == 0)
                    {
                        // Deleting after the first fetch means a network failure on that fetch
                        // cannot leave the table empty.
                        DeleteAll();
                    }
                }

                SaveToSql(result.StaffStoreLinks);
                // Progress is saved only after the batch is stored, so the recorded keys never
                // cover rows that failed to save.
                SaveLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.StaffStoreLink, fullReplication, lastKey, maxKey, replicatedCount, TotalCount, ThreadId, recordsRemaining == 0);
                iteration++;
            }
            while (recordsRemaining > 0 && iteration < 200); // jump out after ~20000 records if something is wrong with replication counter so it does not loop forever

        }

        private MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplStaffStoreLinkResponse ReplicateStaffStoreLink(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository rep = new MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository();

            MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplStaffStoreLinkResponse response = null;
            // The loop breaks on the first success; if retryCounter is 3, two swallowed failures
            // still allow a third try.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = rep.ReplicateStaffStoreLink(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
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
        /// Retries the local save up to sqlRetryCounter times, rethrowing only when the final
        /// attempt fails.
        /// </summary>
        private void SaveToSql(List<MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplStaffStoreLink> list)
        {
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(list);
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
