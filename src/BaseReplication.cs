/*
 * Holds the state and status bookkeeping shared by every replication class: a per-instance
 * ThreadId, the TotalCount progress figure, the retry limits, and access to the replication status
 * store, which is keyed by table name.
 */
using System;
using MelriVik.Omni.Domain.DataModel.Base.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DB;

namespace Infrastructure.Replication
{
    public abstract class BaseReplication
    {
        public string ThreadId { get; set; }
        public int TotalCount { get; set; }
        protected int retryCounter;
        protected int sqlRetryCounter;

        private ReplicationStatusRepository replicationStatusRepository;

        public BaseReplication()
        {
            // This runs before any subclass constructor body, so the tables exist before the
            // import repositories are created.
            DB.CreateTables("");

            // A fresh GUID is created per instance and passed to every status save this instance
            // makes.
            ThreadId = Guid.NewGuid().ToString();
            TotalCount = 0;
            retryCounter = 3;
            sqlRetryCounter = 2;
            replicationStatusRepository = new ReplicationStatusRepository();
        }

        protected void GetLastKey(TableName tableName, ref string lastKey, ref string maxKey)
        {
            // Fills lastKey and maxKey by ref from the status stored under the enum value's name.
            replicationStatusRepository.GetLastKey(tableName.ToString(), ref lastKey, ref maxKey);
        }

        protected void SaveLastKey(TableName tableName, bool isFullReplication, string lastKey, string maxKey, int recordCount, int totalCount, string threadId, bool isFinal)
        {
            replicationStatusRepository.Save(tableName.ToString(), isFullReplication, lastKey, maxKey, recordCount, totalCount, threadId, isFinal);
        }
    }
}
