using SQLite;
using MelriVik.Omni.Domain.DataModel.Base.Replication;
using MelriVik.Omni.Domain.DataModel.Pos.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport;

namespace MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DB
{
    /// <summary>
    /// The app's local SQLite database: one table per replicated record type, keyed on its Id, and
    /// the replication status table.
    /// </summary>
    public static class DB
    {
        public static string DatabasePath { get; private set; } = "pos.db3";

        /// <summary>
        /// A non-empty databasePath names the database file; "" keeps the current one. Tables that
        /// already exist are kept with their rows.
        /// </summary>
        public static void CreateTables(string databasePath)
        {
            if (!string.IsNullOrEmpty(databasePath))
            {
                DatabasePath = databasePath;
            }

            using (SQLiteConnection connection = GetConnection())
            {
                connection.CreateTables(CreateFlags.ImplicitPK,
                    typeof(ReplStaff), typeof(ReplStaffStoreLink), typeof(ReplStore), typeof(ReplStoreTenderType),
                    typeof(ReplStoreTenderTypeCurrency), typeof(ReplSystemSettings), typeof(ReplTaxSetup), typeof(ReplTenderType),
                    typeof(ReplTerminal), typeof(ReplUnitOfMeasure), typeof(ReplBarcodeMask), typeof(ReplBarcodeMaskSegment),
                    typeof(ReplBarcode), typeof(ReplCurrencyExchRate), typeof(ReplCurrency), typeof(ReplDiscount),
                    typeof(ReplExtendedVariantValue), typeof(ReplHierarchy), typeof(ReplHierarchyNode), typeof(ReplHierarchyLeaf),
                    typeof(ReplicationStatus));
            }
        }

        public static SQLiteConnection GetConnection()
        {
            return new SQLiteConnection(DatabasePath);
        }
    }
}
