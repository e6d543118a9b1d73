/*
 * Keeps an in-memory log of cache-bust events, one record per campaign or creative. Every read and
 * write of the list happens under one lock, so records can be added from several threads while a
 * report or snapshot is being taken. GetRecords returns a copy, which CacheBustJson turns into
 * request fields, and ClearAllRecords empties the log. HaveDataToReport is true whenever at least
 * one record is held; nothing here marks a record as sent, so only clearing resets it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DraleRel.shared.Models.CacheBust
{
    class CacheBustHistory
    {
        private List<CacheBustHistoryRecord> m_history = new List<CacheBustHistoryRecord>();
        /// <summary>
        /// Lock object for m_history; it is a per-instance field, so two history objects do not
        /// share it.
        /// </summary>
        private object s_syncObject = new Object();

        public void AddCreativeRecord(string creativeId, string eventId, long timestamp, string placement, bool success)
        {
            lock (s_syncObject)
            {
                // A creative record has a null campaign id; the placement is set after
                // construction because the constructor takes no placement.
                var rec = new CacheBustHistoryRecord(false, null, creativeId, eventId, timestamp, success);
                rec.Placement = placement;
                m_history.Add(rec);
            }
        }

        public void AddCampaignRecord(string placementId, string campaignId, string eventId, long timestamp, bool success)
        {
            lock (s_syncObject)
            {
                // A campaign record has a null creative id; its placement is stored but the
                // campaign branch of ToString does not print it.
                var rec = new CacheBustHistoryRecord(true, campaignId, null, eventId, timestamp, success);
                rec.Placement = placementId;
                m_history.Add(rec);
            }
        }

        public void ClearAllRecords()
        {
            lock (s_syncObject)
            {
                m_history.Clear();
            }
        }

        public string GenerateReport()
        {
            var sb = new StringBuilder();

            lock (s_syncObject)
            {
                foreach (var rec in m_history)
                {
                    sb.AppendLine(rec.ToString());
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Do we have any records in the history that haven't previously been reported to the endpoint.
        /// </summary>
        public bool HaveDataToReport()
        {
            lock (s_syncObject)
            {
                return m_history.Count > 0;
            }
        }

        public List<CacheBustHistoryRecord> GetRecords()
        {
            lock(s_syncObject)
            {
                // The copy is made under the lock, so callers can iterate it while other threads
                // keep adding; the record objects themselves are shared, not copied.
                return new List<CacheBustHistoryRecord>(m_history);
            }
        }
    }

    class CacheBustHistoryRecord
    {
        public bool IsCampaignRecord { get; internal set; } = false;
        public string CampaignId { get; internal set; }
        public string CreativeId { get; internal set; }
        public string EventId { get; internal set; }
        public long Timestamp { get; internal set; }
        public bool Success { get; internal set; }
        public string Placement { get; internal set; }

        public CacheBustHistoryRecord(bool isCampaignRecord, string campaignId, string creativeId, string eventId, long timestamp, bool success)
        {
            IsCampaignRecord = isCampaignRecord;
            CampaignId = campaignId;
            CreativeId = creativeId;
            EventId = eventId;
            Timestamp = timestamp;
            Success = success;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            if (IsCampaignRecord)
            {
                sb.AppendFormat("Campaign Id: {0}; Event Id: {1}; Timestamp: {2}, Success: {3}", CampaignId, EventId, Timestamp, Success);
            }
            else
            {
                // Placement is the fifth argument but index {4} prints it second, right after the
                // creative id.
                sb.AppendFormat("Creative Id: {0}; Placement Id: {4}; Event Id: {1}; Timestamp: {2}, Success: {3}", CreativeId, EventId, Timestamp, Success, Placement);
            }

            sb.AppendLine();

            return sb.ToString();
        }
    }
}
