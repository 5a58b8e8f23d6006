namespace MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport
{
    /// <summary>
    /// The replicated tables; a member's name is the key its progress is stored under.
    /// </summary>
    public enum TableName
    {
        Staff,
        StaffStoreLink,
        Store,
        StoreTenderType,
        StoreTenderTypeCurrency,
        SystemSettings,
        TaxSetup,
        TenderType,
        Terminal,
        UnitOfMeasure,
        BarcodeMask,
        BarcodeMaskSegment,
        Barcode,
        CurrencyExchRate,
        Currency,
        Discount,
        ExtendedVariantValue,
        Hierarchy,
        HierarchyNode,
        HierarchyNodeLink
    }
}
