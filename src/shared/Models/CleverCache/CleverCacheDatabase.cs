/*
 * Stores records for cached files in a database table and looks them up by url or short file name,
 * with every method sharing one DbInstance and one typed table. Initialize has to succeed first,
 * because it alone assigns m_db and m_table. Lookups check IsInitialized and return null or an
 * empty list otherwise, while saves and removals expect it to have succeeded. Every table access
 * runs inside a bulk read or write on the database and under a lock on the table. Url lookups
 * refresh LastUsed and save the record again, and the removal methods return the cache file names
 * of the records they removed.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;

namespace DraleRel.shared.Models.CleverCache
{
    class CleverCacheDatabase : ModelBase
    {
        /// <summary>
        /// Index names passed to the table's index queries.
        /// </summary>
        internal const string k_lastUsed = "LastUsed";
        internal const string k_url = "Url";
        internal const string k_dateCreated = "DateCreated";
        internal const string k_cacheFileName = "CacheFileName";
        internal const string k_localFileName = "LocalFileName";

        /// <summary>
        /// Both fields stay null until SetupDatabase succeeds.
        /// </summary>
        private DbInstance m_db;
        private TypedDbTable<CleverCacheDataRow> m_table;

        internal CleverCacheDatabase(string nameSpace) : base(nameSpace)
        {

        }

        override protected void SetupLog()
        {
            m_log = InstanceManager.Environemnt[m_nameSpace].GetLogger<CleverCacheDatabase>();
        }

        internal async Task Initialize()
        {
            await SetupDatabase();
        }

        private async Task SetupDatabase()
        {
            // If getting the database or the table throws, the error is logged and IsInitialized
            // stays false, so a later Initialize call tries again.
            if (!IsInitialized)
            {
                await Task.Run(async () =>
                {
                    try
                    {
                        m_db = await InstanceManager.Environemnt[m_nameSpace].GetDbSafeAsync();
                        m_table = InstanceManager.Environemnt[m_nameSpace].GetTableSafe<CleverCacheDataRow>("", false);
                        IsInitialized = true;
                    }
                    catch (Exception e)
                    {
                        m_log.Error(e.ToString());
                    }
                });
            }
        }



        internal async Task SaveRecord(CleverCacheDataRow info)
        {
            // There is no IsInitialized check here, so this requires a successful Initialize,
            // since m_db is null until then.
            await m_db.BulkWriteAsync(() =>
            {
                lock (m_table)
                {
                    m_table.Save(info);
                }
            });
        }

        internal async Task<List<CleverCacheDataRow>> GetAllRecords()
        {
            List<CleverCacheDataRow> allRecords = new List<CleverCacheDataRow> { };

            // Before initialization the empty list is returned, which makes HaveRecords report
            // false.
            if (IsInitialized)
            {
                await m_db.BulkReadAsync(() =>
                {
                    lock (m_table)
                    {
                        allRecords = m_table.IndexQuery<string>(k_url).ToList();
                    }
                });
            }
            return allRecords;
        }

        internal void DeleteAllRecords()
        {
            // Purges the whole table synchronously, blocking the caller, unlike the other writes,
            // which are awaited.
            m_db.BulkWrite(() =>
            {
                lock (m_table)
                {
                    m_table.Purge();
                }
            });
        }

        internal async Task<CleverCacheDataRow> GetCacheRecordFromUrl(string url)
        {
            if (IsInitialized)
            {
                List<CleverCacheDataRow> records = null;
                await m_db.BulkReadAsync(() =>
                {
                    lock (m_table)
                    {
                        records = m_table.IndexQueryByKey<string>(k_url, url).ToList();
                    }
                });

                // Only the first match is used. A record flagged ReadyForDeletion counts as
                // missing, and null is returned.
                if (records.Count > 0)
                {
                    var record = records[0];
                    if (!record.ReadyForDeletion)
                    {
                        // Touching LastUsed and saving in a separate bulk write marks the record
                        // as recently used, which the LastUsed index query in RemoveOldestRecord
                        // reads.
                        record.LastUsed = DateTime.UtcNow;
                        await SaveRecord(record);

                        return record;
                    }
                }
            }
            else
            {
                m_log.Warn("Tried to get record from Cache database by url, but we're not initialized yet.");
            }
            return null;

        }

        internal async Task<CleverCacheDataRow> GetCacheRecordFromShortFileName(string filename)
        {
            if (IsInitialized)
            {
                List<CleverCacheDataRow> records = null;
                await m_db.BulkReadAsync(() =>
                {
                    lock (m_table)
                    {
                        records = m_table.IndexQueryByKey<string>(k_localFileName, filename).ToList();
                    }
                });

                // Unlike the url lookup, this returns the record whether or not it is
                // ReadyForDeletion and does not update LastUsed.
                if (records.Count > 0)
                {
                    var record = records[0];
                    return record;
                }
            }
            else
            {
                m_log.Warn("Tried to get record from Cache database by FileName, but we're not initialized yet.");
            }
            return null;

        }

        internal async Task<string> GetCacheFilenameFromUrl(string url)
        {
            var record = await GetCacheRecordFromUrl(url);
            // Yields null when the url lookup found no usable record.
            return record?.CacheFileName;
        }

        internal async Task<DateTimeOffset?> GetLastModifiedFromUrl(string url)
        {
            var record = await GetCacheRecordFromUrl(url);
            return record?.LastModified;
        }

        internal async Task RemoveRecordFromDatabase(string url)
        {
            await m_db.BulkWriteAsync(() =>
            {
                lock (m_table)
                {
                    // The url is the delete key, and compaction follows every delete, including
                    // each one made by RemoveExpiredItems.
                    m_table.DeleteByKey(url);
                    m_table.Compact();
                }
            });
        }

        internal async Task<bool> HaveRecords()
        {
            var records = await GetAllRecords();
            if (records.Count > 0)
            {
                return true;
            }
            return false;
        }

        internal async Task<String> RemoveOldestRecord()
        {
            try
            {
                List<CleverCacheDataRow> records = null;
                await m_db.BulkReadAsync(() =>
                {
                    lock (m_table)
                    {
                        records = m_table.IndexQuery<string>(k_lastUsed).ToList();
                    }
                });
                if (records.Count > 0)
                {
                    // The first entry of the LastUsed index query is the one taken as the least
                    // recently used record. Its file name and url are read before the record is
                    // removed.
                    var oldestRecord = records[0];
                    string fileName = oldestRecord.CacheFileName;

                    var url = oldestRecord.Url;
                    await RemoveRecordFromDatabase(url);
                    return fileName;
                }
            }
            catch (Exception e)
            {
                // A failure is logged and returns null, the same result as an empty table, so
                // callers cannot tell the two apart.
                m_log.Error(e.ToString());
            }
            return null;
        }

        internal async Task<List<string>> RemoveExpiredItems(DateTime expirationDate)
        {
            List<string> fileNamesToDelete = new List<string>();

            try
            {

                List<CleverCacheDataRow> records = null;
                await m_db.BulkReadAsync(() =>
                {
                    lock (m_table)
                    {
                        records = m_table.IndexQuery<string>(k_dateCreated).ToList();
                    }
                });
                if (records.Count > 0)
                {
                    // Walks the DateCreated query from its end. The comparison is inclusive, so a
                    // record created exactly at expirationDate is removed too. Each match is
                    // removed with its own awaited bulk write.
                    for (int i = records.Count - 1; i >= 0; i--)
                    {
                        if (records[i].DateCreated <= expirationDate)
                        {
                            await RemoveRecordFromDatabase(records[i].Url);
                            fileNamesToDelete.Add(records[i].CacheFileName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // On failure the partial list is returned, naming the records already removed.
                m_log.Error(e.ToString());
                return fileNamesToDelete;
            }

            return fileNamesToDelete;
        }
    }
}
