/*
 * Downloads barcode records in pages from the replication service and saves them to the local
 * SQLite barcode table. Progress keys and counts are stored through BaseReplication after every
 * page, which lets delta runs resume. A full run empties the table once, before it stores the
 * first page.
 */
using System;
using System.Collections.Generic;
using MelriVik.Omni.Domain.DataModel.Base.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport;
using MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication;

namespace Infrastructure.Replication
{
    public class BarcodeReplication : BaseReplication
    {
        private BarcodeImportRepository importRepository;

        public BarcodeReplication()
        {
            importRepository = new BarcodeImportRepository();
        }

        /// <summary>
        /// There is no terminal id here: the request is scoped only by app id, app type and store
        /// id.
        /// </summary>
        public void Replicate(string appId, string appType, string storeId, bool fullReplication, int batchSize = 100)
        {
            string lastKey = "";
            string maxKey = "";
            int counter = 0;
            int remainingRecords = 0;
            int totalProcessed = 0;

            //Reset
            TotalCount = 0;

            if (!fullReplication)
                GetLastKey(TableName.Barcode, ref lastKey, ref maxKey);

            do
            {
                // The lastKey and maxKey from each response are fed into the next request, so each
                // page follows on from the one before.
                var response = ReplicateBarcodes(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                remainingRecords = response.RecordsRemaining;
                lastKey = response.LastKey;
                maxKey = response.MaxKey;
                totalProcessed += response.Barcodes.Count;

                // With batchSize 100 and 900 remaining after the first page, TotalCount becomes
                // 1000 and keeps that value for the rest of the run.
                if (counter == 0)
                    TotalCount = remainingRecords + totalProcessed;

                if (fullReplication && counter == 0)
                    DeleteAll();

                SaveToSql(response.Barcodes);
                // recordCount grows with each page (100, 200, 300 and so on) while totalCount
                // keeps its first value; isFinal becomes true once RecordsRemaining is 0.
                SaveLastKey(TableName.Barcode, fullReplication, lastKey, maxKey, totalProcessed, TotalCount, ThreadId, remainingRecords == 0);

                // The 200-pass cap limits one call to at most 200 pages; any records still
                // remaining after that are not fetched in this call.
                counter++;
            }
            while (remainingRecords > 0 && counter < 200);
        }

        private ReplBarcodeResponse ReplicateBarcodes(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            ReplicationRepository repository = new ReplicationRepository();
            ReplBarcodeResponse response = null;
            // Exceptions from attempts before the last are discarded; the last one propagates to
            // Replicate and ends its loop.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = repository.ReplicateBarcodes(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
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

        private void SaveToSql(List<ReplBarcode> barcodes)
        {
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(barcodes);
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
