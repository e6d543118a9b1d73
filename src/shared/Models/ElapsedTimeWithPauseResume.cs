/*
 * Measures elapsed time that can be paused and resumed by wrapping one Stopwatch, with every call
 * taking the same lock. Time builds up only while the stopwatch is running. Resume
 * after Pause continues from the earlier total, while Reset or RestartAtZero discard it. After
 * Dispose(true), both readers return 0.
 */
using System;
using System.Diagnostics;

namespace DraleRel.shared.Models
{
    internal class ElapsedTimeWithPauseResume
    {
        private Stopwatch m_stopwatch = new Stopwatch();
        private Object m_syncObject = new System.Object();

        internal ElapsedTimeWithPauseResume()
        {
        }

        internal double GetTotalSeconds()
        {
            lock (m_syncObject)
            {
                // Dispose clears the stopwatch, so the readers report 0 rather than a stale time.
                if (m_stopwatch == null)
                {
                    return 0;
                }

                return m_stopwatch.Elapsed.TotalSeconds;
            }
        }

        internal double GetTotalMilliseconds()
        {
            lock (m_syncObject)
            {
                if (m_stopwatch == null)
                {
                    return 0;
                }

                return m_stopwatch.Elapsed.TotalMilliseconds;
            }
        }

        internal void Pause()
        {
            lock (m_syncObject)
            {
                m_stopwatch.Stop();
            }
        }
        internal void Reset()
        {
            lock (m_syncObject)
            {
                m_stopwatch.Reset();
            }
        }

        internal void Resume()
        {
            lock (m_syncObject)
            {
                m_stopwatch.Start();
            }
        }

        internal void RestartAtZero()
        {
            lock (m_syncObject)
            {
                m_stopwatch.Reset();
                m_stopwatch.Restart();
            }
        }

        internal bool IsRunning()
        {
            lock (m_syncObject)
            {
                return m_stopwatch.IsRunning;
            }
        }

        internal void Dispose(bool disposing)
        {
            // Only the disposing path stops and releases the stopwatch. A second call finds it
            // null and returns.
            lock (m_syncObject)
            {
                if (!disposing || m_stopwatch == null) return;
                m_stopwatch.Stop();
                m_stopwatch = null;
            }
        }
    }
}
