/*
 * Declares three contracts that link a playing ad with its host. IJSCommandInterface sends
 * completion, property-change, video-complete and close-request notices toward the ad's script.
 * IKeyInput raises key events once started. ISDKCommandInterface carries the ad's requests to the
 * host, such as tracking, clicks, opening URLs, resizing and expanding, video playback, consent
 * and closing.
 */
using System;
using DraleRel.adplay;

namespace DraleRel.adplay
{
    interface IJSCommandInterface
    {
        System.Threading.Tasks.Task<bool> notifyCommandComplete(string command);
        System.Threading.Tasks.Task<bool> notifyPropertiesChange(Windows.Data.Json.JsonObject changedProperties);
        System.Threading.Tasks.Task<bool> fireVideoCompleteEvent();
        System.Threading.Tasks.Task<bool> requestMRAIDClose();
    }
}
namespace DraleRel.adplay
{
    interface IKeyInput : IDisposable
    {
        /// <summary>
        /// Handlers receive KeyInputEvent arguments; the source is IDisposable, so its owner
        /// disposes it when listening ends.
        /// </summary>
        event EventHandler<KeyInputEvent> onKeyEvent;
        bool start();
    }
}
namespace DraleRel.adplay
{
    using global::DraleRel;
    using global::System.Threading.Tasks;
    using System.Threading;
    using global::Windows.Data.Json;
    using global::Windows.System;

    interface ISDKCommandInterface
    {
        AdBundle Ad { get; }
        /// <summary>
        /// Both members are settable. Cancelling the stored CancellationTokenSource signals every
        /// token taken from it.
        /// </summary>
        int DialogResult { get; set; }
        CancellationTokenSource CancelDialogSource { get; set; }

        Task<bool> errorAsync(string errorMessage);
        Task<bool> tpatAsync(string name);
        Task<bool> actionAsync(ClickEvent.Action action);

        Task<bool> userInteraction(string actionString);
        Task<bool> actionWithValue(string actionString, string valueString);
        Task<bool> playHTML5VideoAsync(string selector);

        /// <summary>
        /// url defaults to null, so callers may request the privacy page without naming one.
        /// </summary>
        Task<bool> openPrivacyAsync(string url = null);
        Task<bool> openAsync(string url);
        Task<bool> setOrientationPropertiesAsync(OrientationProperties properties);
        Task<bool> useCustomCloseAsync(string value);
        Task<bool> useCustomPrivacyAsync(string value);
        /// <summary>
        /// forceClose defaults to false, so a plain call asks for an ordinary close.
        /// </summary>
        Task<bool> closeAsync(bool forceClose = false);
        Task<bool> playVideoAsync(string url, string captionUrl);
        Task<bool> expandAsync(ExpandProperties properties);
        Task<bool> resizeAsync(ResizeProperties properties);
        Task<bool> storePictureAsync(string url);
        Task<bool> createCalendarEventAsync();
        Task<bool> reportVideoPlayProgress(double progress, double percentComplete);
        Task<bool> reportVideoPlayFinished();
        Task<bool> isCloseBtnEnabledInWidgetView();
        Task<bool> isFullVideoClickableInWidgetView();
        /// <summary>
        /// Unlike the members around it, this check is synchronous and returns its bool directly.
        /// </summary>
        bool mraidSuccessfulView();
        Task<bool> RequestCloseWithAction(ClickEvent.Action extraAction);
        Task<bool> setGdprConsent(string v);
    }
}
