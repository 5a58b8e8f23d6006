/*
 * Refreshes the local system settings table from the remote replication service. Unlike the keyed
 * tables, every run is a full one. The local table is cleared after the first batch arrives, and
 * SaveLastKey is given empty keys with the full flag set. Paging relies only on the service's
 * remaining-records count, up to 200 passes. The fetch and the save retry before letting an
 * exception escape.
 */
using System;
using System.Collections.Generic;

namespace Infrastructure.Replication
{
    public class SystemSettingsReplication : BaseReplication
    {
        private MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.SystemSettingsImportRepository importRepository; // local db

        public SystemSettingsReplication()
            : base()
        {
            this.importRepository = new MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.SystemSettingsImportRepository();
        }

        /// <summary>
        /// Takes no app, store or batch arguments; every request to the service is identical from
        /// this side.
        /// </summary>
        public void Replicate()
        {
            int iteration = 0;
            int recordsRemaining = 0;
            int replicatedCount = 0;
            TotalCount = 0;
            do
            {
                MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplSystemSettingsResponse result = this.ReplicateSystemSettings();
                recordsRemaining = result.RecordsRemaining;
                replicatedCount += result.SystemSettings.Count;

                if (iteration == 0)
                {
                    // The total comes from the first reply alone; for example, 12 settings with 0
                    // remaining gives 12 and a single pass.
                    TotalCount = recordsRemaining + replicatedCount; // first iteration
                }

                if (iteration == 0)
                {
                    // Runs on the first pass of every call, after that batch has been fetched, so
                    // a failed fetch leaves the old settings in place.
                    DeleteAll();
                }

                SaveToSql(result.SystemSettings);
                // Records the run as full with empty keys, because this table has no key-based
                // paging.
                SaveLastKey(MelriVik.Mobile.POS.Core.Infrastructure.Data.SQLite.DataImport.TableName.SystemSettings, true, string.Empty, string.Empty, replicatedCount, TotalCount, ThreadId, recordsRemaining == 0);
                iteration++;
            }
            while (recordsRemaining > 0 && iteration < 200); // jump out after ~20000 records if something is wrong with replication counter so it does not loop forever

        }

        private MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplSystemSettingsResponse ReplicateSystemSettings()
        {
            MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository rep = new MelriVik.Omni.Infrastructure.Data.Omniservice.Pos.Replication.ReplicationRepository();

            MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplSystemSettingsResponse response = null;
            // Retries the parameterless call up to retryCounter times, with no delay between
            // attempts.
            for (int i = 1; i <= retryCounter; i++)
            {
                try
                {
                    response = rep.ReplicateSystemSettings();
                    break;
                }
                catch (Exception ex)
                {
                    if (i == retryCounter)
                    {
                        throw ex;
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Stops at the first successful Save; after sqlRetryCounter failures the last exception is
        /// rethrown.
        /// </summary>
        private void SaveToSql(List<MelriVik.Omni.Domain.DataModel.Pos.Replication.ReplSystemSettings> settings)
        {
            for (int i = 1; i <= sqlRetryCounter; i++)
            {
                try
                {
                    importRepository.Save(settings);
                    break;
                }
                catch (Exception ex)
                {
                    if (i == sqlRetryCounter)
                        throw ex;
                }
            }
        }

        private void DeleteAll()
        {
            this.importRepository.DeleteAll();
        }
    }
}
