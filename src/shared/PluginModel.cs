/*
 * Checks the publisher's configured plugin name against a fixed list of three names. A valid name,
 * joined with its version, is stored on the namespace's environment. The outcome is kept in static
 * message and error fields, and ShowStartupMessages later logs them. SetupPluginHeaderString must
 * therefore run before ShowStartupMessages for anything to appear. The fields are static and never
 * cleared, so they are shared by all namespaces and keep values from earlier calls.
 */
using System.Linq;
using DraleRel.shared;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared
{
    /// <summary>
    /// This is a utility class for managing the Zenteza Plugin.
    /// </summary>
    internal class PluginModel
    {
        /// <summary>
        /// The valid plugin names the Zenteza ecosystem recognizes.  
        /// This list is unlikely to mutate. 
        /// 1/10/17 -- Updated to include inmobi name.
        /// </summary>
        private static string[] validPluginNames = new[] { "unity", "marmalade", "inmobi" };

        /// <summary>
        /// The logger instance for message/error display
        /// </summary>
        private static IDiagnosticLog s_log = null;

        /// <summary>
        /// The startup message
        /// </summary>
        private static string s_startupMessage = string.Empty;

        /// <summary>
        /// The startup error
        /// </summary>
        private static string s_startupError = string.Empty;

        /// <summary>
        /// Setups the plugin header string.
        /// </summary>
        /// <param name="nameSpace">The name space.</param>
        /// <param name="cfg">The CFG.</param>
        internal static void SetupPluginHeaderString(string nameSpace, AdInitConfig cfg)
        {
            // A null, empty or whitespace name counts as unset and produces an informational
            // message, not an error.
            if (!string.IsNullOrWhiteSpace(cfg.PluginName))
            {
                // Only the comparison is lowercased: a configured "Unity" with version "5.6"
                // matches "unity", yet the stored header keeps the original casing as "Unity/5.6".
                if (validPluginNames.Contains(cfg.PluginName.ToLower()))
                {
                    InstanceManager.Environemnt[nameSpace].PluginName = string.Format("{0}/{1}", cfg.PluginName, cfg.PluginVersion);
                    s_startupMessage = string.Format("The publisher has set the plugin as {0}.", InstanceManager.Environemnt[nameSpace].PluginName);
                }
                else
                {
                    // An invalid name leaves the environment's PluginName untouched, and any
                    // message set by an earlier call remains alongside this error.
                    s_startupError = string.Format("The publisher has set an invalid plugin name, {0}.", cfg.PluginName);
                }
            }
            else
            {
                s_startupMessage = string.Format("The publisher has not set a plugin name.");
            }
        }

        /// <summary>
        /// Shows any startup messages.
        /// </summary>
        /// <param name="nameSpace">The name space.</param>
        internal static void ShowStartupMessages(string nameSpace)
        {
            // The logger comes from the namespace passed on the first call and is cached for every
            // later call, whatever namespace those calls pass.
            if (s_log == null) { s_log = InstanceManager.Environemnt[nameSpace].GetLogger<PluginModel>(); }
            if (!string.IsNullOrWhiteSpace(s_startupMessage))
            {
                s_log?.Info(s_startupMessage);
            }
            if (!string.IsNullOrWhiteSpace(s_startupError))
            {
                s_log?.Error(s_startupError);
            }
        }
    }
}
