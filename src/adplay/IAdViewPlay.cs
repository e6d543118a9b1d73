/*
 * Defines a disposable ad player. It takes a config, the publisher's view and a placement, loads
 * an ad bundle for a session with an optional timeout, and plays or pauses the ad. It reports
 * start and end through OnStartEnd and exposes the page, ad and context it holds.
 */
namespace DraleRel.adplay
{
    using global::DraleRel.adplay;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text;
    using global::System.Threading.Tasks;

    using global::Windows.Data.Json;
    using global::Windows.UI.Xaml.Controls;
    using Windows.UI.Xaml;
    using Windows.Foundation;

    interface IAdViewPlay : IDisposable
    {
        event EventHandler<StartEndEvent> OnStartEnd;

        Task<bool> LoadAdAsync(AdBundle ad, AdSession session, TimeSpan? timeout = null);
        Task<bool> PlayAd();
        bool EndUnexpectedly { get; }
        bool IsStreaming { get; }
        AdBundle Ad { get; }
        AdContext AdContext { get; }
        Page Page { get; }
        string Placement { get; }

        Task Initialize(AdConfig config, UIElement publisherView, string placement);
        bool PauseAd(bool pause);
        void SetAdDimensions(int width, int height);
    }
}
