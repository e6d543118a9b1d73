/*
 * Builds a full-screen overlay page with close, privacy, call-to-action and mute buttons plus a
 * privacy label, and switches them between video, end-card and MRAID layouts on request from the
 * player. The constructor builds the element tree, wires the click handlers and applies the sound
 * setting; Load then reads close delays and call-to-action settings from the ad's JSON payload.
 * During playback UpdateVideoProgress fades in the call-to-action button and, once progress
 * reaches the configured delay, the close button. A shared dictionary records which elements
 * currently accept taps: the state helpers write it, and the tap handlers read it before reporting
 * actions, mute changes, privacy opens and close requests to the SDK interface.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.utils;

namespace DraleRel.adplay
{
    internal class WidgetViewController : AdViewController
    {
        /// <summary>
        /// Value returned by Tag().
        /// </summary>
        public static String WidgetViewControllerTag = "WidgetViewController";
        private Image vg_close;
        private Button closeBtn;
        private Image vg_cta;
        private Button ctaBtn;
        private Image vg_mute;
        private Button muteBtn;
        private Grid privacyText;
        private Image vg_privacy;
        private Button privacyBtn;
        private StackPanel vg_privacy_group;
        private Grid rootGrid;
        private Page page;
        private BitmapImage im_close = DraleRel.utils.MiscUtils.LoadImageFromBase64(Resources.vg_close);
        private BitmapImage im_cta = DraleRel.utils.MiscUtils.LoadImageFromBase64(Resources.vg_cta);
        private BitmapImage im_mute_off = DraleRel.utils.MiscUtils.LoadImageFromBase64(Resources.vg_mute_off);
        private BitmapImage im_mute_on = DraleRel.utils.MiscUtils.LoadImageFromBase64(Resources.vg_mute_on);
        private BitmapImage im_privacy = DraleRel.utils.MiscUtils.LoadImageFromBase64(Resources.vg_privacy);
        /// <summary>
        /// Holds the enabled flag from each element's last state change; a missing entry counts as
        /// disabled. Tap handlers check this rather than the control's own IsEnabled, because the
        /// state helpers set IsEnabled from visibility, not from the enabled flag.
        /// </summary>
        private Dictionary<FrameworkElement, bool> buttonTapEnabled = new Dictionary<FrameworkElement, bool>();
        /// <summary>
        /// Close and privacy visibility last requested through ChangeCloseButtonStatus and
        /// ChangePrivacyButtonStatus; refreshMraidButtonsAsync re-applies them after the MRAID
        /// layout is set.
        /// </summary>
        private bool mraidShowClose = true;
        private bool mraidShowPrivacy = false;
        /// <summary>
        /// Progress thresholds compared directly with the value passed to UpdateVideoProgress; they
        /// are 0 when absent, so any progress of 0 or more reveals close.
        /// </summary>
        private double showClose;
        private double showCloseIncentivized;
        /// <summary>
        /// From cta_overlay.click_area; above zero makes IsFullVideoClickable true, and a value of
        /// zero or less turns the call-to-action off in Load.
        /// </summary>
        private double ctaClickArea;
        private bool m_muted;
        /// <summary>
        /// Starts true; Load may clear it, and RootGridTapped and UpdateVideoProgress show the
        /// call-to-action only while it is set.
        /// </summary>
        private bool ctaEnabled = true;
        private IDiagnosticLog Log;

        private Mode m_mode;
        private bool incentivized;
        /// <summary>
        /// Opacity for an element that is visible but disabled, e.g. ChangeButtonState(x, false,
        /// true) fades to 0.5.
        /// </summary>
        private static double disabledOpacity = 0.5;
        /// <summary>
        /// Current layout; RootGridTapped and UpdateVideoProgress act only in video mode, and a
        /// call-to-action tap in end-card mode also closes the ad.
        /// </summary>
        private enum Mode
        {
            VideoMode,
            EndcardMode,
            MraidMode
        }
        /// <summary>
        /// Hides call-to-action, mute and the privacy label, and moves close to the right and the
        /// privacy group to the left. Reinserting the privacy button at index 0 puts it before the
        /// label in the horizontal stack, so the label sits to its right. Close and privacy
        /// visibility are left to refreshMraidButtonsAsync.
        /// </summary>
        private void applyMraidMode()
        {
            m_mode = Mode.MraidMode;
            page.Visibility = Visibility.Visible;
            ChangeButtonStateNoAnimation(ctaBtn, false, false);
            ChangeButtonStateNoAnimation(muteBtn, false, false);
            ChangeButtonStateNoAnimation(privacyText, false, false);
            closeBtn.HorizontalAlignment = HorizontalAlignment.Right;
            vg_privacy_group.HorizontalAlignment = HorizontalAlignment.Left;
            vg_privacy_group.Children.Remove(privacyBtn);
            vg_privacy_group.Children.Insert(0, privacyBtn);
            return;
        }
        /// <summary>
        /// Waits one second, then on the UI thread applies the latest requested MRAID close and
        /// privacy visibility. The null check skips the update if releaseViews cleared the buttons
        /// during the wait.
        /// </summary>
        private async Task refreshMraidButtonsAsync()
        {
            await Task.Delay(TimeSpan.FromSeconds(1));
            await MiscUtils.ExecuteActionInUIThreadAsync(() => {
                if (closeBtn == null || privacyBtn == null) {
                    return;
                }
                ChangeButtonStateNoAnimation(closeBtn, mraidShowClose, mraidShowClose);
                ChangeButtonStateNoAnimation(privacyBtn, mraidShowPrivacy, mraidShowPrivacy);
            }, Log);
        }
        /// <summary>
        /// Detaches every handler and clears content, styles, children and references, including
        /// the bitmaps. Each element is null-checked, so a second call skips whatever is already
        /// gone. Dispose runs this on the UI thread.
        /// </summary>
        private void releaseViews()
        {
            if (closeBtn != null)
            {
                closeBtn.Click -= vg_close_Tapped;
                closeBtn.Style = null;
                closeBtn.Content = null;
                closeBtn = null;
            }
            if (privacyText != null)
            {
                privacyText.Tapped -= privacyText_Tapped;
                privacyText.Children.Clear();
                privacyText = null;
            }
            if (privacyBtn != null)
            {
                privacyBtn.Click -= vg_privacy_Tapped;
                privacyBtn.Style = null;
                privacyBtn.Content = null;
                privacyBtn = null;
            }
            if (ctaBtn != null)
            {
                ctaBtn.Click -= vg_cta_Tapped;
                ctaBtn.Style = null;
                ctaBtn.Content = null;
                ctaBtn = null;
            }
            if (muteBtn != null)
            {
                muteBtn.Click -= vg_mute_Tapped;
                muteBtn.Style = null;
                muteBtn.Content = null;
                muteBtn = null;
            }
            if (page != null)
            {
                page.Content = null;
                page = null;
            }
            if (vg_privacy_group != null)
            {
                vg_privacy_group.Children.Clear();
                vg_privacy_group = null;
            }
            if (rootGrid != null)
            {
                rootGrid.Children.Clear();
                rootGrid = null;
            }
            vg_close = null;
            vg_privacy = null;
            vg_cta = null;
            vg_mute = null;
            vg_privacy_group = null;

            im_close = null;
            im_cta = null;
            im_mute_off = null;
            im_mute_on = null;
            im_privacy = null;

        }
        /// <summary>
        /// createView runs before Log is assigned, so nothing reached from createView can rely on
        /// Log.
        /// </summary>
        public WidgetViewController(AdContext adContext) : base(adContext)
        {
            createView();
            Log = InstanceManager.Environemnt[adContext.Namespace].GetLogger<WidgetViewController>();
        }
        /// <summary>
        /// Lays out close at the top left, the privacy group at the top right, call-to-action at
        /// the bottom left and mute at the bottom right. Each is a 44-pixel square button around a
        /// 32-pixel image and starts at opacity 0. Close and call-to-action also start with taps
        /// off. TabIndex orders keyboard focus as privacy, close, call-to-action, mute.
        /// </summary>
        private void constructPage()
        {
            rootGrid = new Grid();
            rootGrid.Name = "rootGridWidgetViewController";
            DraleRel.utils.MiscUtils.SetZentezaAutomationID(rootGrid);
            int buttonSize = 44;
            // Edge length of the image inside each button.
            int although = 32;
            closeBtn = new Button();
            closeBtn.Name = "vg_close";
            closeBtn.HorizontalAlignment = HorizontalAlignment.Left;
            closeBtn.Height = buttonSize;
            closeBtn.VerticalAlignment = VerticalAlignment.Top;
            closeBtn.Width = buttonSize;
            closeBtn.MinWidth = buttonSize;
            closeBtn.Margin = new Thickness(5, 5, 0, 0);
            closeBtn.IsTapEnabled = false;
            closeBtn.Opacity = 0;
            closeBtn.TabIndex = 2;
            DraleRel.utils.MiscUtils.SetZentezaAutomationID(closeBtn);
            vg_close = new Image();
            vg_close.Source = im_close;
            vg_close.Width = although;
            vg_close.Height = although;
            setButtonImage(closeBtn, vg_close);
            rootGrid.Children.Add(closeBtn);

            privacyText = new Grid();
            // Black backdrop at alpha 127 of 255, about half transparent, behind the label text.
            privacyText.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(127, 0, 0, 0));
            privacyText.HorizontalAlignment = HorizontalAlignment.Center;
            privacyText.VerticalAlignment = VerticalAlignment.Center;
            privacyText.Name = "privacyText";
            privacyText.Opacity = 0;
            DraleRel.utils.MiscUtils.SetZentezaAutomationID(privacyText);
            var inner = privacyText.Children;
            TextBlock privacyText_text = new TextBlock();
            privacyText_text.HorizontalAlignment = HorizontalAlignment.Right;
            privacyText_text.TextWrapping = TextWrapping.Wrap;
            privacyText_text.Text = "PRIVACY";
            privacyText_text.VerticalAlignment = VerticalAlignment.Center;
            privacyText_text.Foreground = new SolidColorBrush(Windows.UI.Colors.White);
            privacyText_text.Margin = new Thickness(5, 0, 5, 0);
            inner.Add(privacyText_text);

            // Horizontal stack holding the label and then the privacy button; setVideoMode and
            // applyMraidMode reorder it to change which side of the button the label appears on.
            vg_privacy_group = new StackPanel();
            vg_privacy_group.HorizontalAlignment = HorizontalAlignment.Right;
            vg_privacy_group.VerticalAlignment = VerticalAlignment.Top;
            vg_privacy_group.Orientation = Orientation.Horizontal;
            vg_privacy_group.Children.Add(privacyText);

            privacyBtn = new Button();
            privacyBtn.Name = "vg_privacy";
            privacyBtn.HorizontalAlignment = HorizontalAlignment.Right;
            privacyBtn.Height = buttonSize;
            privacyBtn.VerticalAlignment = VerticalAlignment.Top;
            privacyBtn.Width = buttonSize;
            privacyBtn.MinWidth = buttonSize;
            privacyBtn.Margin = new Thickness(0, 5, 5, 0);
            privacyBtn.TabIndex = 1;
            privacyBtn.Opacity = 0;
            DraleRel.utils.MiscUtils.SetZentezaAutomationID(privacyBtn);
            vg_privacy = new Image();
            vg_privacy.Source = im_privacy;
            vg_privacy.Width = although;
            vg_privacy.Height = although;
            setButtonImage(privacyBtn, vg_privacy);
            vg_privacy_group.Children.Add(privacyBtn);
            rootGrid.Children.Add(vg_privacy_group);

            ctaBtn = new Button();
            ctaBtn.Name = "vg_cta";
            ctaBtn.HorizontalAlignment = HorizontalAlignment.Left;
            ctaBtn.Height = buttonSize;
            ctaBtn.VerticalAlignment = VerticalAlignment.Bottom;
            ctaBtn.Width = buttonSize;
            ctaBtn.MinWidth = buttonSize;
            ctaBtn.Margin = new Thickness(5, 0, 0, 5);
            ctaBtn.IsTapEnabled = false;
            ctaBtn.TabIndex = 3;
            ctaBtn.Opacity = 0;
            DraleRel.utils.MiscUtils.SetZentezaAutomationID(ctaBtn);

            vg_cta = new Image();
            vg_cta.Source = im_cta;
            vg_cta.Width = although;
            vg_cta.Height = although;
            setButtonImage(ctaBtn, vg_cta);
            rootGrid.Children.Add(ctaBtn);

            muteBtn = new Button();
            muteBtn.Name = "vg_mute";
            muteBtn.HorizontalAlignment = HorizontalAlignment.Right;
            muteBtn.Height = buttonSize;
            muteBtn.Width = buttonSize;
            muteBtn.MinWidth = buttonSize;
            muteBtn.VerticalAlignment = VerticalAlignment.Bottom;
            muteBtn.TabIndex = 4;
            muteBtn.Margin = new Thickness(0, 0, 5, 5);
            muteBtn.Opacity = 0;
            DraleRel.utils.MiscUtils.SetZentezaAutomationID(muteBtn);
            // No Source is set here; the Muted setter called from createView picks the mute-on or
            // mute-off bitmap.
            vg_mute = new Image();
            vg_mute.Width = although;
            vg_mute.Height = although;
            setButtonImage(muteBtn, vg_mute);
            rootGrid.Children.Add(muteBtn);
        }

        /// <summary>
        /// Gives the button a style with a transparent background, no border and a padding of 1,
        /// then sets the image as its content, so only the image is drawn.
        /// </summary>
        private void setButtonImage(Button btn, Image img)
        {
            Style s = new Style(typeof(Button));
            s.Setters.Add(new Setter()
            {
                Property = Button.BackgroundProperty,
                Value = new SolidColorBrush(Windows.UI.Colors.Transparent)
            });
            s.Setters.Add(new Setter()
            {
                Property = Button.BorderThicknessProperty,
                Value = "0"
            });
            s.Setters.Add(new Setter()
            {
                Property = Button.PaddingProperty,
                Value = "1"
            });
            btn.Style = s;
            btn.Content = img;
        }

        /// <summary>
        /// Handlers are attached after constructPage because the buttons exist only from then on.
        /// Setting Muted from the config's SoundEnabled also chooses the mute icon. hide()
        /// collapses the page until a mode setter or show() makes it visible.
        /// </summary>
        private void createView()
        {
            page = new Page();
            page.Name = "WidgetViewControllerPage";
            DraleRel.utils.MiscUtils.SetZentezaAutomationID(page);
            Canvas.SetZIndex(page, 3);
            constructPage();
            page.Content = rootGrid;
            closeBtn.Click += vg_close_Tapped;
            privacyText.Tapped += privacyText_Tapped;
            privacyBtn.Click += vg_privacy_Tapped;
            ctaBtn.Click += vg_cta_Tapped;
            muteBtn.Click += vg_mute_Tapped;
            // Chooses whether UpdateVideoProgress compares against showCloseIncentivized or
            // showClose.
            incentivized = getAdContext().AdConfig.Incentivized;
            Muted = !getAdContext().AdConfig.SoundEnabled;
            hide();
        }

        public async override Task<bool> Load(AdBundle ad, TimeSpan timeout)
        {

            try
            {
                // With no bundle, close shows on the first progress update, and the call-to-action
                // stays enabled with the whole video clickable (area 1).
                if (ad == null)
                {
                    showClose = 0;
                    showCloseIncentivized = 0;
                    ctaEnabled = true;
                    ctaClickArea = 1;
                }
                else
                {
                    // RequestAd is parsed as a JSON object; a parse error propagates to the caller
                    // of Load.
                    JsonObject payload = JsonValue.Parse(ad.RequestAd).GetObject();
                    JsonUtils.TryGetNamedValue(payload, "showClose", out showClose, 0);
                    JsonUtils.TryGetNamedValue(payload, "showCloseIncentivized", out showCloseIncentivized, 0);
                    JsonObject ctaOverlay;
                    // If cta_overlay is present, enabled falls back to false and click_area to 1.
                    // If it is absent, ctaEnabled and ctaClickArea keep their previous values.
                    if (JsonUtils.TryGetNamedValue(payload, "cta_overlay", out ctaOverlay, null))
                    {
                        JsonUtils.TryGetNamedValue(ctaOverlay, "enabled", out ctaEnabled, false);
                        JsonUtils.TryGetNamedValue(ctaOverlay, "click_area", out ctaClickArea, 1);
                        // Example: enabled true with click_area 0 logs an error and turns the
                        // call-to-action off.
                        if (ctaEnabled && ctaClickArea <= 0)
                        {
                            Log?.Error($"Cta is shown and video click (cta_area) is not enabled.  Server should never send us this. Click Area: {ctaClickArea}.  Fixing up...");
                            ctaEnabled = false;
                        }
                    }
                    // Only an http or https scheme on the video part counts as remote; a file URI
                    // or a missing part leaves remoteVideo false.
                    string video = ad.PartsReady.ContainsKey("video") ? ad.PartsReady["video"] : null;
                    bool remoteVideo = false;
                    if (video != null)
                    {
                        var videoUri = new Uri(video);
                        remoteVideo = (videoUri.Scheme == "http" || videoUri.Scheme == "https");
                    }
                    string ctaUrl = null;
                    string ctaDetUrl = null;
                    JsonUtils.TryGetNamedValue(payload, "callToActionUrl", out ctaUrl, null);
                    JsonUtils.TryGetNamedValue(payload, "callToActionDest", out ctaDetUrl, null);

                    // A remote video with neither a valid callToActionUrl nor a valid
                    // callToActionDest disables the call-to-action. A local video keeps it even
                    // without URLs.
                    if (ctaEnabled && remoteVideo && ((!MiscUtils.IsValidUrl(ctaUrl)) && (!MiscUtils.IsValidUrl(ctaDetUrl))))
                    {
                        ctaEnabled = false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Applies the MRAID layout on the UI thread, then restores close and privacy from a
        /// background task, so they reappear about one second later. The method returns to its
        /// caller at the first await.
        /// </summary>
        public async void setMraidMode()
        {
            Log.Info("setMraidMode showClose: {0}, showPrivacy: {1}", mraidShowClose, mraidShowPrivacy);
            await MiscUtils.ExecuteActionInUIThreadAsync(applyMraidMode, null);
            await Task.Run(refreshMraidButtonsAsync);
        }
        /// <summary>
        /// Touches elements directly, so it must run on the UI thread. Mute and privacy show at
        /// full opacity, while call-to-action and the label hide. Close is only made transparent
        /// without changing its tap record, which lets UpdateVideoProgress find opacity 0 and fade
        /// it in once progress reaches the delay.
        /// </summary>
        public void setVideoMode()
        {
            m_mode = Mode.VideoMode;
            page.Visibility = Windows.UI.Xaml.Visibility.Visible;
            ChangeButtonStateNoAnimation(muteBtn, true, true);
            ChangeButtonStateNoAnimation(ctaBtn, false, false);
            ChangeButtonStateNoAnimation(privacyText, false, false);
            ChangeButtonStateNoAnimation(privacyBtn, true, true);
            closeBtn.Opacity = 0;
            closeBtn.HorizontalAlignment = HorizontalAlignment.Left;

            this.vg_privacy_group.HorizontalAlignment = HorizontalAlignment.Right;
            this.vg_privacy_group.Children.Remove(this.privacyBtn);
            // After removal the stack holds only the label, so index 1 appends the button and the
            // label appears to its left.
            this.vg_privacy_group.Children.Insert(1, this.privacyBtn);
        }
        /// <summary>
        /// Collapses the page and clears the tap record of all five elements, so each tap handler
        /// ignores clicks until another mode enables them again.
        /// </summary>
        public void setEndCardMode()
        {
            m_mode = Mode.EndcardMode;
            page.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            ChangeButtonStateNoAnimation(muteBtn, false, false);
            ChangeButtonStateNoAnimation(ctaBtn, false, false);
            ChangeButtonStateNoAnimation(closeBtn, false, false);
            ChangeButtonStateNoAnimation(privacyBtn, false, false);
            ChangeButtonStateNoAnimation(privacyText, false, false);
        }
        /// <summary>
        /// Marshals the visibility change to the UI thread; being async void, it returns before the
        /// page is shown.
        /// </summary>
        protected async override void show()
        {
            await MiscUtils.ExecuteActionInUIThreadAsync(() => {
                this.page.Visibility = Windows.UI.Xaml.Visibility.Visible;
                return;
            }, null);
        }
        protected async override void hide()
        {
            await MiscUtils.ExecuteActionInUIThreadAsync(() => {
                this.page.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            }, null);
        }
        /// <summary>
        /// Queues enabling page taps on the UI thread and returns true before that has happened.
        /// </summary>
        protected override bool activeView()
        {
            Task.Run(
            async () =>
            {
                await MiscUtils.ExecuteActionInUIThreadAsync(() => {
                    page.IsTapEnabled = true;
                }, null);
            });
            return true;
        }
        /// <summary>
        /// Queues disabling page taps on the UI thread and returns true before that has happened.
        /// </summary>
        protected override bool deactiveView()
        {
            Task.Run(
            async () =>
            {
                await MiscUtils.ExecuteActionInUIThreadAsync(() => {
                    page.IsTapEnabled = false;
                }, null);
            });
            return true;
        }
        /// <summary>
        /// Grants every close request at once.
        /// </summary>
        public async override Task<bool> RequestClose()
        {
            try
            {
                await Task.FromResult(true);
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }
        public override UIElement GetView()
        {
            return page;
        }
        public override string Tag()
        {
            return WidgetViewControllerTag;
        }
        public override bool IsNeedReload()
        {
            return false;
        }
        /// <summary>
        /// Returns null instead of a task, so a caller must check before awaiting it.
        /// </summary>
        public override Task<bool> GetCompletionTask()
        {
            return null;
        }
        /// <summary>
        /// In video mode with the call-to-action enabled, fades the call-to-action button in; in
        /// other modes the call does nothing.
        /// </summary>
        public void RootGridTapped()
        {
            if (m_mode == Mode.VideoMode && ctaEnabled)
            {
                showCTA();
            }
        }
        /// <summary>
        /// False until Load sets a click area above zero; true after Load with no bundle, which
        /// sets the area to 1.
        /// </summary>
        internal bool IsFullVideoClickable()
        {
            return ctaClickArea > 0;
        }
        /// <summary>
        /// Releases views on the UI thread from a background task and returns before cleanup ends.
        /// Errors are logged, and base disposal and clearing Log sit in finally so they run even if
        /// the release throws.
        /// </summary>
        public override void Dispose()
        {
            Task.Run(
            async () =>
            {
                try
                {
                    await MiscUtils.ExecuteActionInUIThreadAsync(releaseViews, null);
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                }
                finally
                {
                    base.Dispose();
                    Log = null;
                }
            });
        }
        /// <summary>
        /// Stores the request for refreshMraidButtonsAsync and applies it at once without
        /// animation; it touches the button, so it must run on the UI thread.
        /// </summary>
        public void ChangePrivacyButtonStatus(bool show)
        {
            mraidShowPrivacy = show;
            ChangeButtonStateNoAnimation(privacyBtn, show, show);
        }
        /// <summary>
        /// Stores the request for refreshMraidButtonsAsync and applies it to close at once without
        /// animation, on the UI thread.
        /// </summary>
        public void ChangeCloseButtonStatus(bool show)
        {
            mraidShowClose = show;
            ChangeButtonStateNoAnimation(closeBtn, show, show);
        }
        private void showCTA()
        {
            // Fades the call-to-action in, or does nothing if it is already visible and enabled.
            ChangeButtonState(ctaBtn, true, true);
        }
        private void hidePrivacy()
        {
            ChangeButtonState(privacyBtn, false, false, false);
        }
        private void showMute()
        {
            ChangeButtonState(muteBtn, true, true);
        }
        private void hidePrivacyText()
        {
            ChangeButtonState(privacyText, false, false);
        }
        private void showPrivacyText()
        {
            ChangeButtonState(privacyText, true, true);
        }
        /// <summary>
        /// The setter swaps the mute icon and touches vg_mute, so it needs the UI thread and is
        /// usable only between construction and releaseViews.
        /// </summary>
        public bool Muted
        {
            get { return m_muted; }
            set
            {
                m_muted = value;
                if (m_muted == true)
                {
                    vg_mute.Source = im_mute_on;
                }
                else
                {
                    vg_mute.Source = im_mute_off;
                }
            }
        }
        public bool isCloseEnabled()
        {
            // Reads the tap record, not opacity; false until close has had a state change.
            return buttonTapEnabled.ContainsKey(closeBtn) && buttonTapEnabled[closeBtn];
        }
        /// <summary>
        /// Toggles first and then reports the new state: starting unmuted, a tap sets Muted true
        /// and sends the Mute action and the "mute" tracking event. Unlike the other handlers it
        /// does not check the tap record; the button's IsEnabled alone gates the click. A failed
        /// report is logged and leaves the toggled state in place.
        /// </summary>
        private void vg_mute_Tapped(object sender, RoutedEventArgs e)
        {
            try
            {
                Muted = !Muted;
                if (Muted)
                {
                    getSdkInterface().actionAsync(ClickEvent.Action.Mute);
                    getSdkInterface().tpatAsync("mute");
                }
                else
                {
                    getSdkInterface().actionAsync(ClickEvent.Action.UnMute);
                    getSdkInterface().tpatAsync("unmute");
                }
            }
            catch (Exception exc)
            {
                Log?.Error(exc.ToString());
            }
        }
        /// <summary>
        /// Applies a state at once: opacity 1 when visible and enabled, 0.5 when visible but
        /// disabled, 0 when hidden. IsTapEnabled and a Control's IsEnabled follow visibility, so a
        /// visible disabled button still raises Click, and the handler's tap-record check is what
        /// ignores it.
        /// </summary>
        private void ChangeButtonStateNoAnimation(FrameworkElement target, bool enabled, bool visible)
        {
            if (!buttonTapEnabled.ContainsKey(target))
            {
                buttonTapEnabled.Add(target, enabled);
            }
            else
            {
                buttonTapEnabled[target] = enabled;
            }
            double opacity = 0;
            if (visible)
            {
                if (enabled)
                {
                    opacity = 1;
                }
                else
                {
                    opacity = disabledOpacity;
                }
            }
            else
            {
                opacity = 0;
            }
            target.Opacity = opacity;
            target.IsTapEnabled = visible;
            if (target is Control)
            {
                (target as Control).IsEnabled = visible;
            }
        }
        /// <summary>
        /// The old visibility is read from opacity above zero and the old enabled flag from the tap
        /// record, which is updated before the comparison. If neither changed the method returns.
        /// Otherwise it chooses a 300 ms fade in, fade out, brighten or dim; for example, a hidden
        /// close given (true, true) animates from 0 to 1 and turns taps on.
        /// </summary>
        private void ChangeButtonState(FrameworkElement target, bool enabled, bool visible, bool animated = true)
        {
            bool enabledOld = (buttonTapEnabled.ContainsKey(target) && buttonTapEnabled[target]);
            bool visibleOld = (target.Opacity > 0);
            if (!buttonTapEnabled.ContainsKey(target))
            {
                buttonTapEnabled.Add(target, enabled);
            }
            else
            {
                buttonTapEnabled[target] = enabled;
            }
            if (enabledOld == enabled && visibleOld == visible)
            {
                return;
            }
            var animation = new DoubleAnimation() { Duration = new Duration(TimeSpan.FromMilliseconds(300)), FillBehavior = FillBehavior.Stop };
            Storyboard.SetTargetProperty(animation, "Opacity");
            // A fade-in starts from 0 and turns taps on before the animation runs, so the element
            // is clickable while it fades in.
            if (visibleOld == false && visible == true)
            {
                animation.From = 0;
                animation.To = enabled ? 1.0 : disabledOpacity;
                target.IsTapEnabled = true;
            }
            else if (visibleOld == true && visible == false)
            {
                animation.From = target.Opacity;
                animation.To = 0;
                target.IsTapEnabled = false;
            }
            else if (visibleOld == true && enabledOld == false && enabled == true)
            {
                animation.From = target.Opacity;
                animation.To = 1;
            }
            else if (visibleOld == true && enabledOld == true && enabled == false)
            {
                animation.From = target.Opacity;
                animation.To = disabledOpacity;
            }
            else
            {
                return;
            }
            // IsEnabled copies IsTapEnabled, which only the fade-in and fade-out branches change,
            // so dimming or brightening leaves the control clickable.
            if (target is Control)
            {
                (target as Control).IsEnabled = target.IsTapEnabled;
            }
            // Every branch that reaches this point has set animation.To, so the final opacity can
            // be applied directly.
            if (!animated)
            {
                target.Opacity = (double)animation.To;
                return;
            }
            // The storyboard is local and is neither kept nor stopped by a later call.
            Storyboard.SetTarget(animation, target);
            var storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            target.Opacity = (double)animation.To;
            storyboard.Begin();
        }
        /// <summary>
        /// Acts only when the tap record enables the call-to-action: it reports the CTA action and
        /// the "postroll_click" tracking event, and in end-card mode also calls closeAsync(true).
        /// </summary>
        private void vg_cta_Tapped(object sender, RoutedEventArgs e)
        {
            try
            {
                if (buttonTapEnabled.ContainsKey(ctaBtn) && buttonTapEnabled[ctaBtn])
                {
                    getSdkInterface().actionAsync(ClickEvent.Action.CTA);
                    getSdkInterface().tpatAsync("postroll_click");
                    if (m_mode == Mode.EndcardMode)
                    {
                        getSdkInterface().closeAsync(true);
                    }
                }
            }
            catch (Exception exc)
            {
                Log?.Error(exc.ToString());
            }
        }
        /// <summary>
        /// While the label is hidden, a tap shows it; a tap while the label is enabled opens
        /// privacy and hides the label. If the label is enabled but still has opacity 0, the tap
        /// opens privacy rather than showing the label. While the label fades out after being
        /// disabled, its opacity is above 0, so the tap does nothing.
        /// </summary>
        private void vg_privacy_Tapped(object sender, RoutedEventArgs e)
        {
            try
            {
                if (buttonTapEnabled.ContainsKey(privacyText) && buttonTapEnabled[privacyText])
                {
                    getSdkInterface().openPrivacyAsync(null);
                    hidePrivacyText();
                }
                else if (privacyText.Opacity == 0)
                {
                    showPrivacyText();
                }
            }
            catch (Exception exc)
            {
                Log?.Error(exc.ToString());
            }
        }
        /// <summary>
        /// Opens privacy and hides the label only while the label's tap record is enabled.
        /// </summary>
        private void privacyText_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            try
            {
                if (buttonTapEnabled.ContainsKey(privacyText) && buttonTapEnabled[privacyText])
                {
                    getSdkInterface().openPrivacyAsync(null);
                    hidePrivacyText();
                }
            }
            catch (Exception exc)
            {
                Log?.Error(exc.ToString());
            }
        }
        /// <summary>
        /// Requests a close with the Close action only while the tap record enables close.
        /// </summary>
        private void vg_close_Tapped(object sender, RoutedEventArgs e)
        {
            try
            {
                if (buttonTapEnabled.ContainsKey(closeBtn) && buttonTapEnabled[closeBtn])
                {
                    getSdkInterface().RequestCloseWithAction(ClickEvent.Action.Close);
                }
            }
            catch (Exception exc)
            {
                Log?.Error(exc.ToString());
            }
        }
        /// <summary>
        /// Ignored outside video mode. Each call asks to show the call-to-action while it is
        /// enabled, which ChangeButtonState treats as a no-op once it is shown. Close is checked
        /// only while fully transparent: with showClose 5, progress 3 keeps it hidden and progress
        /// 5 fades it in; incentivized ads compare against showCloseIncentivized instead.
        /// </summary>
        public void UpdateVideoProgress(double progress)
        {
            if (m_mode != Mode.VideoMode)
            {
                return;
            }
            if (ctaEnabled)
            {
                ChangeButtonState(ctaBtn, true, true);
            }
            if (closeBtn.Opacity == 0)
            {
                if (progress >= (incentivized ? showCloseIncentivized : showClose))
                {
                    ChangeButtonState(closeBtn, true, true);
                }
            }
        }
    }
}
