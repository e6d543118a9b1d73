/*
 * Plays the ad's video part through a UwpMediaPlayerHandle placed on a black page. Load points the
 * player at PartsReady["video"] (a cached ms-appdata file must exist, a remote URL streams).
 * activeView restarts the video from the start with the configured sound and volume, deactiveView
 * pauses it. While the video plays a dispatcher timer reports progress in seconds and percent to
 * the SDK interface; the end of the video is reported as finished, which makes the container move
 * on to the end card or close, and a playback failure is reported as an error. A close request is
 * ignored until the close button is shown (unless back is enabled at once), and for incentivized
 * ads it first asks the user through a dialog that key input can answer via CancelDialogSource.
 * Suspend saves the position and resume rebuilds the media element at that position.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using DraleRel.shared.Models.Storage;
using DraleRel.shared.Views;
using DraleRel.utils;

namespace DraleRel.adplay
{
    internal class VideoViewController : AdViewController
    {
        public const string VideoViewControllerTag = "VideoViewController";
        private Page page;
        private Grid rootGrid;
        private UwpMediaPlayerHandle mediaPlayer;
        private DispatcherTimer progressTimer;
        private IDiagnosticLog Log;

        /// <summary>
        /// videoSource is set by a successful Load; failed marks a playback failure so the
        /// container rebuilds this controller before the next load.
        /// </summary>
        private Uri videoSource;
        private bool isLoaded;
        private bool failed;
        private bool active;
        private bool ended;
        private bool dialogShown;
        private bool m_muted;
        private TimeSpan videoLength = TimeSpan.Zero;
        private TimeSpan playPosition = TimeSpan.Zero;
        private TimeSpan suspendedPosition = TimeSpan.Zero;

        public VideoViewController(AdContext adContext) : base(adContext)
        {
            Log = InstanceManager.Environemnt[adContext.Namespace].GetLogger<VideoViewController>();
            page = new Page() { Name = "VideoViewControllerPage" };
            MiscUtils.SetZentezaAutomationID(page);
            rootGrid = new Grid() { Name = "videoRootGrid", Background = new SolidColorBrush(Windows.UI.Colors.Black) };
            page.Content = rootGrid;

            mediaPlayer = new UwpMediaPlayerHandle(adContext.Namespace);
            mediaPlayer.MediaOpened = Media_Opened;
            mediaPlayer.MediaEnded = Media_Ended;
            mediaPlayer.MediaFailed = Media_Failed;
            mediaPlayer.CurrentStateChanged = Media_StateChanged;
            // Taps bubble to the container's root grid, which reveals the call-to-action button.
            mediaPlayer.Tapped = () => { };
            addMediaElement();

            progressTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(250) };
            progressTimer.Tick += ProgressTimer_Tick;
            this.hide();
        }

        /// <summary>
        /// Length of the opened video; zero until the media has opened.
        /// </summary>
        public TimeSpan VideoLength
        {
            get { return videoLength; }
        }

        /// <summary>
        /// Last position seen by the progress timer, a pause or a suspend; the video length once it
        /// has ended.
        /// </summary>
        public TimeSpan PlayPosition
        {
            get { return playPosition; }
        }

        /// <summary>
        /// Must be set on the UI thread, as the container does from its mute and unmute actions.
        /// </summary>
        public bool Muted
        {
            get { return m_muted; }
            set
            {
                m_muted = value;
                mediaPlayer?.SetMuted(value);
            }
        }

        public override string Tag()
        {
            return VideoViewControllerTag;
        }

        public override UIElement GetView()
        {
            return page;
        }

        public override bool IsNeedReload()
        {
            return failed;
        }

        public override Task<bool> GetCompletionTask()
        {
            return Task.FromResult(isLoaded);
        }

        public async override Task<bool> Load(AdBundle ad, TimeSpan timeout)
        {
            isLoaded = false;
            try
            {
                if (ad == null || !ad.IsVideoPartExist())
                {
                    return false;
                }
                var source = new Uri(ad.PartsReady["video"]);
                // A cached part must still be on disk; a missing file makes the container fall
                // back to the web view instead of failing during playback.
                if (source.Scheme == "ms-appdata" || source.Scheme == "ms-appx")
                {
                    var check = ZentezaFileHandle.GetFileFromApplicationUri(source);
                    if (await Task.WhenAny(check, Task.Delay(timeout)) != check)
                    {
                        Log?.Error("Timed out checking video file " + source);
                        return false;
                    }
                    await check;
                }
                await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                {
                    mediaPlayer.Stop();
                    mediaPlayer.SetSource(source);
                }, Log);
                videoSource = source;
                videoLength = TimeSpan.Zero;
                playPosition = TimeSpan.Zero;
                suspendedPosition = TimeSpan.Zero;
                failed = false;
                ended = false;
                isLoaded = true;
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
            return isLoaded;
        }

        protected override void show()
        {
            setVisibility(Visibility.Visible);
        }

        protected override void hide()
        {
            setVisibility(Visibility.Collapsed);
        }

        private async void setVisibility(Visibility visibility)
        {
            try
            {
                await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                {
                    if (page != null)
                    {
                        page.Visibility = visibility;
                    }
                });
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Runs on the UI thread from the container's activation; every activation, including a
        /// replay, starts the video from the beginning.
        /// </summary>
        protected override bool activeView()
        {
            active = true;
            ended = false;
            playPosition = TimeSpan.Zero;
            applySound();
            mediaPlayer.SetPosition(TimeSpan.Zero);
            mediaPlayer.Play();
            return true;
        }

        protected override bool deactiveView()
        {
            active = false;
            progressTimer.Stop();
            mediaPlayer.Pause();
            return true;
        }

        public override bool Pause()
        {
            if (active && !ended)
            {
                updatePosition();
                mediaPlayer.Pause();
            }
            return true;
        }

        public override bool ContinuePlay()
        {
            // Play is skipped while already playing, after the end and while the close dialog is up.
            if (active && !ended && !dialogShown && !mediaPlayer.IsPlaying())
            {
                mediaPlayer.Play();
            }
            return true;
        }

        public void SaveSuspendingState()
        {
            updatePosition();
            suspendedPosition = playPosition;
        }

        /// <summary>
        /// Replaces the media element after a resume, restoring source, sound and the position saved
        /// at suspend, and plays again if the video was showing and not finished.
        /// </summary>
        public async Task ReloadMediaElement()
        {
            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                if (mediaPlayer == null || videoSource == null)
                {
                    return;
                }
                if (mediaPlayer.MediaControl != null)
                {
                    rootGrid.Children.Remove(mediaPlayer.MediaControl);
                    mediaPlayer.TearDown();
                }
                addMediaElement();
                mediaPlayer.SetSource(videoSource);
                applySound();
                mediaPlayer.SetPosition(suspendedPosition);
                if (active && !ended && !dialogShown)
                {
                    mediaPlayer.Play();
                }
            }, Log);
        }

        public async override Task<bool> RequestClose()
        {
            try
            {
                var config = getAdContext().AdConfig;
                var sdk = getSdkInterface();
                if (!config.BackButtonImmediatelyEnabled && !await sdk.isCloseBtnEnabledInWidgetView())
                {
                    return false;
                }
                if (config.Incentivized && !ended && !dialogShown && !await confirmIncentivizedClose())
                {
                    ContinuePlay();
                    return false;
                }
                return await sdk.closeAsync(false);
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Shows the reward warning with close as the primary and continue as the secondary button.
        /// Key input cancels CancelDialogSource after storing the chosen button in DialogResult.
        /// </summary>
        private async Task<bool> confirmIncentivizedClose()
        {
            var config = getAdContext().AdConfig;
            var sdk = getSdkInterface();
            var dialog = new ContentDialog()
            {
                Title = config.IncentivizedDialogTitle ?? "Close this ad?",
                Content = config.IncentivizedDialogBody ?? "If you close the video now you will not get your reward.",
                PrimaryButtonText = config.IncentivizedDialogCloseButton ?? "Close",
                SecondaryButtonText = config.IncentivizedDialogContinueButton ?? "Continue"
            };
            var cancel = new CancellationTokenSource();
            dialogShown = true;
            updatePosition();
            mediaPlayer.Pause();
            sdk.DialogResult = 0;
            sdk.CancelDialogSource = cancel;
            try
            {
                var shown = dialog.ShowAsync().AsTask();
                var finished = await Task.WhenAny(shown, Task.Delay(Timeout.Infinite, cancel.Token));
                ContentDialogResult result;
                if (finished == shown)
                {
                    result = shown.Result;
                }
                else
                {
                    result = (ContentDialogResult)sdk.DialogResult;
                    dialog.Hide();
                }
                return result == ContentDialogResult.Primary;
            }
            finally
            {
                sdk.CancelDialogSource = null;
                cancel.Cancel();
                cancel.Dispose();
                dialogShown = false;
            }
        }

        public override void Dispose()
        {
            Task.Run(async () =>
            {
                try
                {
                    await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                    {
                        active = false;
                        if (progressTimer != null)
                        {
                            progressTimer.Stop();
                            progressTimer.Tick -= ProgressTimer_Tick;
                            progressTimer = null;
                        }
                        if (mediaPlayer != null && mediaPlayer.MediaControl != null)
                        {
                            mediaPlayer.TearDown();
                        }
                        mediaPlayer = null;
                        if (rootGrid != null)
                        {
                            rootGrid.Children.Clear();
                            rootGrid = null;
                        }
                        if (page != null)
                        {
                            page.Content = null;
                            page = null;
                        }
                    });
                }
                catch (Exception ex)
                {
                    Log?.Error(ex.ToString());
                }
                finally
                {
                    base.Dispose();
                    Log = null;
                }
            });
        }

        private void addMediaElement()
        {
            mediaPlayer.Initialize();
            MiscUtils.SetZentezaAutomationID(mediaPlayer.MediaControl);
            rootGrid.Children.Add(mediaPlayer.MediaControl);
        }

        private void applySound()
        {
            var config = getAdContext().AdConfig;
            mediaPlayer.SetVolume(MiscUtils.MakeSureVolumeInRange(config.Volume, Log));
            Muted = !config.SoundEnabled;
        }

        private void updatePosition()
        {
            var position = mediaPlayer.GetPosition();
            if (position >= TimeSpan.Zero)
            {
                playPosition = position;
            }
        }

        private void Media_Opened()
        {
            videoLength = mediaPlayer.HasNaturalDurationTimeSpan() ? mediaPlayer.GetNaturalDurationTimeSpan() : TimeSpan.Zero;
        }

        private void Media_StateChanged()
        {
            if (mediaPlayer.IsPlaying())
            {
                progressTimer?.Start();
            }
            else
            {
                progressTimer?.Stop();
            }
        }

        private async void ProgressTimer_Tick(object sender, object e)
        {
            try
            {
                if (!active || !mediaPlayer.IsPlaying())
                {
                    return;
                }
                updatePosition();
                await reportProgress();
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        private Task<bool> reportProgress()
        {
            double percent = videoLength > TimeSpan.Zero ? playPosition.TotalMilliseconds * 100 / videoLength.TotalMilliseconds : 0;
            return getSdkInterface().reportVideoPlayProgress(playPosition.TotalSeconds, Math.Min(percent, 100));
        }

        private async void Media_Ended()
        {
            try
            {
                progressTimer?.Stop();
                if (!active || ended)
                {
                    return;
                }
                ended = true;
                playPosition = videoLength;
                await reportProgress();
                await getSdkInterface().reportVideoPlayFinished();
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        private async void Media_Failed(string message)
        {
            try
            {
                Log?.Error("Video playback failed: " + message);
                failed = true;
                progressTimer?.Stop();
                if (active && !ended)
                {
                    ended = true;
                    await getSdkInterface().errorAsync(message);
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }
    }
}
