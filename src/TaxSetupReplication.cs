/*
 * Replicates tax setup records from the remote replication service into the local import
 * repository. Replicate loads the stored keys for delta runs and then loops. Each pass fetches a
 * batch through ReplicateTaxSetup, clears the local table on the first pass of a full run, writes
 * the rows and saves the updated keys and counts. The loop stops when the service reports nothing
 * remaining, or after 200 passes. Remote and local calls are each retried a fixed number of times.
 */
using System;
using System.Collections.Generic;
using MelriVik.Omni.Domain.DataModel.Base.Replication;


namespace Infrastructure.Replication
{
    public class TaxSetupReplication : BaseReplication
    {
        private MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TaxSetupImportRepository importRepository; // local db

        public TaxSetupReplication()
            : base()
        {
            this.importRepository = new MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TaxSetupImportRepository();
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
                // Fills both keys by reference; full runs skip this and send empty keys.
                GetLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.TaxSetup, ref lastKey, ref maxKey);
            }

            do
            {
                ReplTaxSetupResponse result = ReplicateTaxSetup(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                recordsRemaining = result.RecordsRemaining;
                lastKey = result.LastKey;
                // Each pass hands the service the keys it just returned, so batches follow one
                // another without overlap on this side.
                maxKey = result.MaxKey;
                replicatedCount += result.TaxSetups.Count;

                if (iteration == 0)
                {
                    // The first reply fixes the total: 60 tax setups with 0 remaining gives 60 and
                    // ends the loop after one pass.
                    TotalCount = recordsRemaining + replicatedCount; // first iteration
                }

                if (fullReplication)
                {
                    if (iteration == 0)
                    {
                        // Deletion waits for the first batch, so an unreachable service does not
                        // leave the table empty.
                        DeleteAll();
                    }
                }

                SaveToSql(result.TaxSetups);
                // Runs only if the save succeeded, so recorded progress never goes past the rows
                // stored locally.
                SaveLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.TaxSetup, fullReplication, lastKey, maxKey, replicatedCount, TotalCount, ThreadId, recordsRemaining == 0);
                iteration++;
            }
            while (recordsRemaining > 0 && iteration < 200); // jump out after ~20000 records if something is wrong with replication counter so it does not loop forever

        }

        private ReplTaxSetupResponse ReplicateTaxSetup(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository rep = new MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository();

            ReplTaxSetupResponse response = null;
            // A new repository is made for each batch, and the request is tried at most
            // retryCounter times.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = rep.ReplicateTaxSetup(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                    break;
                }
                catch (Exception ex)
                {
                    // All attempts before the last swallow their exception; the last one rethrows
                    // it to the caller.
                    if (i == retryCounter)
                    {
                        throw ex;
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Applies the same bounded retry to the local write, using sqlRetryCounter.
        /// </summary>
        private void SaveToSql(List<ReplTaxSetup> taxSetups)
        {
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(taxSetups);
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
