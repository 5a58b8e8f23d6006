/*
 * Keeps, in the local SQLite database, how far the replication of each table got, with one row per
 * table name. Save overwrites that row on every call, and GetLastKey reads its keys back so that a
 * later incremental run can continue after the last key. Each call opens and closes its own
 * connection from DB.GetConnection.
 */
using SQLite;

namespace MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport
{
    using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DB;

    /// <summary>
    /// The progress of the last replication of one table.
    /// </summary>
    public class ReplicationStatus
    {
        /// <summary>
        /// The table name is the primary key, so a second save for the same table overwrites the
        /// first row instead of adding a new one.
        /// </summary>
        [PrimaryKey]
        public string TableName { get; set; }
        public bool IsFullReplication { get; set; }
        public string LastKey { get; set; }
        public string MaxKey { get; set; }
        /// <summary>
        /// The tests expect RecordCount to count the records stored so far, for example 0 after a
        /// run that fetched nothing. TotalCount is the count the run expected, for example 2.
        /// </summary>
        public int RecordCount { get; set; }
        public int TotalCount { get; set; }
        public string ThreadId { get; set; }
        /// <summary>
        /// The tests expect this to be true after a run that fetched everything, and false after a
        /// run that stopped before it did.
        /// </summary>
        public bool IsFinal { get; set; }
    }

    /// <summary>
    /// Keeps one status row per table, replaced on each save.
    /// </summary>
    public class ReplicationStatusRepository
    {
        /// <summary>
        /// Sets both keys only when a status row for the table exists.
        /// </summary>
        public void GetLastKey(string tableName, ref string lastKey, ref string maxKey)
        {
            using (SQLiteConnection connection = DB.GetConnection())
            {
                // Find looks the row up by primary key and gives null when the table has never
                // been saved.
                ReplicationStatus status = connection.Find<ReplicationStatus>(tableName);
                // With no row, the ref arguments keep the caller's values, so callers must
                // initialise them first.
                if (status != null)
                {
                    lastKey = status.LastKey;
                    maxKey = status.MaxKey;
                }
            }
        }

        public void Save(string tableName, bool isFullReplication, string lastKey, string maxKey, int recordCount, int totalCount, string threadId, bool isFinal)
        {
            using (SQLiteConnection connection = DB.GetConnection())
            {
                // Replacing the row drops every earlier value for this table, including
                // IsFullReplication and ThreadId.
                connection.InsertOrReplace(new ReplicationStatus
                {
                    TableName = tableName,
                    IsFullReplication = isFullReplication,
                    LastKey = lastKey,
                    MaxKey = maxKey,
                    RecordCount = recordCount,
                    TotalCount = totalCount,
                    ThreadId = threadId,
                    IsFinal = isFinal
                });
            }
        }
    }
}
