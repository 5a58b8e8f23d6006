/*
 * Stores batches of replicated records in local SQLite tables, one table per record type T.
 * ImportRepository<T> holds both operations, and the empty subclasses only fix T. Each call opens
 * its own connection through DB.GetConnection and closes it on return, so DB.CreateTables must
 * already have set the path and created T's table. Save upserts by Id and DeleteAll empties the
 * table, so deleting before saving replaces the table's whole content.
 */
using System.Collections.Generic;
using SQLite;
using MelriVik.Omni.Domain.DataModel.Base.Replication;
using MelriVik.Omni.Domain.DataModel.Pos.Replication;

namespace MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport
{
    using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DB;

    /// <summary>
    /// Writes replicated records into the local table of their type.
    /// </summary>
    public abstract class ImportRepository<T>
    {
        /// <summary>
        /// Inserts the batch in one transaction, replacing a row with the same Id.
        /// </summary>
        public void Save(List<T> items)
        {
            // Every call gets a new connection to DB.DatabasePath, so a changed path takes effect
            // on the next call.
            using (SQLiteConnection connection = DB.GetConnection())
            {
                // The "OR REPLACE" extra turns each insert into INSERT OR REPLACE on the Id key
                // that CreateFlags.ImplicitPK made. Saving records A and B into a table that holds
                // B and C leaves A, B and C, with B holding the new values. An empty list inserts
                // nothing.
                connection.InsertAll(items, "OR REPLACE");
            }
        }

        public void DeleteAll()
        {
            using (SQLiteConnection connection = DB.GetConnection())
            {
                // This removes every row of T's table but keeps the table, and it leaves the
                // status table unchanged.
                connection.DeleteAll<T>();
            }
        }
    }

    /// <summary>
    /// Each class below only fixes T, so it reads and writes the table that DB.CreateTables made
    /// for that record type.
    /// </summary>
    public class StaffImportRepository : ImportRepository<ReplStaff>
    {
    }

    public class StaffStoreLinkImportRepository : ImportRepository<ReplStaffStoreLink>
    {
    }

    public class StoreImportRepository : ImportRepository<ReplStore>
    {
    }

    public class StoreTenderTypeImportRepository : ImportRepository<ReplStoreTenderType>
    {
    }

    public class StoreTenderTypeCurrencyImportRepository : ImportRepository<ReplStoreTenderTypeCurrency>
    {
    }

    public class SystemSettingsImportRepository : ImportRepository<ReplSystemSettings>
    {
    }

    public class TaxSetupImportRepository : ImportRepository<ReplTaxSetup>
    {
    }

    public class TenderTypeImportRepository : ImportRepository<ReplTenderType>
    {
    }

    public class TerminalImportRepository : ImportRepository<ReplTerminal>
    {
    }

    public class UnitOfMeasureImportRepository : ImportRepository<ReplUnitOfMeasure>
    {
    }

    public class BarcodeMaskImportRepository : ImportRepository<ReplBarcodeMask>
    {
    }

    public class BarcodeMaskSegmentImportRepository : ImportRepository<ReplBarcodeMaskSegment>
    {
    }

    public class BarcodeImportRepository : ImportRepository<ReplBarcode>
    {
    }

    public class CurrencyExchRateImportRepository : ImportRepository<ReplCurrencyExchRate>
    {
    }

    public class CurrencyImportRepository : ImportRepository<ReplCurrency>
    {
    }

    public class DiscountsImportRepository : ImportRepository<ReplDiscount>
    {
    }

    public class ExtendedVariantValueImportRepository : ImportRepository<ReplExtendedVariantValue>
    {
    }
}
