/*
 * Wraps a MediaElement that exists only after Initialize. Its playback events are forwarded to
 * plain Action fields, and it exposes guarded playback controls and property reads. Each accessor
 * first calls EnsureInitialized. Before Initialize or after TearDown, that check logs an error and
 * the accessor returns a fallback value instead of throwing. The expected order is construct,
 * assign the actions, Initialize, use, then TearDown. Event handlers run the actions inside
 * try/catch, so an exception, including one from an unassigned action, is logged rather than
 * passed back into XAML.
 */
using System;
using System.Runtime.CompilerServices;
using DraleRel.shared.CrossCuttingConcerns;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;

namespace DraleRel.shared.Views
{
    /// <summary>
    /// This class represents a lazy initialization wrapper over the MediaElement control.
    /// </summary>
    internal class UwpMediaPlayerHandle : LoggableBase<UwpMediaPlayerHandle>
    {
        /// <summary>
        /// These actions are null until a client assigns them; invoking a null one throws, and the
        /// handler below catches and logs that exception.
        /// </summary>
        internal Action MediaOpened;
        internal Action MediaEnded;
        internal Action CurrentStateChanged;
        internal Action<string> MediaFailed;
        internal Action Tapped;

        /// <summary>
        /// Gets the media control.
        /// </summary>
        /// <value>The media control.</value>
        internal MediaElement MediaControl { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="UwpMediaPlayerHandle"/> class.
        /// </summary>
        /// <param name="nameSpace">The namespace.</param>
        public UwpMediaPlayerHandle(string nameSpace) : base(nameSpace)
        { }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        internal void Initialize()
        {
            // Each call builds a new element. With AutoPlay off, setting a source does not start
            // playback until Play is called, and the element starts muted.
            MediaControl = new MediaElement();
            MediaControl.Name = "media";
            MediaControl.AutoPlay = false;
            MediaControl.IsMuted = true;

            // On a freshly created element the removals find nothing; each remove/add pair leaves
            // exactly one subscription per handler.
            MediaControl.MediaOpened -= this.Media_MediaOpened;     //ensure any previous hooks are dropped
            MediaControl.MediaOpened += this.Media_MediaOpened;
            MediaControl.CurrentStateChanged -= this.Media_CurrentStateChanged;
            MediaControl.CurrentStateChanged += this.Media_CurrentStateChanged;
            MediaControl.MediaEnded -= this.Media_MediaEnded;    //ensure any previous hooks are dropped
            MediaControl.MediaEnded += this.Media_MediaEnded;
            MediaControl.MediaFailed -= this.Media_MediaFailed; //ensure any previous hooks are dropped
            MediaControl.MediaFailed += this.Media_MediaFailed;
            MediaControl.Tapped -= this.Media_Tapped;           //ensure any previous hooks are dropped
            MediaControl.Tapped += this.Media_Tapped;
        }

        /// <summary>
        /// Tear downs this instance.
        /// Tears down will nullify this MediaElement
        /// Once established in an app, it can not be
        /// re-established as a child control.  That is, if
        /// a client calls tear down, this MediaElement can
        /// not be added back in any part of the UX tree in an app
        /// after this call (uwp).
        /// </summary>
        public void TearDown()
        {
            // TearDown does not go through EnsureInitialized. Before Initialize, or on a second
            // call, MediaControl is null and this line throws NullReferenceException.
            MediaControl.MediaOpened -= this.Media_MediaOpened;
            MediaControl.CurrentStateChanged -= this.Media_CurrentStateChanged;
            MediaControl.MediaEnded -= this.Media_MediaEnded;
            MediaControl.MediaFailed -= this.Media_MediaFailed;
            MediaControl.Tapped -= this.Media_Tapped;
            // Clearing Source releases the loaded media before the element reference is dropped.
            MediaControl.Source = null; //force leaky memory clear -- this hints a strong leak issue in the MediaElement class into the MediaPlaybackSession.
            // From here on, every guarded method logs and returns its fallback until Initialize
            // runs again.
            MediaControl = null;        //force dnul reference -- client may try to replicate -- this will result in a "no MediaControl was Initialized" error exception path.
        }

        //helpers
        /// <summary>
        /// Plays this source asset.
        /// </summary>
        internal void Play()
        {
            // The explicit name matches what CallerMemberName would supply, so the logged error
            // names this method.
            if (!EnsureInitialized("Play")) return;

            MediaControl.Play();
        }

        /// <summary>
        /// Stops this source asset playback.
        /// </summary>
        internal void Stop()
        {
            if (!EnsureInitialized("Stop")) return;

            MediaControl.Stop();
        }

        /// <summary>
        /// Pauses this source asset playback.
        /// </summary>
        internal void Pause()
        {
            if (!EnsureInitialized("Pause")) return;

            MediaControl.Pause();
        }

        /// <summary>
        /// Gets the playback position as System.TimeSpan calculation.
        /// </summary>
        /// <returns></returns>
        internal TimeSpan GetPosition()
        {
            // The fallback is TimeSpan.MinValue rather than zero, so callers can tell a missing
            // player from a real start position.
            if (!EnsureInitialized("GetPosition")) return TimeSpan.MinValue;

            return MediaControl.Position;
        }

        /// <summary>
        /// Sets the playback position as a System.TimeSpan.
        /// </summary>
        /// <param name="timeSpan">The time span.</param>
        internal void SetPosition(TimeSpan timeSpan)
        {
            if (!EnsureInitialized("SetPosition")) return;

            MediaControl.Position = timeSpan;
        }

        /// <summary>
        /// Gets the natural duration time span.
        /// </summary>
        /// <returns></returns>
        internal TimeSpan GetNaturalDurationTimeSpan()
        {
            // The uninitialized fallback is TimeSpan.MinValue, the same sentinel GetPosition uses.
            if (!EnsureInitialized("GetNaturalDurationTimeSpan")) return TimeSpan.MinValue;

            // HasNaturalDurationTimeSpan reports whether the duration is a finite span, which is
            // the case these duration getters are meant for.
            return MediaControl.NaturalDuration.TimeSpan;
        }

        /// <summary>
        /// Gets the natural duration in seconds as a double seconds equivalent of the assets duration.
        /// </summary>
        /// <returns></returns>
        internal double GetNaturalDurationInSeconds()
        {
            // 0f is a float literal widened to the double 0.0; it is the fallback here and in the
            // millisecond variant.
            if (!EnsureInitialized("GetNaturalDurationInSeconds")) return 0f;

            return MediaControl.NaturalDuration.TimeSpan.TotalSeconds;
        }

        /// <summary>
        /// Gets the natural duration in milliseconds as a double millisecond equivalent of the assets duration.
        /// </summary>
        /// <returns></returns>
        internal double GetNaturalDurationInMilliseconds()
        {
            if (!EnsureInitialized("GetNaturalDurationInMilliseconds")) return 0f;

            return MediaControl.NaturalDuration.TimeSpan.TotalMilliseconds;
        }

        /// <summary>
        /// Determines if the mediacontrol NaturalDuration has a time span.
        /// </summary>
        /// <returns></returns>
        internal bool HasNaturalDurationTimeSpan()
        {
            // False when there is no element, the same answer as when the duration is not a finite
            // span.
            if (!EnsureInitialized("HasNaturalDurationTimeSpan")) return false;

            return MediaControl.NaturalDuration.HasTimeSpan;
        }

        /// <summary>
        /// Sets the volume as a normalized double volume percentage.
        /// </summary>
        /// <param name="volume">The volume.</param>
        internal void SetVolume(double volume)
        {
            if (!EnsureInitialized("SetVolume")) return;

            // MediaElement expresses volume from 0.0 to 1.0; the value is passed through
            // unchanged.
            MediaControl.Volume = volume;
        }

        /// <summary>
        /// Sets the source.
        /// </summary>
        /// <param name="path">The path.</param>
        internal void SetSource(Uri path)
        {
            if (!EnsureInitialized("SetSource")) return;

            // Setting Source starts opening the media; MediaOpened or MediaFailed fires later, and
            // playback still waits for Play.
            MediaControl.Source = path;
        }

        /// <summary>
        /// Gets the source.
        /// </summary>
        /// <returns></returns>
        internal Uri GetSource()
        {
            // Without an element this returns a fixed placeholder Uri rather than null, so callers
            // never receive null from this path.
            if (!EnsureInitialized("GetSource")) return new Uri("http://www.adplayer.example");

            return MediaControl.Source;
        }

        /// <summary>
        /// Gets the isMuted state flag.
        /// </summary>
        /// <returns></returns>
        internal bool GetIsMuted()
        {
            // Reports muted when there is no element, matching the muted state Initialize sets.
            if (!EnsureInitialized("GetIsMuted")) return true;

            return MediaControl.IsMuted;
        }

        /// <summary>
        /// Sets the muted state flag.
        /// </summary>
        /// <param name="value">if set to <c>true</c> [value].</param>
        internal void SetMuted(bool value)
        {
            if (!EnsureInitialized("SetMuted")) return;

            MediaControl.IsMuted = value;
        }

        /// <summary>
        /// Determines whether this instance is stopped.
        /// </summary>
        /// <returns></returns>
        internal bool IsStopped()
        {
            // Without an element, this and the paused and playing checks all return false, so an
            // absent player is in none of those states.
            if (!EnsureInitialized("IsStopped")) return false;

            return MediaControl.CurrentState == MediaElementState.Stopped;
        }

        /// <summary>
        /// Determines whether this instance is paused.
        /// </summary>
        /// <returns></returns>
        internal bool IsPaused()
        {
            if (!EnsureInitialized("IsPaused")) return false;

            return MediaControl.CurrentState == MediaElementState.Paused;
        }

        /// <summary>
        /// Determines whether this instance is playing.
        /// </summary>
        /// <returns></returns>
        internal bool IsPlaying()
        {
            if (!EnsureInitialized("IsPlaying")) return false;

            return MediaControl.CurrentState == MediaElementState.Playing;
        }

        internal string GetCurrentStateAsString()
        {
            if (!EnsureInitialized("GetCurrentStateAsString")) return string.Empty;

            // Yields the enum member name, such as "Playing" or "Buffering". It returns an empty
            // string when there is no element.
            return MediaControl.CurrentState.ToString();
        }

        /// <summary>
        /// Occurs when the mediaControl TappedEvent is invoked.
        /// This event is attached to the MediaElement (this.MediaControl), which in turn
        /// calls the internalized delegate action when the Windows.UI.Xaml.UIElement innate event
        /// with the same name is emitted.  Because we are doing a kind of partial composite of a UIElement
        /// (MediaElement in this case), where this control was inititalized in code and not in xaml, we
        /// refer to the Xaml namespace first and not the ElementComposed namespace.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="TappedRoutedEventArgs"/> instance containing the event data.</param>
        private void Media_Tapped(object sender, TappedRoutedEventArgs e)
        {
            try
            {
                // If Tapped is unassigned, the null invocation throws NullReferenceException,
                // which the catch logs.
                this.Tapped();
            }
            catch (Exception ex) { this.m_log.Error(ex.ToString()); }
        }

        /// <summary>
        /// Occurs when the mediaControl MediaFailed event is invoked.
        /// This event is attached to the MediaElement (this.MediaControl), which in turn
        /// calls the internalized delegate action when the Windows.UI.Xaml.Controls/MediaElement innateevent
        /// with the same name.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ExceptionRoutedEventArgs"/> instance containing the event data.</param>
        private void Media_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            try
            {
                // Only the error message text is passed on; the rest of the event data is not
                // forwarded.
                MediaFailed(e.ErrorMessage);
            }
            catch (Exception ex) { this.m_log.Error(ex.ToString()); }
        }

