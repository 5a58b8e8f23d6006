/*
 * Copies staff records from the remote replication service into the local import repository in
 * batches. Replicate runs the loop. A delta run first resumes from the stored key pair. Each pass
 * then fetches one batch through ReplicateStaff, clears the table once if this is a full run,
 * writes the batch with SaveToSql and records progress with SaveLastKey. The remote call and the
 * local save each retry before rethrowing.
 */
using System;
using System.Collections.Generic;

namespace Infrastructure.Replication
{
    public class StaffReplication : BaseReplication
    {
        private MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.StaffImportRepository importRepository; // local db

        public StaffReplication()
            : base()
        {
            this.importRepository = new MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.StaffImportRepository();
        }

        public void Replicate(string appId, string appType, string storeId, bool fullReplication, int batchSize = 100)
        {
            string lastKey = string.Empty;
            string maxKey = string.Empty;
            int iteration = 0;
            int recordsRemaining = 0;
            int replicatedCount = 0;
            TotalCount = 0;

            // Only delta runs resume from stored keys; a full run starts with empty keys.
            if (!fullReplication)
            {
                GetLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.Staff, ref lastKey, ref maxKey);
            }

            do
            {
                MelriVik.Omni.Domain.DataModel.Base.Replication.ReplStaffResponse result = ReplicateStaff(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                recordsRemaining = result.RecordsRemaining;
                // Keys from this reply become the request keys for the next pass, which is what
                // moves paging forward.
                lastKey = result.LastKey;
                maxKey = result.MaxKey;
                replicatedCount += result.Staff.Count;

                // The total is fixed from the first reply: 100 staff received with 250 still
                // remaining gives 350, and later passes leave it unchanged.
                if (iteration == 0)
                {
                    TotalCount = recordsRemaining + replicatedCount; // first iteration
                }

                if (fullReplication)
                {
                    if (iteration == 0)
                    {
                        // The wipe follows the first successful fetch, so a failing remote call
                        // leaves the existing local rows in place.
                        DeleteAll();
                    }
                }

                SaveToSql(result.Staff);
                // This runs after the save, so a save that throws records no progress for its
                // batch; the last argument marks the final batch.
                SaveLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.Staff, fullReplication, lastKey, maxKey, replicatedCount, TotalCount, ThreadId, recordsRemaining == 0);
                iteration++;
            }
            while (recordsRemaining > 0 && iteration < 200); // jump out after ~20000 records if something is wrong with replication counter so it does not loop forever

        }

        /// <summary>
        /// Builds a new repository for each batch and tries up to retryCounter times, with no pause
        /// between attempts.
        /// </summary>
        private MelriVik.Omni.Domain.DataModel.Base.Replication.ReplStaffResponse ReplicateStaff(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository rep = new MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository();

            MelriVik.Omni.Domain.DataModel.Base.Replication.ReplStaffResponse response = null;
            for (int i = 1; i <= retryCounter; i++)
            {

                try
                {
                    response = rep.ReplicateStaff(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                    break;
                }
                catch (Exception ex)
                {
                    // Earlier failures are swallowed; only the exception from the final attempt,
                    // such as the third of three, escapes to Replicate.
                    if (i == retryCounter)
                    {
                        throw ex;
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Uses the same retry pattern as the remote call, but bounded by sqlRetryCounter.
        /// </summary>
        private void SaveToSql(List<MelriVik.Omni.Domain.DataModel.Base.Replication.ReplStaff> staff)
        {
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(staff);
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
