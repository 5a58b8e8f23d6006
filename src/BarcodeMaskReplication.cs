/*
 * Copies barcode mask records from the replication service into local SQLite storage, one batch
 * per pass. Replicate loops over batches: ReplicateBarcodeMasks fetches a batch, SaveToSql stores
 * it, and SaveLastKey records the new key pair so a later delta run resumes from it. Unlike most
 * of the replication classes, the request also carries a terminal id.
 */
using System;
using System.Collections.Generic;
using MelriVik.Omni.Domain.DataModel.Base.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport;
using MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DB;

namespace Infrastructure.Replication
{
    public class BarcodeMaskReplication : BaseReplication
    {
        private BarcodeMaskImportRepository importRepository;

        public BarcodeMaskReplication()
        {
            importRepository = new BarcodeMaskImportRepository();
        }

        public void Replicate(string appId, string appType, string storeId, string terminalId, bool fullReplication, int batchSize = 100)
        {
            string lastKey = "";
            string maxKey = "";
            int counter = 0;
            int remainingRecords = 0;
            int totalProcessed = 0;

            //Reset
            TotalCount = 0;

            if (!fullReplication)
                GetLastKey(TableName.BarcodeMask, ref lastKey, ref maxKey);

            do
            {
                var response = ReplicateBarcodeMasks(appId, appType, storeId, terminalId, batchSize, fullReplication, lastKey, maxKey);
                remainingRecords = response.RecordsRemaining;
                lastKey = response.LastKey;
                maxKey = response.MaxKey;
                totalProcessed += response.BarcodeMasks.Count;

                // Set only from the first response: 100 received plus RecordsRemaining 250 gives
                // TotalCount 350, which every later status save reports unchanged.
                if (counter == 0)
                    TotalCount = remainingRecords + totalProcessed;

                // Clearing waits until the first fetch has succeeded, so a failed first request
                // leaves the old rows in place.
                if (fullReplication && counter == 0)
                    DeleteAll();

                SaveToSql(response.BarcodeMasks);
                // Status is saved after each batch; isFinal is true only when nothing remains, and
                // recordCount is the running total rather than the batch size.
                SaveLastKey(TableName.BarcodeMask, fullReplication, lastKey, maxKey, totalProcessed, TotalCount, ThreadId, remainingRecords == 0);

                // The loop ends when the server reports no records left, or after 200 batches even
                // if some remain.
                counter++;
            }
            while (remainingRecords > 0 && counter < 200);
        }

        private ReplBarcodeMaskResponse ReplicateBarcodeMasks(string appId, string appType, string storeId, string terminalId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            ReplicationRepository repository = new ReplicationRepository();
            ReplBarcodeMaskResponse response = null;
            // Up to retryCounter attempts, 3 by default; exceptions from earlier attempts are
            // swallowed and only the last one is rethrown.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = repository.ReplInvBarcodeMasks(appId, appType, storeId, terminalId, batchSize, fullReplication, lastKey, maxKey);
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

        private void SaveToSql(List<ReplBarcodeMask> barcodeMasks)
        {
            // Same retry pattern, bounded by sqlRetryCounter, which allows 2 attempts by default.
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(barcodeMasks);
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
