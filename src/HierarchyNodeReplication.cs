/*
 * Loads hierarchy nodes from the replication service into local SQLite storage one page at a time.
 * Replicate chains the pages by feeding each response's lastKey and maxKey into the next request.
 * After each page it saves those keys and the counts through BaseReplication, which gives delta
 * runs a resume point under TableName.HierarchyNode.
 */
using System;
using System.Collections.Generic;
using MelriVik.Omni.Domain.DataModel.Base.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport;
using MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication;
using Infrastructure.Data.SQLite.DataImport;

namespace Infrastructure.Replication
{
    public class HierarchyNodeReplication : BaseReplication
    {
        private HierarchyNodeImportRepository importRepository;

        public HierarchyNodeReplication()
        {
            importRepository = new HierarchyNodeImportRepository();
        }

        /// <summary>
        /// The default page size is 100 records; the server's RecordsRemaining, not the page size,
        /// decides whether another pass follows.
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
                GetLastKey(TableName.HierarchyNode, ref lastKey, ref maxKey);

            do
            {
                var response = ReplicateHierarchyNode(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
                remainingRecords = response.RecordsRemaining;
                lastKey = response.LastKey;                
                maxKey = response.MaxKey;
                totalProcessed += response.Nodes.Count;

                // For example, a first page of 100 with 20 remaining gives TotalCount 120; a
                // second page of 20 then ends the loop.
                if (counter == 0)
                    TotalCount = remainingRecords + totalProcessed;

                // Skipped entirely in delta mode, where the existing rows are not cleared.
                if (fullReplication && counter == 0)
                    DeleteAll();

                SaveToSql(response.Nodes);
                // Saved after each page, so if a later page fails, the keys of the last stored
                // page remain for the next delta run.
                SaveLastKey(TableName.HierarchyNode, fullReplication, lastKey, maxKey, totalProcessed, TotalCount, ThreadId, remainingRecords == 0);

                counter++;
            }
            while (remainingRecords > 0 && counter < 200);
        }

        private ReplHierarchyNodeResponse ReplicateHierarchyNode(string appId, string appType, string storeId, int batchSize, bool fullReplication, string lastKey, string maxKey)
        {
            ReplicationRepository repository = new ReplicationRepository();
            ReplHierarchyNodeResponse response = null;
            // Failed attempts before the last are ignored and repeated at once with the same keys.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = repository.ReplicateHierarchyNode(appId, appType, storeId, batchSize, fullReplication, lastKey, maxKey);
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

        private void SaveToSql(List<ReplHierarchyNode> nodes)
        {
            // sqlRetryCounter limits the inserts to two attempts by default.
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(nodes);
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
