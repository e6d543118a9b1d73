/*
 * Keeps a thread-safe running count of ad requests that starts at one plus any views counted
 * before this object was built.
 */
using System;

namespace DraleRel.shared.Models.SdkTokenApi
{
    class OrdinalViewCountModel : ModelBase
    {
        /// <summary>
        /// Starts at 1, so 3 earlier views leave it at 4 after the constructor.
        /// </summary>
        int m_ordinalRequestCount = 1;

        /// <summary>
        /// An object for thread synchronization
        /// </summary>
        private Object s_syncObject = new Object();

        public OrdinalViewCountModel(string nameSpace, int viewCountsBeforeInitialization)
            : base(nameSpace)
        {
            m_ordinalRequestCount += viewCountsBeforeInitialization;
        }

        protected override void SetupLog()
        {
            m_log = InstanceManager.Environemnt[m_nameSpace].GetLogger<OrdinalViewCountModel>();
        }

        internal int GetOrdinalRequestCount()
        {
            // Every read and write takes the same lock, so a reset and an increment on different
            // threads cannot interleave.
            lock (s_syncObject)
            {
                return m_ordinalRequestCount;
            }
        }

        /// <summary>
        /// Goes back to exactly 1, which drops the earlier views added by the constructor.
        /// </summary>
        internal void ResetOrdinalRequestCount()
        {
            lock (s_syncObject)
            {
                m_ordinalRequestCount = 1;
            }
        }

        public void IncrementOrdinalRequestCount()
        {
            lock (s_syncObject)
            {
                ++m_ordinalRequestCount;
            }
        }
    }
}
