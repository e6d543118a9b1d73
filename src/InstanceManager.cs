/*
 * Keeps one process-wide static map from namespace strings to environments. An environment is
 * registered once per namespace and then looked up by name. Shutting a namespace down removes it
 * from the map before disposing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraleRel
{
    class InstanceManager
    {
        /// <summary>
        /// Falls back to the entry keyed "default" when the namespace is absent. If neither key is
        /// present, it throws ArgumentOutOfRangeException.
        /// </summary>
        public IEnvironment GetValue(String ns)
        {
            if (Environemnt.ContainsKey(ns))
            {
                return Environemnt[ns];
            }
            if (Environemnt.ContainsKey("default"))
            {
                return Environemnt["default"];
            }
            throw new ArgumentOutOfRangeException();
        }


        public static Dictionary<String, IEnvironment> Environemnt = new Dictionary<String, IEnvironment>();

        public static String GetDefaultNameSpace()
        {
            if (Environemnt == null)
            {
                return null;
            }
            // Dictionary key order is not guaranteed, so this is whichever key enumerates first.
            // FirstOrDefault gives null when nothing is registered.
            return Environemnt.Keys.FirstOrDefault();
        }

        public static void RegisterNameSpace(String ns, IEnvironment factory)
        {
            if (Environemnt.ContainsKey(ns))
            {
                throw new InvalidOperationException("Can't register same namespace twice");
            }
            factory.NameSpace = ns;
            Environemnt[ns] = factory;

        }

        public static void ShutdownNameSpace(String ns) 
        {
            if (!Environemnt.ContainsKey(ns))
            {
                throw new InvalidOperationException("Namespace is not registered");
            }

            // The environment is taken out of the map before Dispose runs, so lookups made during
            // disposal no longer find it.
            var environment = Environemnt[ns];
            Environemnt.Remove(ns);
            environment.Dispose();
        }
    }
}
