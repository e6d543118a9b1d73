/*
 * Saves, per placement, the screen content shown before an ad so it can be put back afterwards.
 * RememberOldUI records the container's prior content for an ad hosted in a control, or the app's
 * current content for a full-screen ad. SwitchToFullScreen marks a remembered placement as having
 * moved to full screen, and RestoreContent puts the matching content back and drops the entry.
 * RememberOldUI has to run first, because the other two only act on a placement already in the
 * map.
 */
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using System;
using System.Collections.Concurrent;
using DraleRel.shared.Views;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Controllers
{
    class PreviousUIController
    {
        /// <summary>
        /// IsFullScreen can change after recording through SwitchToFullScreen, while
        /// StartedFullScreen keeps the mode that was recorded.
        /// </summary>
        private class OldUIInfo
        {
            internal UIElement PreviousUIContent { get; set; }
            internal UIElement AppUIContent { get; set; }
            internal bool IsFullScreen { get; set; }
            internal bool StartedFullScreen { get; set; }
        }

        private string m_nameSpace;
        private IDiagnosticLog Log;
        private ConcurrentDictionary<string, OldUIInfo> m_previousContent = new ConcurrentDictionary<string, OldUIInfo>();

        public PreviousUIController(string nameSpace)
        {
            m_nameSpace = nameSpace;
            Log = InstanceManager.Environemnt[m_nameSpace].GetLogger<PreviousUIController>();
        }
        

        internal void RememberOldUI(string placement, AdConfig config)
        {
            if (!m_previousContent.ContainsKey(placement))
                m_previousContent.TryAdd(placement, null);

            // For a container ad, both the container's content and the app-wide content are saved,
            // so a later expand to full screen, which replaces the app content, can also be
            // undone.
            if (config.AdContainer != null)
            {
                m_previousContent[placement] = new OldUIInfo()
                {
                    PreviousUIContent = config.AdContainer.Content,
                    AppUIContent = ContentUtils.CurrentContent,
                    IsFullScreen = false,
                    StartedFullScreen = false
                };
            }
            else // full screen add
            {
                // With no container the ad replaces the app content itself, so the current app
                // content is what gets restored.
                m_previousContent[placement] = new OldUIInfo()
                {
                    PreviousUIContent = ContentUtils.CurrentContent,
                    AppUIContent = ContentUtils.CurrentContent,
                    IsFullScreen = true,
                    StartedFullScreen = true
                };
            }
        }

        internal void RestoreContent(UserControl target, string placement)
        {
            Log.Info("Restoring Content...");
            try
            {
                if (m_previousContent.ContainsKey(placement))
                {
                    Log.Info("Found Content to restore");
                    OldUIInfo oldUIInfo = m_previousContent[placement];
                    // Full-screen entries, whether full screen from the start or switched later,
                    // restore the app-wide content; a target that is present is refilled as well,
                    // which covers a container ad that was expanded.
                    if (oldUIInfo.IsFullScreen)
                    {
                        Log.Info("Previous content is Full Screen");
                        if (target != null)
                        {
                            Log.Info("We were previously inside a native control");
                            target.Content = oldUIInfo.PreviousUIContent;
                            ContentUtils.CurrentContent = oldUIInfo.AppUIContent;
                        }
                        else
                        {
                            Log.Info("We weren't previously inside a control");
                            Log.Info("Set current Content");
                            ContentUtils.CurrentContent = oldUIInfo.AppUIContent;
                        }
                    }
                    else
                    {
                        Log.Info("We were running Ad inside a control");
                        if (target != null)
                        {
                            Log.Info("Setting controls content back");
                            target.Content = oldUIInfo.PreviousUIContent;
                        }
                        else
                        {
                            // The entry is still removed after this branch.
                            Log.Error("Shouldn't be setting app's context back;  Ad should be running inside control!");
                        }
                    }
                    Log.Info("Remove old content from our cache");
                    OldUIInfo ignore;
                    // Because the entry is removed, a second restore for the same placement only
                    // logs an error.
                    m_previousContent.TryRemove(placement, out ignore);
                }
                else
                {
                    Log.Error(string.Format("Couldn't restore placement {0}", placement));
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
        }

        
        
        internal void SwitchToFullScreen(string placement)
        {
            // This only flags an entry that RememberOldUI made; no content changes here.
            if (m_previousContent.ContainsKey(placement))
            {
                m_previousContent[placement].IsFullScreen = true;
            }
            else
            {
                Log.Error(string.Format("Couldn't switch placement {0} to full screen", placement));
            }
        }
    }
}
