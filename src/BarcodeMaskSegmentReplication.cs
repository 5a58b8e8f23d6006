/*
 * Replicates barcode mask segments from the server into local SQLite in batches, with the same
 * fetch, store and record-progress cycle as the other replication classes. Keys saved under
 * TableName.BarcodeMaskSegment let a delta run continue where the previous one stopped. The
 * request includes a terminal id alongside the app and store ids.
 */
using System;
using System.Collections.Generic;
using MelriVik.Omni.Domain.DataModel.Base.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport;
using MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DB;

namespace Infrastructure.Replication
{
    public class BarcodeMaskSegmentReplication : BaseReplication
    {
        private BarcodeMaskSegmentImportRepository importRepository;

        public BarcodeMaskSegmentReplication()
        {
            importRepository = new BarcodeMaskSegmentImportRepository();
        }

        /// <summary>
        /// batchSize is passed to the server as the page size; the number of records actually
        /// returned is what drives totalProcessed.
        /// </summary>
        public void Replicate(string appId, string appType, string storeId, string terminalId, bool fullReplication, int batchSize = 100)
        {
            string lastKey = "";
            string maxKey = "";
            int counter = 0;
            int remainingRecords = 0;
            int totalProcessed = 0;

            //Reset
            TotalCount = 0;

            // Only delta runs read the stored key pair; a full run starts from empty keys and
            // rebuilds the table.
            if (!fullReplication)
                GetLastKey(TableName.BarcodeMaskSegment, ref lastKey, ref maxKey);

            do
            {
                var response = ReplicateBarcodeMaskSegments(appId, appType, storeId, terminalId, batchSize, fullReplication, lastKey, maxKey);
                remainingRecords = response.RecordsRemaining;
                lastKey = response.LastKey;
                maxKey = response.MaxKey;
                totalProcessed += response.BarcodeMaskSegments.Count;

                // TotalCount is fixed on the first pass: 40 received with 0 remaining gives 40,
                // and the loop then ends after that single pass.
                if (counter == 0)
                    TotalCount = remainingRecords + totalProcessed;

                // The table is cleared after the first batch is fetched but before it is saved, so
                // the clear does not remove the new rows.
                if (fullReplication && counter == 0)
                    DeleteAll();

                // If SaveToSql throws after both attempts, the status for this batch is not
                // written and the previously saved keys remain.
                SaveToSql(response.BarcodeMaskSegments);
                SaveLastKey(TableName.BarcodeMaskSegment, fullReplication, lastKey, maxKey, totalProcessed, TotalCount, ThreadId, remainingRecords == 0);

                counter++;
            }
            while (remainingRecords > 0 && counter < 200);
        }

        private ReplBarcodeMaskSegmentResponse ReplicateBarcodeMaskSegments(string appId, string appType, string storeId, string terminalId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            ReplicationRepository repository = new ReplicationRepository();
            ReplBarcodeMaskSegmentResponse response = null;
            // A new ReplicationRepository is created per call; each failed attempt except the last
            // is retried immediately, without delay.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = repository.ReplInvBarcodeMaskSegments(appId, appType, storeId, terminalId, batchSize, fullReplication, lastKey, maxKey);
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

        private void SaveToSql(List<ReplBarcodeMaskSegment> barcodeMaskSegments)
        {
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(barcodeMaskSegments);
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
