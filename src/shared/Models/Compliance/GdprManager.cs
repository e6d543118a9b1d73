/*
 * Keeps the user's data-protection consent in the namespace's persistent settings and formats it
 * as form fields for server requests. Consent is recorded either by the publisher or by the modal
 * dialog. Recording a known status stamps the current time and a message version, while Unknown
 * clears both. CheckForConsent builds the dialog on the UI thread and sets a persisted watch flag
 * before showing it. UpdateConsentStatusByModalDialog clears that flag when it records a choice;
 * if CheckWatchForTimeout later finds the flag still set and the status still Unknown, it records
 * a denial by timeout.
 */
namespace DraleRel.shared.Models.Compliance
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices.WindowsRuntime;
    using System.Threading.Tasks;
    using DraleRel.shared.CrossCuttingConcerns;
    using DraleRel.shared.Views.Compliance;
    using DraleRel.utils;
    using Windows.UI.Xaml;

    internal class GdprManager : LoggableBase<GdprManager>, IGDPRManager
    {
        public const int hiddenZentezaTimeoutStatus = 30;
        public const int hiddenZentezaUnknownStatus = 40;

        /// <summary>
        /// Status strings sent to the server; GetGdprConsentStatusInServerFormat maps each internal
        /// status to one of these.
        /// </summary>
        private const string k_serverOptedIn = "opted_in";
        private const string k_serverOptedOut = "opted_out";
        private const string k_serverOptedOutByTimeout = "opted_out_by_timeout";
        private const string k_serverUnknown = "unknown";
        /// <summary>
        /// Source strings sent to the server, chosen by GdprConsentSourceInServerFormat from the
        /// stored source kind.
        /// </summary>
        internal const string k_serverPublisherSource = "publisher";
        internal const string k_serverModalDialogSource = "zenteza_modal";

        public GdprManager(string nameSpace) : base(nameSpace) { }

        public event Action<bool> GdprEnabledChanged;

        private bool m_gdprEnabled;
        /// <summary>
        /// The setter raises GdprEnabledChanged on every assignment, even when the value is
        /// unchanged. A throwing subscriber is logged rather than passed to the caller, but
        /// subscribers after it in the invocation list are then not called.
        /// </summary>
        public bool GDPREnabled
        {
            get
            {
                return this.m_gdprEnabled;
            }
            set
            {
                this.m_gdprEnabled = value;
                try
                {
                    this.GdprEnabledChanged?.Invoke(this.m_gdprEnabled);
                }
                catch (Exception exception)
                {
                    this.m_log.Error("GDPREnabled event", exception);
                }
            }
        }

        /// <summary>
        /// Optional dialog text; SetupDialogText copies only non-blank values, so null or
        /// whitespace keeps the view's own text.
        /// </summary>
        public string ConsentTitle { get; set; }
        public string ConsentMessage { get; set; }
        public string ConsentAcceptButtonText { get; set; }
        public string ConsentDenyButtonText { get; set; }

        /// <summary>
        /// True only while the stored status is Unknown; any recorded decision, including a
        /// timeout, ends it until the status is reset to Unknown.
        /// </summary>
        public bool StillNeedUserConsent
        {
            get
            {
                return InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings.GdprConsentStatus == ZentezaConsentStatusInternal.ZentezaConsentUnknown;
            }
        }

        /// <summary>
        /// Both parts must hold: with GDPREnabled false, no dialog is shown whatever the stored
        /// status is.
        /// </summary>
        public bool ConsentRequired => this.GDPREnabled && this.StillNeedUserConsent;

        public void UpdateConsentStatusByPublisher(ZentezaConsentStatusInternal status, string version)
        {
            this.UpdateConsentStatus(status, GdprConsentSourceKind.Publisher, version);
        }

        /// <summary>
        /// The watch flag is cleared first so that a later CheckWatchForTimeout cannot overwrite
        /// this choice with a timeout. The version recorded is the one last stored from the server.
        /// </summary>
        public void UpdateConsentStatusByModalDialog(ZentezaConsentStatusInternal status)
        {
            this.StopWatchingForTimeout();
            var version = InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings.GdprLastConsentMessageVersionFromServer;
            this.UpdateConsentStatus(status, GdprConsentSourceKind.ZentezaModal, version);
        }

        /// <summary>
        /// Status and source are always written. Unknown zeroes the timestamp and nulls the
        /// version, so the server formatters then send 0 and an empty value. Any other status gets
        /// the current timestamp and the given version, which may itself be null.
        /// </summary>
        internal void UpdateConsentStatus(ZentezaConsentStatusInternal status, GdprConsentSourceKind source, string version)
        {
            var environmentPersistentSettings = InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings;

            environmentPersistentSettings.GdprConsentStatus = status;
            environmentPersistentSettings.GdprConsentSource = source;

            if (status.Equals(ZentezaConsentStatusInternal.ZentezaConsentUnknown))
            {
                environmentPersistentSettings.GdprConsentTimestamp = 0;
                environmentPersistentSettings.GdprConsentMessageVersion = null;
            }
            else
            {
                environmentPersistentSettings.GdprConsentTimestamp = MiscUtils.GetTimeStamp();
                environmentPersistentSettings.GdprConsentMessageVersion = version;
            }
        }

        /// <summary>
        /// Unlike UpdateConsentStatus with Unknown, this also forces the source back to Publisher.
        /// </summary>
        public void ResetConsentStatusToUnknown()
        {
            InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings.GdprConsentStatus = ZentezaConsentStatusInternal.ZentezaConsentUnknown;
            InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings.GdprConsentTimestamp = 0;
            InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings.GdprConsentSource = GdprConsentSourceKind.Publisher;
            InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings.GdprConsentMessageVersion = null;
        }

        public ZentezaConsentStatusInternal GetInternalConsentStatus()
        {
            return InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings.GdprConsentStatus;
        }
      
        public string GetConsentMessageVersion()
        {
            return InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings.GdprConsentMessageVersion;
        }

        /// <summary>
        /// Consent fields for general requests; the timestamp is sent as its number text, which is
        /// "0" while the status is Unknown.
        /// </summary>
        public Dictionary<string, string> AsUrlPost()
        {
            return new Dictionary<string, string>
            {
                { "user[gdpr][consent_status]", this.GdprConsentStatusInServerFormat() },
                { "user[gdpr][consent_source]", this.GdprConsentSourceInServerFormat() },
                { "user[gdpr][s(consent_message_version)]", this.GdprConsentMessageVersionInServerFormat() },
                { "user[gdpr][consent_timestamp]", InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings.GdprConsentTimestamp.ToString() }
            };
        }

        /// <summary>
        /// Same four values as AsUrlPost, under the consent[gdpr] keys used for realtime ad
        /// requests.
        /// </summary>
        public Dictionary<string, string> AsRealtimeAdUrlPost()
        {
            return new Dictionary<string, string>
            {
                { "consent[gdpr][status]", this.GdprConsentStatusInServerFormat() },
                { "consent[gdpr][source]", this.GdprConsentSourceInServerFormat() },
                { "consent[gdpr][s(message_version)]", this.GdprConsentMessageVersionInServerFormat() },
                { "consent[gdpr][timestamp]", InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings.GdprConsentTimestamp.ToString() }
            };
        }

        /// <summary>
        /// Unknown always yields the empty value, even if a version is stored. A blank version also
        /// yields it: status Accepted with version "  " gives Constants.k_emptyJsonValue.
        /// </summary>
        private string GdprConsentMessageVersionInServerFormat()
        {
            if (InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings.GdprConsentStatus == ZentezaConsentStatusInternal.ZentezaConsentUnknown)
            {
                return Constants.k_emptyJsonValue;
            }
            var version = InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings.GdprConsentMessageVersion;
            return (string.IsNullOrWhiteSpace(version)) ? Constants.k_emptyJsonValue : version;
        }

        /// <summary>
        /// Any source value outside the two known kinds is logged and reported as the publisher
        /// source.
        /// </summary>
        private string GdprConsentSourceInServerFormat()
        {
            switch (InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings.GdprConsentSource)
            {
                case GdprConsentSourceKind.Publisher:
                    return k_serverPublisherSource;
                case GdprConsentSourceKind.ZentezaModal:
                    return k_serverModalDialogSource;
                default:
                    this.m_log.Error("Bad GDPR Consent Status -- sending server 'unknown'");
                    return k_serverPublisherSource;
            }
        }

        private string GdprConsentStatusInServerFormat()
        {
            return GetGdprConsentStatusInServerFormat(InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings.GdprConsentStatus);
        }

        /// <summary>
        /// Static so the mapping can be used without an instance; Unknown and any unlisted value
        /// both map to "unknown".
        /// </summary>
        internal static string GetGdprConsentStatusInServerFormat(ZentezaConsentStatusInternal status)
        {
            switch (status)
            {
                case ZentezaConsentStatusInternal.ZentezaConsentAccepted:
                    return k_serverOptedIn;
                case ZentezaConsentStatusInternal.ZentezaConsentDenied:
                    return k_serverOptedOut;
                case ZentezaConsentStatusInternal.VungledDeniedByTimeout:
                    return k_serverOptedOutByTimeout;
                case ZentezaConsentStatusInternal.ZentezaConsentUnknown:
                default:
                    return k_serverUnknown;
            }
        }

        /// <summary>
        /// Returns false when the dialog is skipped (consent not required, no ad, or an ad type
        /// other than the two listed). Once it gets past those checks it returns true, including
        /// when an exception was caught and logged.
        /// </summary>
        public async Task<bool> CheckForConsent(adplay.IAdViewPlay player, AdBundle ad, IDiagnosticLog log)
        {
            GdprView view = null;
            try
            {
                this.m_log.Info("Checking for GDPR Consent");

                if (!this.ConsentRequired) //NOTE: dont show modal if consent is completed
                {
                    this.m_log.Info("GDPR Consent is not required");
                    return false;
                }

                if (ad == null)
                {
                    this.m_log.Info("We don't have an Ad for GDPR");
                    return false;
                }


                if (!"zenteza_local".Equals(ad.AdType) && !"zenteza_streaming".Equals(ad.AdType))
                {
                    log.Info($"Don't show native GDPR; Ad is {ad.AdType}");
                    return false;
                }

                // The view is created on the UI thread and assigned to the captured local; if it
                // is still null afterwards, view.ShowConsentDialog throws and the catch below logs
                // it.
                await Task.Run(async () =>
                {
                    await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                    {
                        log.Info("finding parent for GDPR dialog");
                        var parent = MiscUtils.FindDialogParent(player);
                        log.Info($"Found parent for GDPR dialog {parent != null}");

                        log.Info("setup GDPR view");
                        view = new GdprView(player.AdContext.Namespace, parent);

                        log.Info("setup text");
                        this.SetupDialogText(view);

                        log.Info("GDPR Watch for timeout");
                        // The flag is set before the dialog is shown, so until a button choice
                        // clears it, CheckWatchForTimeout will treat the consent as timed out.
                        this.WatchForTimeout();
                    }, log);
                });

                log.Info("GDPR Show dialog");
                await view.ShowConsentDialog();
                log.Info("Done showing GDPR dialog");
            }
            catch (Exception exception)
            {
                log.Error("Couldn't check GDPR", exception);
            }

            return true;
        }

        /// <summary>
        /// Sets the persisted flag only while consent is required and the status is still Unknown;
        /// otherwise it returns without touching the flag.
        /// </summary>
        public void WatchForTimeout()
        {
            if (!this.ConsentRequired)
            {
                return;
            }

            var persistentSettings = InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings;
            if (persistentSettings.GdprConsentStatus != ZentezaConsentStatusInternal.ZentezaConsentUnknown)
            {
                this.m_log.Warn("Not watching for GDPR Consent Timeout, because we've already set a value.");
                return;
            }

            persistentSettings.WatchForGDPRTimeout = true;
        }

        private void StopWatchingForTimeout()
		{
			InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings.WatchForGDPRTimeout = false;
		}

        /// <summary>
        /// The flag is cleared before the status check, so each watch is acted on at most once.
        /// Example: flag set and status Unknown gives status VungledDeniedByTimeout, source
        /// ZentezaModal, the current timestamp and the last server version. The server then sees
        /// "opted_out_by_timeout" from "zenteza_modal". Exceptions are logged and not rethrown.
        /// </summary>
        public void CheckWatchForTimeout()
        {
            try
            {
                var persistentSettings = InstanceManager.Environemnt[this.m_nameSpace].PersistentSettings;
                if (persistentSettings.WatchForGDPRTimeout)
                {
                    this.StopWatchingForTimeout();
                    if (persistentSettings.GdprConsentStatus == ZentezaConsentStatusInternal.ZentezaConsentUnknown)
                    {
                        this.UpdateConsentStatusByModalDialog(ZentezaConsentStatusInternal.VungledDeniedByTimeout);
                        this.m_log.Info("User didn't click on GDPR dialog button -- setting Consent to Timeout");
                    }
                }
            }
            catch (Exception exception)
            {
                this.m_log.Error("Check for Watch Timeout", exception);
            }
        }

        /// <summary>
        /// Overrides the view's text only with non-blank values. CheckForConsent calls it inside
        /// the UI-thread action right after the view is created.
        /// </summary>
        public void SetupDialogText(GdprView view)
        {
            if (!string.IsNullOrWhiteSpace(this.ConsentTitle))
            {
                view.Title = this.ConsentTitle;
            }

            if (!string.IsNullOrWhiteSpace(this.ConsentMessage))
            {
                view.DescriptiveText = this.ConsentMessage;
            }

            if (!string.IsNullOrWhiteSpace(this.ConsentAcceptButtonText))
            {
                view.PrimaryButtonText = this.ConsentAcceptButtonText;
            }

            if (!string.IsNullOrWhiteSpace(this.ConsentDenyButtonText))
            {
                view.SecondaryButtonText = this.ConsentDenyButtonText;
            }
        }
    }
}
