// Stand-in for the back-office service's data model: records with only the Id that the service
// pages on, and responses with the paging figures and the batch. See README.md.
using System.Collections.Generic;
using MelriVik.Omni.Domain.DataModel.Base.Replication;

namespace MelriVik.Omni.Domain.DataModel.Pos.Replication
{
    public class ReplStaffStoreLink : ReplEntity
    {
    }

    public class ReplStaffStoreLinkResponse : ReplResponse
    {
        public List<ReplStaffStoreLink> StaffStoreLinks { get; set; }
    }

    public class ReplStoreTenderTypeCurrency : ReplEntity
    {
    }

    public class ReplStoreTenderTypeCurrencyResponse : ReplResponse
    {
        public List<ReplStoreTenderTypeCurrency> StoreTenderTypeCurrencies { get; set; }
    }

    public class ReplSystemSettings : ReplEntity
    {
    }

    public class ReplSystemSettingsResponse : ReplResponse
    {
        public List<ReplSystemSettings> SystemSettings { get; set; }
    }

    public class ReplTenderType : ReplEntity
    {
    }

    public class ReplTenderTypeResponse : ReplResponse
    {
        public List<ReplTenderType> TenderTypes { get; set; }
    }

    public class ReplTerminal : ReplEntity
    {
    }

    public class ReplTerminalResponse : ReplResponse
    {
        public List<ReplTerminal> Terminals { get; set; }
    }
}
