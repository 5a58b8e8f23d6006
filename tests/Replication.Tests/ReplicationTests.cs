/*
 * Checks the replications end to end against the file-backed service and a new SQLite file for
 * each test. xUnit builds a new class instance for each test, and each instance makes its own
 * temporary folder and points both the service data folder and the database there. A test writes
 * JSON files of Ids with WriteRecords, runs a replication, and then inspects the table with Rows
 * and the status row with Status. Parallel runs are off because those folder and path settings are
 * static and would clash between tests. Dispose deletes the folder, the database with it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Infrastructure.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DB;
using MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication;
using SQLite;
using Xunit;

// The service's data folder and the database file are static settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Replication.Tests
{
    public class ReplicationTests : IDisposable
    {
        private const string AppId = "app";
        private const string AppType = "POS";
        private const string StoreId = "S1";
        private const string TerminalId = "P1";

        /// <summary>
        /// A new folder for each test, since each test gets its own instance.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public ReplicationTests()
        {
            // Both settings must be set before a replication runs, because it reads the data
            // folder and opens connections on the current database path.
            ReplicationRepository.DataFolder = folder;
            DB.CreateTables(Path.Combine(folder, "pos.db3"));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Pairs every TableName member with the record type whose JSON file and SQLite table it
        /// uses. HierarchyNodeLink is the only member that maps to a differently named type,
        /// ReplHierarchyLeaf.
        /// </summary>
        [Theory]
        [InlineData(TableName.Staff, "ReplStaff")]
        [InlineData(TableName.StaffStoreLink, "ReplStaffStoreLink")]
        [InlineData(TableName.Store, "ReplStore")]
        [InlineData(TableName.StoreTenderType, "ReplStoreTenderType")]
        [InlineData(TableName.StoreTenderTypeCurrency, "ReplStoreTenderTypeCurrency")]
        [InlineData(TableName.SystemSettings, "ReplSystemSettings")]
        [InlineData(TableName.TaxSetup, "ReplTaxSetup")]
        [InlineData(TableName.TenderType, "ReplTenderType")]
        [InlineData(TableName.Terminal, "ReplTerminal")]
        [InlineData(TableName.UnitOfMeasure, "ReplUnitOfMeasure")]
        [InlineData(TableName.BarcodeMask, "ReplBarcodeMask")]
        [InlineData(TableName.BarcodeMaskSegment, "ReplBarcodeMaskSegment")]
        [InlineData(TableName.Barcode, "ReplBarcode")]
        [InlineData(TableName.CurrencyExchRate, "ReplCurrencyExchRate")]
        [InlineData(TableName.Currency, "ReplCurrency")]
        [InlineData(TableName.Discount, "ReplDiscount")]
        [InlineData(TableName.ExtendedVariantValue, "ReplExtendedVariantValue")]
        [InlineData(TableName.Hierarchy, "ReplHierarchy")]
        [InlineData(TableName.HierarchyNode, "ReplHierarchyNode")]
        [InlineData(TableName.HierarchyNodeLink, "ReplHierarchyLeaf")]
        public void FullRunFillsTheTableAndStoresItsStatus(TableName table, string recordType)
        {
            // The Ids are written out of order, so the test checks that paging sorts by Id, and
            // that C, the greatest Id in ordinal order, becomes the stored key.
            WriteRecords(recordType, "C", "A", "B");

            BaseReplication replication = ReplicateFull(table);

            Assert.Equal(3, replication.TotalCount);
            // Rows sorts with ORDER BY Id, so this checks the table's contents, not the order of
            // insertion.
            Assert.Equal(new[] { "A", "B", "C" }, Rows(recordType));
            ReplicationStatus status = Status(table);
            // The test expects empty stored keys for system settings and "C" for every other
            // table.
            string key = table == TableName.SystemSettings ? string.Empty : "C";
            Assert.Equal(key, status.LastKey);
            Assert.Equal(key, status.MaxKey);
            Assert.Equal(3, status.RecordCount);
            Assert.Equal(3, status.TotalCount);
            // A matching ThreadId ties the status row to this run rather than to an earlier one.
            Assert.Equal(replication.ThreadId, status.ThreadId);
            Assert.True(status.IsFullReplication);
            Assert.True(status.IsFinal);
        }

        [Fact]
        public void IncrementalRunFetchesOnlyRecordsAfterTheStoredLastKey()
        {
            WriteRecords("ReplStaff", "A", "B");
            new StaffReplication().Replicate(AppId, AppType, StoreId, true);
            // The first full run stored B as its last key; the file now also holds C and D.
            WriteRecords("ReplStaff", "A", "B", "C", "D");

            StaffReplication incremental = new StaffReplication();
            // The incremental run asks only for Ids after B, which are C and D. So it counts 2,
            // and rows A and B stay as they are.
            incremental.Replicate(AppId, AppType, StoreId, false);

            Assert.Equal(2, incremental.TotalCount);
            Assert.Equal(new[] { "A", "B", "C", "D" }, Rows("ReplStaff"));
            Assert.Equal("D", Status(TableName.Staff).LastKey);
            Assert.False(Status(TableName.Staff).IsFullReplication);

            // A full run ignores the stored keys.
            StaffReplication full = new StaffReplication();
            // Although the stored last key is now D, the full run counts all 4 records.
            full.Replicate(AppId, AppType, StoreId, true);
            Assert.Equal(4, full.TotalCount);
        }

        [Fact]
        public void FullRunRemovesRowsTheServiceNoLongerHas()
        {
            WriteRecords("ReplStore", "A", "B", "C");
            new StoreReplication().Replicate(AppId, AppType, StoreId, true);
            WriteRecords("ReplStore", "B", "D");

            // After this full run, A and C must be gone and not just kept, which an upsert of B
            // and D alone would not do.
            new StoreReplication().Replicate(AppId, AppType, StoreId, true);

            Assert.Equal(new[] { "B", "D" }, Rows("ReplStore"));
        }

        [Fact]
        public void UnreachableServiceThrowsAndLeavesStoredRowsAndStatus()
        {
            WriteRecords("ReplBarcode", "A", "B");
            BarcodeReplication first = new BarcodeReplication();
            first.Replicate(AppId, AppType, StoreId, true);
            // Without the file, the service's read throws FileNotFoundException, which stands for
            // an unreachable service.
            File.Delete(Path.Combine(folder, "ReplBarcode.json"));

            Assert.Throws<FileNotFoundException>(() => new BarcodeReplication().Replicate(AppId, AppType, StoreId, true));

            Assert.Equal(new[] { "A", "B" }, Rows("ReplBarcode"));
            // The status row still carries the first run's ThreadId, so the failed run wrote no
            // status.
            Assert.Equal(first.ThreadId, Status(TableName.Barcode).ThreadId);
            Assert.Equal("B", Status(TableName.Barcode).LastKey);
        }

        [Fact]
        public void SeveralBatchesKeepTheFirstTotalAndEndFinal()
        {
            WriteRecords("ReplStaff", "A", "B", "C", "D", "E");
            StaffReplication replication = new StaffReplication();

            // With a batch size of 2, the batches are A,B then C,D then E. The first response
            // reports 3 remaining, so the total is 2 + 3 = 5.
            replication.Replicate(AppId, AppType, StoreId, true, 2);

            Assert.Equal(5, replication.TotalCount);
            Assert.Equal(new[] { "A", "B", "C", "D", "E" }, Rows("ReplStaff"));
            ReplicationStatus status = Status(TableName.Staff);
            Assert.Equal("E", status.LastKey);
            Assert.Equal(5, status.RecordCount);
            Assert.Equal(5, status.TotalCount);
            Assert.True(status.IsFinal);
        }

        [Fact]
        public async Task BatchSizeZeroStopsAfter200BatchesWithoutFinal()
        {
            WriteRecords("ReplStaff", "A", "B");
            StaffReplication replication = new StaffReplication();

            // A batch size of 0 makes every page empty and leaves the last key at its start, so
            // the run never gets further. It runs on the thread pool so that a run that never ends
            // fails the test through the timeout instead of blocking.
            Task run = Task.Run(() => replication.Replicate(AppId, AppType, StoreId, true, 0));

            // WhenAny gives the task that finished first, and Same checks that it was the run and
            // not the 60-second delay.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(60))));
            Assert.Empty(Rows("ReplStaff"));
            ReplicationStatus status = Status(TableName.Staff);
            Assert.Equal(0, status.RecordCount);
            // Nothing was stored, but the service reported 2 records remaining, so TotalCount is 0
            // + 2 = 2.
            Assert.Equal(2, status.TotalCount);
            Assert.False(status.IsFinal);
        }

        [Fact]
        public void SystemSettingsAlwaysRefreshTheWholeTable()
        {
            WriteRecords("ReplSystemSettings", "A", "B", "C");
            // System settings take no arguments, so there is no full or incremental choice to
            // make.
            new SystemSettingsReplication().Replicate();
            WriteRecords("ReplSystemSettings", "B", "D");

            SystemSettingsReplication replication = new SystemSettingsReplication();
            replication.Replicate();

            Assert.Equal(2, replication.TotalCount);
            // A and C, which the service no longer has, are removed.
            Assert.Equal(new[] { "B", "D" }, Rows("ReplSystemSettings"));
        }

        [Fact]
        public void HierarchyNodeLeafResumesUnderTheHierarchyNodeLinkKey()
        {
            WriteRecords("ReplHierarchyLeaf", "A", "B");
            new HierarchyNodeLeafReplication().Replicate(AppId, AppType, StoreId, true);
            WriteRecords("ReplHierarchyLeaf", "A", "B", "C");

            HierarchyNodeLeafReplication incremental = new HierarchyNodeLeafReplication();
            // The incremental run continues after B, the key stored under HierarchyNodeLink, so it
            // fetches only C.
            incremental.Replicate(AppId, AppType, StoreId, false);

            Assert.Equal(1, incremental.TotalCount);
            Assert.Equal("C", Status(TableName.HierarchyNodeLink).LastKey);
            Assert.Equal(new[] { "A", "B", "C" }, Rows("ReplHierarchyLeaf"));
        }

        /// <summary>
        /// Maps each table to its replication with a full run. The default arm covers
        /// HierarchyNodeLink and any other value.
        /// </summary>
        private static BaseReplication ReplicateFull(TableName table)
        {
            return table switch
            {
                TableName.Staff => Run(new StaffReplication(), r => r.Replicate(AppId, AppType, StoreId, true)),
                TableName.StaffStoreLink => Run(new StaffStoreLinkReplication(), r => r.Replicate(AppId, AppType, StoreId, true)),
                TableName.Store => Run(new StoreReplication(), r => r.Replicate(AppId, AppType, StoreId, true)),
                TableName.StoreTenderType => Run(new StoreTenderTypeReplication(), r => r.Replicate(AppId, AppType, StoreId, true)),
                TableName.StoreTenderTypeCurrency => Run(new StoreTenderTypeCurrencyReplication(), r => r.Replicate(AppId, AppType, StoreId, true)),
                TableName.SystemSettings => Run(new SystemSettingsReplication(), r => r.Replicate()),
                TableName.TaxSetup => Run(new TaxSetupReplication(), r => r.Replicate(AppId, AppType, StoreId, true)),
                TableName.TenderType => Run(new TenderTypeReplication(), r => r.Replicate(AppId, AppType, StoreId, true)),
                TableName.Terminal => Run(new TerminalReplication(), r => r.Replicate(AppId, AppType, StoreId, true)),
                TableName.UnitOfMeasure => Run(new UnitOfMeasureReplication(), r => r.Replicate(AppId, AppType, StoreId, true)),
                TableName.BarcodeMask => Run(new BarcodeMaskReplication(), r => r.Replicate(AppId, AppType, StoreId, TerminalId, true)),
                TableName.BarcodeMaskSegment => Run(new BarcodeMaskSegmentReplication(), r => r.Replicate(AppId, AppType, StoreId, TerminalId, true)),
                TableName.Barcode => Run(new BarcodeReplication(), r => r.Replicate(AppId, AppType, StoreId, true)),
                TableName.CurrencyExchRate => Run(new CurrencyExchRateReplication(), r => r.Replicate(AppId, AppType, StoreId, true)),
                TableName.Currency => Run(new CurrencyReplication(), r => r.Replicate(AppId, AppType, StoreId, true)),
                TableName.Discount => Run(new DiscountReplication(), r => r.Replicate(AppId, AppType, StoreId, true)),
                TableName.ExtendedVariantValue => Run(new ExtendedVariantValueReplication(), r => r.Replicate(AppId, AppType, StoreId, true)),
                TableName.Hierarchy => Run(new HierarchyReplication(), r => r.Replicate(AppId, AppType, StoreId, true)),
                TableName.HierarchyNode => Run(new HierarchyNodeReplication(), r => r.Replicate(AppId, AppType, StoreId, true)),
                _ => Run(new HierarchyNodeLeafReplication(), r => r.Replicate(AppId, AppType, StoreId, true))
            };
        }

        /// <summary>
        /// Returns the instance so the caller can read TotalCount and ThreadId after the run.
        /// </summary>
        private static T Run<T>(T replication, Action<T> replicate)
        {
            replicate(replication);
            return replication;
        }

        private void WriteRecords(string recordType, params string[] ids)
        {
            // Writes objects that hold only an Id, for example [{"Id":"C"}], and overwrites any
            // earlier file for that record type.
            File.WriteAllText(Path.Combine(folder, recordType + ".json"), JsonSerializer.Serialize(ids.Select(id => new { Id = id })));
        }

        private static List<string> Rows(string recordType)
        {
            using (SQLiteConnection connection = DB.GetConnection())
            {
                // sqlite-net names each table after its record class, so the record type name is
                // also the table name here.
                return connection.QueryScalars<string>("SELECT Id FROM " + recordType + " ORDER BY Id");
            }
        }

        private static ReplicationStatus Status(TableName table)
        {
            using (SQLiteConnection connection = DB.GetConnection())
            {
                // Find gives null when no status row exists, so the tests' field assertions would
                // then throw NullReferenceException.
                return connection.Find<ReplicationStatus>(table.ToString());
            }
        }
    }
}
