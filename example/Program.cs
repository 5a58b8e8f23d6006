/*
 * Runs a replication for each of twenty tables, in a fixed order, into the local SQLite database
 * and prints what each stored. Main first points the service client at args[0] and creates the
 * tables in the database file args[1], so every replication after it reads from and writes to
 * those places. Run then calls one replication and reads back the status row that the replication
 * left under the table's name.
 */
using System;
using Infrastructure.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DB;
using MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication;

namespace Example
{
    /// <summary>
    /// Runs the 20 replications as the app does: args are the service's data folder, the database
    /// file and, optionally, "incremental".
    /// </summary>
    public static class Program
    {
        private const string AppId = "pos-example";
        private const string AppType = "POS";
        private const string StoreId = "S0001";
        private const string TerminalId = "P0001";

        public static void Main(string[] args)
        {
            // Both args[0] and args[1] are required: with fewer than two arguments this throws
            // IndexOutOfRangeException before anything runs.
            ReplicationRepository.DataFolder = args[0];
            DB.CreateTables(args[1]);
            // Only an exact, case-sensitive "incremental" as the third argument gives an
            // incremental run. No third argument, "Incremental" or any other text gives a full
            // run.
            bool full = !(args.Length > 2 && args[2] == "incremental");

            Run(TableName.Staff, new StaffReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
            Run(TableName.StaffStoreLink, new StaffStoreLinkReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
            Run(TableName.Store, new StoreReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
            Run(TableName.StoreTenderType, new StoreTenderTypeReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
            Run(TableName.StoreTenderTypeCurrency, new StoreTenderTypeCurrencyReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
            // System settings take no store, terminal or full flag; the tests expect them to
            // refresh the whole table on each run.
            Run(TableName.SystemSettings, new SystemSettingsReplication(), r => r.Replicate());
            Run(TableName.TaxSetup, new TaxSetupReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
            Run(TableName.TenderType, new TenderTypeReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
            Run(TableName.Terminal, new TerminalReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
            Run(TableName.UnitOfMeasure, new UnitOfMeasureReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
            // The barcode mask replications also take the terminal id.
            Run(TableName.BarcodeMask, new BarcodeMaskReplication(), r => r.Replicate(AppId, AppType, StoreId, TerminalId, full));
            Run(TableName.BarcodeMaskSegment, new BarcodeMaskSegmentReplication(), r => r.Replicate(AppId, AppType, StoreId, TerminalId, full));
            Run(TableName.Barcode, new BarcodeReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
            Run(TableName.CurrencyExchRate, new CurrencyExchRateReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
            Run(TableName.Currency, new CurrencyReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
            Run(TableName.Discount, new DiscountReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
            Run(TableName.ExtendedVariantValue, new ExtendedVariantValueReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
            Run(TableName.Hierarchy, new HierarchyReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
            Run(TableName.HierarchyNode, new HierarchyNodeReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
            // The status is read under HierarchyNodeLink, the key the tests expect
            // HierarchyNodeLeafReplication to save under. With any other key here, Run would print
            // empty keys.
            Run(TableName.HierarchyNodeLink, new HierarchyNodeLeafReplication(), r => r.Replicate(AppId, AppType, StoreId, full));
        }

        /// <summary>
        /// Run is generic so each lambda can call its type's own Replicate overload, while Run can
        /// still read TotalCount through BaseReplication.
        /// </summary>
        private static void Run<T>(TableName table, T replication, Action<T> replicate) where T : BaseReplication
        {
            replicate(replication);

            string lastKey = string.Empty;
            string maxKey = string.Empty;
            // GetLastKey leaves both keys as they are when no status row exists, so a table that
            // was never saved prints empty keys. table.ToString() gives the member name, such as
            // "Staff", which is the status row's key.
            new ReplicationStatusRepository().GetLastKey(table.ToString(), ref lastKey, ref maxKey);
            Console.WriteLine($"{table}: {replication.TotalCount} replicated, last key {lastKey}, max key {maxKey}");
        }
    }
}
