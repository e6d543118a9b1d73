/*
 * Collects diagnostic events from the ad controller into an in-memory buffer and saves them to
 * StartupLog.txt in the namespace's local storage. The constructor subscribes to the controller's
 * Diagnostic event. Each event is handled under a one-slot semaphore, so overlapping async
 * handlers cannot interleave appends or file writes. On the 1000th event the logger unsubscribes
 * and drops all of its state. The file keeps whatever was last written: the buffer as of event
 * 950, the last multiple of 50 below the cap.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using DraleRel.shared;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.Storage;

namespace DraleRel.Models
{
    /// <summary>
    /// Utility to log Zenteza startup to local disk cache for diagnostic purposes.
    /// This logger writes to the local storage for the namepace provided
    /// and logs a maximum of [k_maxLogCount] events. After [k_maxLogCount]
    /// reached, this plugin is removed. This behavior insures there is not disk
    /// abuse for publisher apps that do not have the diagnostic plugin.
    /// </summary>
    internal class StartupLogger
    {
        private int m_logLineCount;
        private const int k_maxLogCount = 1000;
        /// <summary>
        /// One slot, so only one handler at a time runs the append-and-write section, even when
        /// async void handlers overlap across their awaits.
        /// </summary>
        private SemaphoreSlim m_lock = new SemaphoreSlim(1, 1);
        private ZentezaAdController m_instance;
        private string m_namespace;
        private StringBuilder m_data = new StringBuilder();

        /// <summary>
        /// Initializes a new instance of the<see cref="StartupLogger" /> class.
        /// </summary>
        /// <param name="instance">The advertising engine instance.</param>
        /// <param name="nameSpace">The namespace the application was initialized under.</param>
        public StartupLogger(ZentezaAdController instance, string nameSpace)
        {
            this.m_instance = instance;
            this.m_namespace = nameSpace;
            // Removing first is harmless when the handler is not attached, and it keeps this
            // logger's handler attached at most once.
            this.m_instance.Diagnostic -= this.Instance_Diagnostic;
            this.m_instance.Diagnostic += this.Instance_Diagnostic;
        }

        /// <summary>
        /// Handles the Diagnostic event of the Instance control when Zenteza is starting.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DiagnosticLogEvent"/> instance containing the event data.</param>
        private async void Instance_Diagnostic(object sender, DiagnosticLogEvent e)
        {
            await m_lock.WaitAsync();
            // Storage or formatting failures are swallowed, so logging never throws out of this
            // async void handler; the finally still frees the lock.
            try
            {
                // The count is raised before the test, so events 1 through 999 are buffered and
                // the 1000th triggers teardown. The lock is kept, so handlers still queued on it
                // acquire it, see the dropped buffer and return.
                if (this.m_data == null)
                {
                    return;
                }
                if (++m_logLineCount >= k_maxLogCount)
                {
                    //stop listening for events
                    this.m_instance.Diagnostic -= this.Instance_Diagnostic;
                    this.m_instance = null;
                    this.m_namespace = null;
                    this.m_data.Clear();
                    this.m_data = null;
                    return;
                }
                this.m_data.AppendLine(e.ToString());
                // Counts 1 to 4, then 50, 100 and so on up to 950, trigger a write; events in
                // between reach disk only with the next flush.
                if (m_logLineCount < 5 || m_logLineCount % 50 == 0)
                {
                    //this adds file access load that could cause problems for lower end devices at startup
                    //doing this only for the first lines and every 50th line keeps a precise timeline record without writing on every event.
                    ZentezaFileHandle file = await LocalStorage.CreateOrOpenFile(this.m_namespace, "StartupLog.txt");
                    // The whole accumulated buffer replaces the file each time, so the file always
                    // holds every line up to this flush.
                    await file.OverwriteFile(this.m_data.ToString());
                }
            }
            catch (Exception) { }
            finally { m_lock?.Release(); }
        }
    }
}
