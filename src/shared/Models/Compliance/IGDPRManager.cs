/*
 * Manages GDPR consent: an enabled switch with a change event, whether consent is required, and
 * the dialog's title, message and button texts. Status is updated either by the publisher, with a
 * message version, or by the modal dialog, and can be reset to unknown. CheckForConsent takes the
 * player, the ad and a log, and AsUrlPost and AsRealtimeAdUrlPost return key-value pairs for
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DraleRel.adplay;
using DraleRel.shared.Views.Compliance;
using Windows.Foundation.Metadata;

namespace DraleRel.shared.Models.Compliance
{
    interface IGDPRManager
    {
        bool GDPREnabled { get; set; }

        event Action<bool> GdprEnabledChanged;

        bool ConsentRequired { get; }
        string ConsentTitle { get; set; }
        string ConsentMessage { get; set; }
        string ConsentAcceptButtonText { get; set; }
        string ConsentDenyButtonText { get; set; }

        void UpdateConsentStatusByPublisher(ZentezaConsentStatusInternal status, string version);

        void UpdateConsentStatusByModalDialog(ZentezaConsentStatusInternal status);

        void ResetConsentStatusToUnknown();

        Dictionary<string, string> AsUrlPost();
        
        Dictionary<string, string> AsRealtimeAdUrlPost();

        Task<bool> CheckForConsent(IAdViewPlay player, AdBundle ad, IDiagnosticLog log);

        void SetupDialogText(GdprView view);

        ZentezaConsentStatusInternal GetInternalConsentStatus();

        void WatchForTimeout();

        void CheckWatchForTimeout();

        string GetConsentMessageVersion();
    }
}
