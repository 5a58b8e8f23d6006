/*
 * Copies terminal records from the remote replication service into the local import repository one
 * batch at a time. Replicate starts from the stored keys on a delta run and from empty keys on a
 * full run. It then loops: fetch through ReplicateTerminals, clear the table on the first pass of
 * a full run, save through SaveToSql and record progress with SaveLastKey. Both the fetch and the
 * save retry a fixed number of times before failing.
 */
using System;
using System.Collections.Generic;

namespace Infrastructure.Replication
{
    public class TerminalReplication : BaseReplication
    {
        private MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TerminalImportRepository importRepository; // local db

        public TerminalReplication()
            : base()
        {
            this.importRepository = new MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TerminalImportRepository();
        }

        public void Replicate(string appId, string appType, string storeId, bool fullReplication, int batchSize = 100)
        {
            string lastKey = string.Empty;
            string maxKey = string.Empty;
            int iteration = 0;
            int recordsRemaining = 0;
            int replicatedCount = 0;
            // Cleared here so that progress reported during this run reflects only this run's
            // first reply.
            TotalCount = 0;

            if (!fullReplication)
            {
                // Delta runs only; this supplies the keys for the first request.
                GetLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.Terminal, ref lastKey, ref maxKey);
            }

            do
            {
                MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplTerminalResponse result = ReplicateTerminals(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                recordsRemaining = result.RecordsRemaining;
                lastKey = result.LastKey;
                // The next request continues from whatever keys this reply returns.
                maxKey = result.MaxKey;
                replicatedCount += result.Terminals.Count;

                if (iteration == 0)
                {
                    // Set on the first pass only: 100 terminals received with 300 remaining gives
                    // 400, reached after four passes.
                    TotalCount = recordsRemaining + replicatedCount; // first iteration
                }

                if (fullReplication)
                {
                    if (iteration == 0)
                    {
                        // Old terminals are deleted only after new data has arrived, so a failing
                        // first fetch does not empty the table.
                        DeleteAll();
                    }
                }

                SaveToSql(result.Terminals);
                // Called after the rows are stored, so a failed save leaves the earlier recorded
                // keys untouched.
                SaveLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.Terminal, fullReplication, lastKey, maxKey, replicatedCount, TotalCount, ThreadId, recordsRemaining == 0);
                iteration++;
            }
            while (recordsRemaining > 0 && iteration < 200); // jump out after ~20000 records if something is wrong with replication counter so it does not loop forever

        }

        private MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplTerminalResponse ReplicateTerminals(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository rep = new MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository();

            MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplTerminalResponse response = null;
            // Repeats the request up to retryCounter times with a repository created for this
            // batch.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = rep.ReplicateTerminals(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                    break;
                }
                catch (Exception ex)
                {
                    // Until the last attempt, failures are dropped and the loop tries again; the
                    // final failure is rethrown.
                    if (i == retryCounter)
                    {
                        throw ex;
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Uses the same bounded retry for the local write, limited by sqlRetryCounter.
        /// </summary>
        private void SaveToSql(List<MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplTerminal> terminals)
        {
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(terminals);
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
