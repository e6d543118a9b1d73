/*
 * Stores each ad view as a row keyed by its millisecond timestamp in a local table, and gives the
 * rest of the library save, read, count and prune operations over it. Initialize must finish
 * first: it fetches the database and typed table for the namespace's environment and sets
 * IsInitialized, which the two read methods check before touching the table. Writes go through
 * BulkWrite and reads through BulkReadAsync on the shared database handle. SdkVisionDataRow
 * supplies the key and index values the table uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using DraleRel.utils;

namespace DraleRel.shared.Models.SdkVision
{
    /// <summary>
    /// Sdk Vision Database class implementation.
    /// </summary>
    internal class SdkVisionDatabase : ModelBase
    {
        /// <summary>
        /// Index names that GetIndex in SdkVisionDataRow switches on, so a query and the index
        /// lookup must use these same strings.
        /// </summary>
        internal const string k_timestamp = "Timestamp";
        internal const string k_advertiserAppId = "AdvertiserAppId";
        internal const string k_campaignId = "CampaignId";
        internal const string k_creativeId = "CreativeId";

        /// <summary>
        /// Set only by SetupDatabase, and null until it succeeds.
        /// </summary>
        private DbInstance m_db;
        private TypedDbTable<SdkVisionDataRow> m_table;

        internal SdkVisionDatabase(string nameSpace) : base(nameSpace)
        {
        }

        protected override void SetupLog()
        {
            m_log = InstanceManager.Environemnt[m_nameSpace].GetLogger<SdkVisionDatabase>();
        }

        internal async Task Initialize()
        {
            await SetupDatabase();
        }

        /// <summary>
        /// Does no further work once IsInitialized is true. The work runs on the thread pool, and
        /// an exception is logged rather than rethrown, which leaves IsInitialized false so the
        /// read methods return empty lists.
        /// </summary>
        private async Task SetupDatabase()
        {
            if (!IsInitialized)
            {
                await Task.Run(async () =>
                {
                    try
                    {
                        m_db = await InstanceManager.Environemnt[m_nameSpace].GetDbSafeAsync().ConfigureAwait(false);
                        m_table = InstanceManager.Environemnt[m_nameSpace].GetTableSafe<SdkVisionDataRow>(string.Empty, false);

                        IsInitialized = true;
                    }
                    catch (Exception e)
                    {
                        m_log.Error(e.ToString());
                    }
                });
            }
        }

        internal void SaveRecord(SdkVisionDataRow info)
        {
            m_db.BulkWrite(() =>
            {
                m_table.Save(info);
            });
        }

        /// <summary>
        /// Returns rows in the order the timestamp index query yields them, and
        /// DeleteRecordsIfTooMany depends on that order to pick which rows to remove. Before
        /// initialization, the empty list is returned without touching the database.
        /// </summary>
        internal async Task<List<SdkVisionDataRow>> GetAllRecords()
        {
            List<SdkVisionDataRow> allRecords = new List<SdkVisionDataRow>();
            if (IsInitialized)
            {
                await m_db.BulkReadAsync(() =>
                {
                    allRecords = m_table.IndexQuery<long>(k_timestamp).ToList();
                }).ConfigureAwait(false);
            }
            return allRecords;
        }

        /// <summary>
        /// Despite its name, maxTimeStamp is a lower bound here: only rows whose timestamp index
        /// value lies above it are returned.
        /// </summary>
        internal async Task<List<SdkVisionDataRow>> GetMostRecentRecords(long maxTimeStamp)
        {
            List<SdkVisionDataRow> allRecords = new List<SdkVisionDataRow>();
            if(IsInitialized)
            {
                await m_db.BulkReadAsync(() =>
                {
                    allRecords = m_table.IndexQuery<long>(k_timestamp).GreaterThan(maxTimeStamp, false).ToList();
                }).ConfigureAwait(false);
            }
            return allRecords;
        }

        /// <summary>
        /// Purge empties the whole table inside one write batch.
        /// </summary>
        internal void DeleteAllRecords()
        {
            m_db.BulkWrite(() =>
            {
                m_table.Purge();
            });
        }

        /// <summary>
        /// Returns false with no change when the count is at or under the limit. Otherwise it
        /// removes the surplus from the front of the timestamp-ordered list and returns true. For
        /// example, with 1005 rows and a limit of 1000, numToDelete is 5 and the entries at
        /// positions 0 to 4 are deleted.
        /// </summary>
        internal async Task<bool> DeleteRecordsIfTooMany(int deviceViewLimit)
        {
            int numRecords = m_table.Count();
            if (numRecords <= deviceViewLimit)
                return false;

            m_log.Info($"Deleting from SDK Vision table because we have {numRecords} rows and max is {deviceViewLimit}.");

            List<SdkVisionDataRow> allRecords = await GetAllRecords().ConfigureAwait(false);
            int numToDelete = numRecords - deviceViewLimit;

            for (int i = 0; i < numToDelete; i++)
            {
                // Each deletion is its own write batch and is keyed by timestamp, because
                // GetPrimaryKey returns Timestamp.
                m_db.BulkWrite(() =>
                {
                    m_table.DeleteByKey<long>(allRecords[i].Timestamp);
                });
            }

            return true;
        }

        internal int GetRecordCount()
        {
            return m_table.Count();
        }
    }

    /// <summary>
    /// Class defines the params we store in the SDK Vision db for each ad play.
    /// </summary>
    [DataContract]
    internal class SdkVisionDataRow : DBEntity
    {
        /// <summary>
        /// UTC time in milliseconds when the view occured.
        /// </summary>
        [DataMember]
        public long Timestamp { get; set; }

        /// <summary>
        /// Advertiser Application Id.
        /// </summary>
        [DataMember]
        public string AdvertiserAppId { get; set; }

        /// <summary>
        /// Placement Id.
        /// </summary>
        [DataMember]
        public string PlacementId { get; set; }

        /// <summary>
        /// Campaign Id.
        /// </summary>
        [DataMember]
        public string CampaignId { get; set; }

        /// <summary>
        /// Creative Id.
        /// </summary>
        [DataMember]
        public string CreativeId { get; set; }

        /// <summary>
        /// Event Id.
        /// </summary>
        [DataMember]
        public string EventId { get; set; }

        /// <summary>
        /// Default Constructor.
        /// </summary>
        public SdkVisionDataRow()
        {
        }


        /// <summary>
        /// Get the index value according to its index name, referring to DbEntity.GetIndex
        /// </summary>
        public object[] GetIndex(string name)
        {
            // Each case returns a one-element array holding the converted field. PlacementId and
            // EventId have no case, so asking for an index on them throws.
            switch (name)
            {
                case SdkVisionDatabase.k_timestamp:
                    return new object[] { Timestamp.ToPrimitiveType() };
                case SdkVisionDatabase.k_advertiserAppId:
                    return new object[] { AdvertiserAppId.ToPrimitiveType() };
                case SdkVisionDatabase.k_campaignId:
                    return new object[] { CampaignId.ToPrimitiveType() };
                case SdkVisionDatabase.k_creativeId:
                    return new object[] { CreativeId.ToPrimitiveType() };
                default:
                    throw new NotImplementedException("Index is not implemented");
            }
        }

        /// <summary>
        /// Get the primary key
        /// </summary>
        public object GetPrimaryKey()
        {
            // The timestamp alone is the key, so a row is found and deleted by its view time in
            // milliseconds.
            return Timestamp.ToPrimitiveType();
        }

        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendFormat("Timestamp : {0}", Timestamp);
            builder.AppendLine();
            builder.AppendFormat("AdvertiserAppId : {0}", AdvertiserAppId);
            builder.AppendLine();
            builder.AppendFormat("PlacementId : {0}", PlacementId);
            builder.AppendLine();
            builder.AppendFormat("CampaignId : {0}", CampaignId);
            builder.AppendLine();
            builder.AppendFormat("CreativeId : {0}", CreativeId);
            builder.AppendLine();
            builder.AppendFormat("EventId : {0}", EventId);
            builder.AppendLine();
            return builder.ToString();
        }
    }
}
