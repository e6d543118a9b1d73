/*
 * Turns one command request from the ad creative into a call on the SDK command interface. The
 * factory looks the command name (as the bridge passes it, lower case, e.g. "usecustomclose") up in
 * a fixed table and returns null for names it does not know, which the mediator still reports as
 * complete. Each table entry reads its arguments from the request's parameter dictionary, whose
 * keys and values also arrive in lower case and still URL-escaped. Commands that end the ad (close,
 * error) do not ask for a completion notice, since no page is left to receive it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DraleRel.adplay
{
    sealed class MRAIDCommand
    {
        private readonly Func<MRAIDCommand, Task<bool>> handler;
        private readonly bool needNotifyComplete;

        internal ISDKCommandInterface SDKInterface { get; }
        internal Dictionary<string, string> CommandParams { get; }

        internal MRAIDCommand(Func<MRAIDCommand, Task<bool>> handler, bool needNotifyComplete,
            Dictionary<string, string> commandParams, ISDKCommandInterface sdkInterface)
        {
            this.handler = handler;
            this.needNotifyComplete = needNotifyComplete;
            this.CommandParams = commandParams ?? new Dictionary<string, string>();
            this.SDKInterface = sdkInterface;
        }

        public bool IsNeedNotifyComplete()
        {
            return needNotifyComplete;
        }

        public Task<bool> runCommand()
        {
            return handler(this);
        }

        /// <summary>
        /// Returns the named parameter, or null when it is missing. A request carrying exactly one
        /// parameter gives that value whatever the page named it, so single-argument commands do not
        /// depend on the page's spelling of the key.
        /// </summary>
        internal string Param(string key)
        {
            string value;
            if (CommandParams.TryGetValue(key, out value))
            {
                return value;
            }
            return CommandParams.Count == 1 ? CommandParams.Values.First() : null;
        }

        /// <summary>
        /// Like Param, but with URL escapes such as %20 decoded; a missing parameter gives null.
        /// </summary>
        internal string UnescapedParam(string key)
        {
            string value = Param(key);
            return value == null ? null : Uri.UnescapeDataString(value);
        }
    }

    static class MRAIDCommandFactory
    {
        private sealed class Entry
        {
            public Func<MRAIDCommand, Task<bool>> Handler;
            public bool NeedNotifyComplete = true;
        }

        /// <summary>
        /// Keyed case-insensitively, so "setOrientationProperties" and "setorientationproperties"
        /// find the same entry.
        /// </summary>
        private static readonly Dictionary<string, Entry> s_commands = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase)
        {
            { Constants.API_CLOSE, new Entry { Handler = c => c.SDKInterface.closeAsync(false), NeedNotifyComplete = false } },
            { Constants.API_ERROR, new Entry { Handler = c => c.SDKInterface.errorAsync(c.UnescapedParam("message")), NeedNotifyComplete = false } },
            { Constants.API_DOWNLOAD, new Entry { Handler = c => c.SDKInterface.actionAsync(ClickEvent.Action.Download) } },
            { Constants.API_REPLAY, new Entry { Handler = c => c.SDKInterface.actionAsync(ClickEvent.Action.Replay) } },
            // Both privacy commands open the given page, or the default privacy page without one.
            { Constants.API_PRIVACY, new Entry { Handler = c => c.SDKInterface.openPrivacyAsync(c.Param("url")) } },
            { Constants.API_OPENPRIVACY, new Entry { Handler = c => c.SDKInterface.openPrivacyAsync(c.Param("url")) } },
            // openAsync decodes the escaped URL itself.
            { Constants.API_OPEN, new Entry { Handler = c => c.SDKInterface.openAsync(c.Param("url")) } },
            { Constants.API_TPAT, new Entry { Handler = c => c.SDKInterface.tpatAsync(c.Param("event")) } },
            { Constants.API_USERINTERFACTION, new Entry { Handler = c => c.SDKInterface.userInteraction(c.Param("event")) } },
            { Constants.API_ACTIONWITHVALUE, new Entry { Handler = c => c.SDKInterface.actionWithValue(c.CommandParams.GetValueOrDefault("event"), c.CommandParams.GetValueOrDefault("value")) } },
            // Values are "visible", "invisible" or "gone"; the last two hide the SDK close button.
            { Constants.API_USECUSTOMCLOSE, new Entry { Handler = c => c.SDKInterface.useCustomCloseAsync(c.Param("sdkclosebuttonstate")) } },
            // "true" hides the SDK privacy button.
            { Constants.API_USECUSTOMPRIVACY, new Entry { Handler = c => c.SDKInterface.useCustomPrivacyAsync(c.Param("usecustomprivacy")) } },
            { Constants.API_SETORIENTATION, new Entry { Handler = c => c.SDKInterface.setOrientationPropertiesAsync(parseOrientation(c.Param("forceorientation"))) } },
            { Constants.API_SUCCESSFULVIEW, new Entry { Handler = c => Task.FromResult(c.SDKInterface.mraidSuccessfulView()) } },
            // "opted_in" or "opted_out"; any other value is treated as a refusal by the SDK side.
            { Constants.API_CONSENTACTION, new Entry { Handler = c => c.SDKInterface.setGdprConsent(c.Param("event")) } },
        };

        /// <summary>
        /// Returns null for an unknown command or a missing SDK interface; the mediator then skips
        /// running and still notifies completion.
        /// </summary>
        public static MRAIDCommand createMRAIDCommand(string command, Dictionary<string, string> commandParams, ISDKCommandInterface sdkInterface)
        {
            Entry entry;
            if (command == null || sdkInterface == null || !s_commands.TryGetValue(command, out entry))
            {
                return null;
            }
            return new MRAIDCommand(entry.Handler, entry.NeedNotifyComplete, commandParams, sdkInterface);
        }

        /// <summary>
        /// "portrait" and "landscape" lock the display; "none", a missing value or anything else
        /// lets it rotate freely.
        /// </summary>
        private static OrientationProperties parseOrientation(string value)
        {
            OrientationProperties properties = new OrientationProperties();
            switch (value)
            {
                case Constants.APIPARAM_PORTARIT:
                    properties.forceOrientation = ScreenOrientation.Portrait;
                    break;
                case Constants.APIPARAM_LANDSCAPE:
                    properties.forceOrientation = ScreenOrientation.Landscape;
                    break;
                default:
                    properties.forceOrientation = ScreenOrientation.AutoRotate;
                    break;
            }
            return properties;
        }
    }
}
