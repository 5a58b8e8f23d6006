/*
 * Declares the import repositories for the three hierarchy record types. Each one takes Save and
 * DeleteAll unchanged from ImportRepository and writes to its record type's table.
 */
using MelriVik.Omni.Domain.DataModel.Base.Replication;
using MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport;

namespace Infrastructure.Data.SQLite.DataImport
{
    public class HierarchyImportRepository : ImportRepository<ReplHierarchy>
    {
    }

    public class HierarchyNodeImportRepository : ImportRepository<ReplHierarchyNode>
    {
    }

    public class HierarchyNodeLeafImportRepository : ImportRepository<ReplHierarchyLeaf>
    {
    }
}
