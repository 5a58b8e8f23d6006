/*
 * Replicates hierarchy leaf records from the server into local SQLite in pages, using the same
 * fetch, store and status-save loop as the other replication classes. Progress keys are read and
 * saved under TableName.HierarchyNodeLink, so that is the status entry a delta run resumes from.
 */
using System;
using System.Collections.Generic;
using MelriVik.Omni.Domain.DataModel.Base.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport;
using MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication;
using Infrastructure.Data.SQLite.DataImport;

namespace Infrastructure.Replication
{
    public class HierarchyNodeLeafReplication : BaseReplication
    {
        private HierarchyNodeLeafImportRepository importRepository;

        public HierarchyNodeLeafReplication()
        {
            importRepository = new HierarchyNodeLeafImportRepository();
        }

        public void Replicate(string appId, string appType, string storeId, bool fullReplication, int batchSize = 100)
        {
            string lastKey = "";
            string maxKey = "";
            int counter = 0;
            int remainingRecords = 0;
            int totalProcessed = 0;

            //Reset
            TotalCount = 0;

            // The key lookup uses TableName.HierarchyNodeLink, the same entry the SaveLastKey call
            // writes.
            if (!fullReplication)
                GetLastKey(TableName.HierarchyNodeLink, ref lastKey, ref maxKey);

            do
            {
                // The first request of a delta run uses the stored keys; later requests use the
                // keys from the preceding response.
                var response = ReplicateHierarchyLeaf(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                remainingRecords = response.RecordsRemaining;
                lastKey = response.LastKey;
                maxKey = response.MaxKey;
                // Leafs is the list returned for this page; its Count may be below batchSize on
                // the final page.
                totalProcessed += response.Leafs.Count;

                // For example, 100 leafs with 300 remaining gives TotalCount 400 for this run.
                if (counter == 0)
                    TotalCount = remainingRecords + totalProcessed;

                // In full mode the old leafs are removed once, between the first fetch and the
                // first save.
                if (fullReplication && counter == 0)
                    DeleteAll();

                SaveToSql(response.Leafs);
                SaveLastKey(TableName.HierarchyNodeLink, fullReplication, lastKey, maxKey, totalProcessed, TotalCount, ThreadId, remainingRecords == 0);

                counter++;
            }
            while (remainingRecords > 0 && counter < 200);
        }

        private ReplHierarchyLeafResponse ReplicateHierarchyLeaf(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            ReplicationRepository repository = new ReplicationRepository();
            ReplHierarchyLeafResponse response = null;
            // A new repository is created on each call; it tries up to three times before the
            // exception reaches Replicate.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = repository.ReplicateHierarchyLeaf(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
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

        private void SaveToSql(List<ReplHierarchyLeaf> leafs)
        {
            // Up to two insert attempts are made with the same list.
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(leafs);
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
