// Stand-in for the back-office service's data model: records with only the Id that the service
// pages on, and responses with the paging figures and the batch. See README.md.
using System.Collections.Generic;

namespace MelriVik.Omni.Domain.DataModel.Base.Replication
{
    /// <summary>
    /// A replicated record: the service pages on its Id.
    /// </summary>
    public abstract class ReplEntity
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// One batch: how many records follow it, its last Id and the greatest Id the service has.
    /// </summary>
    public abstract class ReplResponse
    {
        public int RecordsRemaining { get; set; }
        public string LastKey { get; set; }
        public string MaxKey { get; set; }
    }

    public class ReplStaff : ReplEntity
    {
    }

    public class ReplStaffResponse : ReplResponse
    {
        public List<ReplStaff> Staff { get; set; }
    }

    public class ReplStore : ReplEntity
    {
    }

    public class ReplStoreResponse : ReplResponse
    {
        public List<ReplStore> Stores { get; set; }
    }

    public class ReplStoreTenderType : ReplEntity
    {
    }

    public class ReplStoreTenderTypeResponse : ReplResponse
    {
        public List<ReplStoreTenderType> StoreTenderTypes { get; set; }
    }

    public class ReplTaxSetup : ReplEntity
    {
    }

    public class ReplTaxSetupResponse : ReplResponse
    {
        public List<ReplTaxSetup> TaxSetups { get; set; }
    }

    public class ReplUnitOfMeasure : ReplEntity
    {
    }

    public class ReplUnitOfMeasureResponse : ReplResponse
    {
        public List<ReplUnitOfMeasure> UnitOfMeasures { get; set; }
    }

    public class ReplBarcodeMask : ReplEntity
    {
    }

    public class ReplBarcodeMaskResponse : ReplResponse
    {
        public List<ReplBarcodeMask> BarcodeMasks { get; set; }
    }

    public class ReplBarcodeMaskSegment : ReplEntity
    {
    }

    public class ReplBarcodeMaskSegmentResponse : ReplResponse
    {
        public List<ReplBarcodeMaskSegment> BarcodeMaskSegments { get; set; }
    }

    public class ReplBarcode : ReplEntity
    {
    }

    public class ReplBarcodeResponse : ReplResponse
    {
        public List<ReplBarcode> Barcodes { get; set; }
    }

    public class ReplCurrencyExchRate : ReplEntity
    {
    }

    public class ReplCurrencyExchRateResponse : ReplResponse
    {
        public List<ReplCurrencyExchRate> CurrencyExchRates { get; set; }
    }

    public class ReplCurrency : ReplEntity
    {
    }

    public class ReplCurrencyResponse : ReplResponse
    {
        public List<ReplCurrency> Currencies { get; set; }
    }

    public class ReplDiscount : ReplEntity
    {
    }

    public class ReplDiscountResponse : ReplResponse
    {
        public List<ReplDiscount> Discounts { get; set; }
    }

    public class ReplExtendedVariantValue : ReplEntity
    {
    }

    public class ReplExtendedVariantValuesResponse : ReplResponse
    {
        public List<ReplExtendedVariantValue> ExtendedVariantValue { get; set; }
    }

    public class ReplHierarchy : ReplEntity
    {
    }

    public class ReplHierarchyResponse : ReplResponse
    {
        public List<ReplHierarchy> Hierarchies { get; set; }
    }

    public class ReplHierarchyNode : ReplEntity
    {
    }

    public class ReplHierarchyNodeResponse : ReplResponse
    {
        public List<ReplHierarchyNode> Nodes { get; set; }
    }

    public class ReplHierarchyLeaf : ReplEntity
    {
    }

    public class ReplHierarchyLeafResponse : ReplResponse
    {
        public List<ReplHierarchyLeaf> Leafs { get; set; }
    }
}
