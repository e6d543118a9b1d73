/*
 * Stores session event rows in a database table once setup has finished, raises a notice when the
 * stored count reaches a limit, and later drains rows in timestamp order. Initialize must run
 * first, because AddEvent, ClearAllRecords and both drain methods wait on the m_ready task that
 * only Initialize completes. Every write, read and delete goes through BulkWrite or BulkWriteAsync
 * and a lock on m_table, so saves and drains do not interleave inside the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DraleRel.shared.Models.SessionData.Events;

namespace DraleRel.shared.Models.SessionData
{
    internal class SessionDataDatabase : ModelBase
    {
        private DbInstance m_db;
        private TypedDbTable<SessionDataRow2> m_table;
        /// <summary>
        /// Completed once by Initialize; the public operations await or block on it, so calls made
        /// before Initialize wait instead of failing.
        /// </summary>
        private TaskCompletionSource<bool> m_ready = new TaskCompletionSource<bool>();

        /// <summary>
        /// Serves both as the count that triggers the notice in AddEvent and as the batch size for
        /// GetLimitRecordsAndClear; a value of zero or less suppresses the notice.
        /// </summary>
        private int m_maxNumRecords = 1000;

        public event EventHandler m_onMaxRecordsReached;

        public SessionDataDatabase(string nameSpace) : base(nameSpace)
        {
        }

        internal void SetRecordLimit(int limit)
        {
            m_maxNumRecords = limit;
        }

        internal long GetRecordLimit()
        {
            return m_maxNumRecords;
        }

        protected override void SetupLog()
        {
            m_log = InstanceManager.Environemnt[m_nameSpace].GetLogger<SessionDataDatabase>();
        }

        internal async Task Initialize()
        {
            // m_ready completes once, with the first outcome; a call after a failed setup tries
            // the setup again but leaves m_ready at false.
            if (!IsInitialized)
            {
                try
                {
                    await SetupDatabase();
                    IsInitialized = true;
                }
                finally
                {
                    // A failed setup still releases the waiters, with false.
                    m_ready.TrySetResult(IsInitialized);
                }
            }
        }

        /// <summary>
        /// Declared async void, so the caller cannot await the save or see its exceptions. Rows
        /// with a blank Event or a zero Timestamp are logged and dropped.
        /// </summary>
        public async void AddEvent(SessionDataRow2 sessionEvent, bool checkForMaxRecords = true)
        {
            if (!await m_ready.Task)
                return;
            if (string.IsNullOrWhiteSpace(sessionEvent.Event))
            {
                m_log.Error("Session Data Record couldn't be saved because it doesn't have an Event.");
                return;
            }
            if (sessionEvent.Timestamp == 0)
            {
                m_log.Error("Session Data Record couldn't be saved because it doesn't have a valid Timestamp.");
                return;
            }
            var count = 0;
            await m_db.BulkWriteAsync(() =>
            {
                lock (m_table)
                {
                    m_table.Save(sessionEvent);
                    // The count is read inside the lock right after the save; a mismatch with the
                    // underlying collection is only logged.
                    count = m_table.Count() ;
                    if (count != m_table.table.Count)
                    {
                        m_log.Error("****Bad Session Data Table Count!****");
                    }
                }
            });
            // With a limit of 1000, the save that brings the count to 1000 raises the notice, and
            // so does every later save while the count stays at 1000 or more; passing false skips
            // the check.
            if (checkForMaxRecords && count >= m_maxNumRecords)
            {
                OnMaxNumRecordsStored();
            }
        }

        public List<SessionDataRow2> GetAllRecordsAndClear(out int remainingRecordCount)
        {
            return GetRecordsAndClear(out remainingRecordCount, false);
        }

        public List<SessionDataRow2> GetLimitRecordsAndClear(out int remainingRecordCount)
        {
            return GetRecordsAndClear(out remainingRecordCount, true);
        }

        private List<SessionDataRow2> GetRecordsAndClear(out int remainingRecordCount, bool useLimit)
        {
            List<SessionDataRow2> allRecords = new List<SessionDataRow2>();
            // Blocks the calling thread synchronously until Initialize has completed.
            m_ready.Task.GetAwaiter().GetResult();
            // Initialized.
            if (!IsInitialized)
            {
                remainingRecordCount = 0;
                return allRecords;
            }
            int originalCount = 0;
            m_db.BulkWrite(() =>
            {
                lock (m_table)
                {
                    // "timestamp" is the only index name that SessionDataRow2.GetIndex accepts.
                    allRecords = m_table.IndexQuery<long>("timestamp").ToList();
                    originalCount = allRecords.Count;
                    if (originalCount > 0)
                    {
                        // In limit mode, fewer stored rows than the limit means nothing is
                        // returned or deleted; otherwise the oldest m_maxNumRecords rows are
                        // returned and deleted, e.g. 2500 stored with a limit of 1000 returns 1000
                        // and leaves 1500.
                        if(useLimit)
                        {
                            // Not over the limit
                            if(originalCount < m_maxNumRecords)
                            {
                                allRecords = new List<SessionDataRow2>();
                                // Returning here skips Compact, since nothing was deleted.
                                return;
                            }
                            else
                            {
                                // Truncate
                                allRecords = allRecords.GetRange(0, Math.Max(0, Math.Min(m_maxNumRecords, allRecords.Count)));
                                // Remove
                                for (int i = 0, c = allRecords.Count; i < c; i++)
                                {
                                    m_table.DeleteByKey(allRecords[i].Id);
                                }
                            }
                        }
                        else
                        {
                            // This should remove only the necessary records, specified by the index query. If more records are added
                            // it won't remove those.
                            for (int i = 0, c = allRecords.Count; i < c; i++)
                            {
                                m_table.DeleteByKey(allRecords[i].Id);
                            }
                        }
                        // Reached only when at least one row was read.
                        m_table.Compact();
                    }
                }
            });
            // In limit mode, for the example above, 2500 - 1000 gives 1500; the result is never negative.
            remainingRecordCount = useLimit ? Math.Max(0, originalCount - m_maxNumRecords) : 0;
            return allRecords;
        }

        internal async Task<bool> ClearAllRecords()
        {
            await m_ready.Task;

            try
            {
                // The whole table is purged; any exception is logged and reported as false instead
                // of being thrown.
                m_db.BulkWrite(() =>
                {
                    lock(m_table)
                    {
                        m_table.Purge();
                    }
                });
                return true;
            }
            catch(Exception e)
            {
                m_log.Error(e.ToString());
                return false;
            }
        }

        private async Task SetupDatabase()
        {
            // Exceptions from either lookup are logged here and passed back to Initialize.
            await Task.Run(async () =>
            {
                try
                {
                    m_db = await InstanceManager.Environemnt[m_nameSpace].GetDbSafeAsync();
                    m_table = InstanceManager.Environemnt[m_nameSpace].GetTableSafe<SessionDataRow2>("");
                }
                catch (Exception e)
                {
                    m_log.Error(e.ToString());
                    throw;
                }
            }
            );
        }

        public void OnMaxNumRecordsStored()
        {
            try
            {
                // A limit of zero or less means the notice is never raised; exceptions thrown by
                // handlers are logged and not propagated.
                if(m_maxNumRecords <= 0)
                {
                    return;
                }
                m_onMaxRecordsReached?.Invoke(this, EventArgs.Empty);
            }
            catch(Exception e)
            {
                m_log.Error(e.ToString());
            }
        }
    }
}
