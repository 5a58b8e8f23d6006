/*
 * Mirrors discount records from the replication service into local SQLite, page by page. Replicate
 * alternates between ReplicateDiscounts, which retries the remote call, and SaveToSql, which
 * retries the insert. It then writes progress under TableName.Discount through BaseReplication so
 * that delta runs can resume.
 */
using System;
using System.Collections.Generic;
using MelriVik.Omni.Domain.DataModel.Base.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport;
using MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DB;

namespace Infrastructure.Replication
{
    public class DiscountReplication : BaseReplication
    {
        private DiscountsImportRepository importRepository;

        public DiscountReplication()
        {
            importRepository = new DiscountsImportRepository();
        }

        /// <summary>
        /// TotalCount is reset on entry, so a reused instance reports only the current run.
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

            // Delta runs continue from the stored lastKey and maxKey; full runs begin with both
            // empty.
            if (!fullReplication)
                GetLastKey(TableName.Discount, ref lastKey, ref maxKey);

            do
            {
                var response = ReplicateDiscounts(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                remainingRecords = response.RecordsRemaining;
                lastKey = response.LastKey;
                maxKey = response.MaxKey;
                totalProcessed += response.Discounts.Count;

                // Computed once: 100 received with 50 remaining gives 150, even if later pages
                // report a different remaining count.
                if (counter == 0)
                    TotalCount = remainingRecords + totalProcessed;

                // Full mode clears the local discounts only after the first response arrives, so
                // they are kept if that first request fails.
                if (fullReplication && counter == 0)
                    DeleteAll();

                SaveToSql(response.Discounts);
                // isFinal becomes true only on the pass where RecordsRemaining is 0; if the
                // 200-pass cap ends the loop first, the last status has isFinal false.
                SaveLastKey(TableName.Discount, fullReplication, lastKey, maxKey, totalProcessed, TotalCount, ThreadId, remainingRecords == 0);

                counter++;
            }
            while (remainingRecords > 0 && counter < 200);
        }

        private ReplDiscountResponse ReplicateDiscounts(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            ReplicationRepository repository = new ReplicationRepository();
            ReplDiscountResponse response = null;
            // Three attempts by default; each attempt reuses the same repository instance and the
            // same arguments.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = repository.ReplicateDiscounts(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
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

        private void SaveToSql(List<ReplDiscount> discounts)
        {
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(discounts);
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
