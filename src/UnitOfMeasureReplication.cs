/*
 * Replicates unit of measure records from the remote replication service into the local import
 * repository. Replicate pages with a key pair, loaded from storage on delta runs and left empty on
 * full runs. It loops until the service reports zero remaining or 200 passes have run. Each pass
 * fetches a batch, clears the table once on a full run, stores the rows and records keys and
 * counts. ReplicateUnitOfMeasure and SaveToSql each retry their call before rethrowing.
 */
using System;
using System.Collections.Generic;
using MelriVik.Omni.Domain.DataModel.Base.Replication;


namespace Infrastructure.Replication
{
    public class UnitOfMeasureReplication : BaseReplication
    {
        private MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.UnitOfMeasureImportRepository importRepository; // local db

        public UnitOfMeasureReplication()
            : base()
        {
            this.importRepository = new MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.UnitOfMeasureImportRepository();
        }

        /// <summary>
        /// batchSize goes straight to the service; the 200-pass cap therefore allows about 200
        /// times that many records.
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
                // Skipped on full runs, which must start from empty keys.
                GetLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.UnitOfMeasure, ref lastKey, ref maxKey);
            }

            do
            {
                ReplUnitOfMeasureResponse result = ReplicateUnitOfMeasure(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                recordsRemaining = result.RecordsRemaining;
                lastKey = result.LastKey;
                // These keys replace the previous pair each pass and are also what SaveLastKey
                // records.
                maxKey = result.MaxKey;
                replicatedCount += result.UnitOfMeasures.Count;

                if (iteration == 0)
                {
                    // The first reply fixes the total: 100 units plus 150 remaining gives 250,
                    // matched by the running count after the third pass.
                    TotalCount = recordsRemaining + replicatedCount; // first iteration
                }

                if (fullReplication)
                {
                    if (iteration == 0)
                    {
                        // The wipe comes after the first successful fetch, so the old units
                        // survive a failed fetch.
                        DeleteAll();
                    }
                }

                SaveToSql(result.UnitOfMeasures);
                // Recording progress after the save keeps the stored keys from covering rows that
                // failed to save.
                SaveLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.UnitOfMeasure, fullReplication, lastKey, maxKey, replicatedCount, TotalCount, ThreadId, recordsRemaining == 0);
                iteration++;
            }
            while (recordsRemaining > 0 && iteration < 200); // jump out after ~20000 records if something is wrong with replication counter so it does not loop forever

        }

        private ReplUnitOfMeasureResponse ReplicateUnitOfMeasure(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository rep = new MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository();

            ReplUnitOfMeasureResponse response = null;
            // Tries the fetch up to retryCounter times with a new repository per batch and no
            // pause between attempts.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = rep.ReplicateUnitOfMeasure(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                    break;
                }
                catch (Exception ex)
                {
                    // Only the final attempt's exception escapes; earlier ones are swallowed.
                    if (i == retryCounter)
                    {
                        throw ex;
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Retries the local write up to sqlRetryCounter times and stops at the first success.
        /// </summary>
        private void SaveToSql(List<ReplUnitOfMeasure> unitOfMeasures)
        {
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(unitOfMeasures);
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
