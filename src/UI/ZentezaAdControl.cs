/*
 * Defines a XAML UserControl that is configured through plain auto-properties and reports ad
 * activity through events. The properties cover the app and user identity, the endpoint, namespace
 * and placements, sound, start-up behaviour, and the text of the incentivized dialog. The events
 * cover diagnostics, the end of initialization, ad start and end, changes to playability, and
 * video views. The other part of the class, in ZentezaBannerControl.cs, holds its body.
 */
using System;
using Windows.UI.Xaml.Controls;

namespace DraleRel.UI
{
    /// <summary>
    /// The DraleRel.UI.ZentezaAdControl object displays an ad in the user interface (UI).
    /// You should only use this if you are rendering your own ad experience. Most developers
    /// will be using the specific ad formats api's.
    /// </summary>
    public sealed partial class ZentezaAdControl : UserControl
    {
        public string ApiEndpoint { get; set; }
        public bool AutoRun { get; set; }
        public bool CleanStart { get; set; }
        /// <summary>
        /// IsBannerAd marks the control as a banner host rather than a full-screen ad.
        /// </summary>
        public bool IsBannerAd { get; set; }
        public string NameSpace { get; set; }
        /// <summary>
        /// Placement holds one placement, while Placements is also a single string rather than an
        /// array.
        /// </summary>
        public string Placement { get; set; }

        /// <summary>
        /// Diagnostic uses DiagnosticLogEvent, not the DiagnosticLogEvent used by the internal
        /// environment.
        /// </summary>
        public event EventHandler<DiagnosticLogEvent> Diagnostic;
        public event EventHandler<AdEndEventArgs> OnAdEnd;
        public event EventHandler<AdPlayableEventArgs> OnAdPlayableChanged;
        public event EventHandler<AdEventArgs> OnAdStart;
        public event EventHandler<ConfigEventArgs> OnInitCompleted;
        public event EventHandler<AdViewEventArgs> OnVideoView;
    }
}