        /// <summary>
        /// Occurs when the mediaControl MediaEnded event is invoked.
        /// This event is attached to the MediaElement (this.MediaControl), which in turn
        /// calls the internalized delegate action when the Windows.UI.Xaml.Controls/MediaElement innateevent
        /// with the same name.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the routed event data.</param>
        private void Media_MediaEnded(object sender, RoutedEventArgs e)
        {
            try
            {
                // As with the other handlers, an unassigned action is logged as an error rather
                // than ignored.
                MediaEnded();
            }
            catch (Exception ex) { this.m_log.Error(ex.ToString()); }
        }

        /// <summary>
        /// Occurs when the mediaControl CurrentStateChanged event is invoked.
        /// This event is attached to the MediaElement (this.MediaControl), which in turn
        /// calls the internalized delegate action when the Windows.UI.Xaml.Controls/MediaElement innateevent
        /// with the same name.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Media_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                this.CurrentStateChanged();
            }
            catch (Exception ex) { this.m_log.Error(ex.ToString()); }
        }

        /// <summary>
        /// Occurs when the mediaControl MediaOpened event is invoked.
        /// This event is attached to the MediaElement (this.MediaControl), which in turn
        /// calls the internalized delegate action when the Windows.UI.Xaml.Controls/MediaElement innateevent
        /// with the same name.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Media_MediaOpened(object sender, RoutedEventArgs e)
        {
            try
            {
                this.MediaOpened();
            }
            catch (Exception ex) { this.m_log.Error(ex.ToString()); }
        }

        /// <summary>
        /// Ensures the media control is initialized.
        /// </summary>
        /// <param name="methodName">Name of the method.</param>
        /// <returns></returns>
        private bool EnsureInitialized([CallerMemberName] string methodName = "")
        {
            // The log line names the caller passed in, so the error shows which operation ran
            // without a player.
            if (this.MediaControl == null)
            {
                m_log.Error($"Tried to call {methodName} of non-existent Media Control!");
                return false;
            }
            return true;
        }
    }
}
