/*
 * The Windows Runtime class, factory and static interfaces that the runtime classes name, and the
 * state those classes carry: the settings and event data that their constructors and the SDK's
 * callers read and write.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace DraleRel
{
    /// <summary>
    /// These interfaces declare no members, so a class that lists one takes on no obligations, and
    /// adding a member to any of them would make every class that names it implement that member.
    /// </summary>
    internal interface IAdConfigClass { }
    internal interface IAdEndEventArgsClass { }
    internal interface IAdEndEventArgsFactory { }
    internal interface IAdEventArgsClass { }
    internal interface IAdEventArgsFactory { }
    internal interface IAdFactoryClass { }
    internal interface IAdFactoryStatic { }
    internal interface IAdPlacementConfigClass { }
    internal interface IAdPlacementConfigFactory { }
    internal interface IAdPlayableEventArgsClass { }
    internal interface IAdPlayableEventArgsFactory { }
    internal interface IAdViewEventArgsClass { }
    internal interface IAdViewEventArgsFactory { }
    internal interface IDiagnosticLogEventClass { }
    internal interface IZentezaAdClass { }
    internal interface IWindowUtilsClass { }
    internal interface IZentezaAdControlClass { }
    internal interface IAdDisplayViewInterface { }

    public sealed partial class AdConfig
    {
        /// <summary>
        /// The element the ad is shown in; null shows it full screen.
        /// </summary>
        public UserControl AdContainer { get; set; }
        public bool Incentivized { get; set; }
        /// <summary>
        /// Orientation is internal, so code outside the assembly cannot set it, and an AdConfig
        /// that nobody sets it on holds the enum's zero value.
        /// </summary>
        internal ScreenOrientation Orientation { get; set; }
        /// <summary>
        /// A fresh AdConfig, such as the one the example host passes to each play, has sound on and
        /// Volume at 1.0, while Incentivized and BackButtonImmediatelyEnabled start false.
        /// </summary>
        public bool SoundEnabled { get; set; } = true;
        public double Volume { get; set; } = 1.0;
        public string IncentivizedDialogTitle { get; set; }
        public string IncentivizedDialogBody { get; set; }
        public string IncentivizedDialogCloseButton { get; set; }
        public string IncentivizedDialogContinueButton { get; set; }
        public string UserId { get; set; }
        public string Placement { get; set; }
        public bool BackButtonImmediatelyEnabled { get; set; }
    }

    public sealed partial class AdEndEventArgs
    {
        /// <summary>
        /// These are get-only auto-properties, so only a constructor of this class can set them,
        /// and a handler sees values that stay fixed for as long as it holds the object.
        /// </summary>
        public string Id { get; }
        public string Placement { get; }
        public bool CallToActionClicked { get; }
        public bool IsCompletedView { get; }
        public TimeSpan WatchedDuration { get; }
        public bool MSFTNotify { get; }
    }

    public sealed partial class AdEventArgs
    {
        public string Id { get; }
        public string Placement { get; }
        public string CampaignID { get; }
        public string CreativeID { get; }
    }

    public sealed partial class AdPlacementConfig
    {
        public string ReferenceId { get; }
        public bool IsAutoCached { get; }
        public bool IsIncentivized { get; }
        public bool IsHeaderBidding { get; }
        public int MaxHeaderBiddingCache { get; }
    }

    public sealed partial class AdPlayableEventArgs
    {
        public bool AdPlayable { get; }
        public string Placement { get; }
    }

    public sealed partial class AdViewEventArgs
    {
        public bool IsCompletedView { get; }
        public TimeSpan WatchedDuration { get; }
        public TimeSpan VideoDuration { get; }
        public string Id { get; }
        public string Placement { get; }
    }

    public sealed partial class ConfigEventArgs
    {
        public bool Initialized { get; }
        /// <summary>
        /// Callers in this document guard Placements against null with ?? or ?. before reading it.
        /// </summary>
        public AdPlacementConfig[] Placements { get; }
        public string ErrorMessage { get; }
    }

    public sealed partial class DiagnosticLogEvent
    {
        /// <summary>
        /// Unlike the other event data, DiagnosticLogEvent has public setters, and Level is
        /// internal, so handlers outside the assembly can read Type, Message and Exception but
        /// never see the level.
        /// </summary>
        internal LogLevel Level { get; set; }
        public Type Type { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }
}
