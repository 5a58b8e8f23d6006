/*
 * Replicates hierarchy definitions from the server into local SQLite in pages. Each pass of
 * Replicate calls ReplicateHierarchies for a page, clears the table first on a full run's initial
 * pass, stores the page and writes progress under TableName.Hierarchy. The loop stops when the
 * server reports no records left, or after 200 passes.
 */
using System;
using System.Collections.Generic;
using MelriVik.Omni.Domain.DataModel.Base.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport;
using MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication;
using Infrastructure.Data.SQLite.DataImport;

namespace Infrastructure.Replication
{
    public class HierarchyReplication : BaseReplication
    {
        private HierarchyImportRepository importRepository;

        public HierarchyReplication()
        {
            importRepository = new HierarchyImportRepository();
        }

        /// <summary>
        /// fullReplication decides both the starting keys and whether the existing rows are
        /// cleared.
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
                GetLastKey(TableName.Hierarchy, ref lastKey, ref maxKey);

            do
            {
                var response = ReplicateHierarchies(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                remainingRecords = response.RecordsRemaining;
                lastKey = response.LastKey;
                maxKey = response.MaxKey;
                // This is a running total across pages: 100, then 200, then 250 for a final page
                // of 50.
                totalProcessed += response.Hierarchies.Count;

                // TotalCount comes from the first response only; for example, 100 plus 150
                // remaining gives 250.
                if (counter == 0)
                    TotalCount = remainingRecords + totalProcessed;

                if (fullReplication && counter == 0)
                    DeleteAll();

                SaveToSql(response.Hierarchies);
                // isFinal is true only when RecordsRemaining is 0 in this response.
                SaveLastKey(TableName.Hierarchy, fullReplication, lastKey, maxKey, totalProcessed, TotalCount, ThreadId, remainingRecords == 0);

                counter++;
            }
            while (remainingRecords > 0 && counter < 200);
        }

        private ReplHierarchyResponse ReplicateHierarchies(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            ReplicationRepository repository = new ReplicationRepository();
            ReplHierarchyResponse response = null;
            // Up to three attempts by default; the last exception propagates and stops the page
            // loop, with the earlier pages already stored.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = repository.ReplicateHierarchy(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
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

        private void SaveToSql(List<ReplHierarchy> hierarchies)
        {
            // Two insert attempts by default before the exception is rethrown.
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(hierarchies);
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
            // Delegates to the import repository; it is called only on the first pass of a full
            // run.
            importRepository.DeleteAll();
        }
    }
}
