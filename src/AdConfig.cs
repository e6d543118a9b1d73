/*
 * Windows Runtime class holding per-ad display settings such as container, reward dialog text,
 * sound, volume, orientation, user and placement. Extra hands out the stored array itself, so
 * callers changing its elements change this object's data. Clone builds a new instance by
 * assigning each listed setting one by one; Extra is not among them, and reference-type settings
 * end up shared with the original.
 */
using System;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace DraleRel
{
    [MarshalingBehavior(MarshalingType.Agile), Threading(ThreadingModel.Both), Version(101384192u), Activatable(101384192u)]
    public sealed partial class AdConfig : IAdConfigClass
    {
        public string[] Extra
        {
            get
            {
                return _extra;
            }
        }

        private string[] _extra;

        public AdConfig Clone()
        {
            AdConfig tempConfig = new AdConfig
            {
                AdContainer = AdContainer,
                Incentivized = Incentivized,
                Orientation = Orientation,
                SoundEnabled = SoundEnabled,
                Volume = Volume,
                IncentivizedDialogTitle = IncentivizedDialogTitle,
                IncentivizedDialogBody = IncentivizedDialogBody,
                IncentivizedDialogCloseButton = IncentivizedDialogCloseButton,
                IncentivizedDialogContinueButton = IncentivizedDialogContinueButton,
                UserId = UserId,
                Placement = Placement,
                BackButtonImmediatelyEnabled = BackButtonImmediatelyEnabled
            };

            return tempConfig;
        }
    }
}
