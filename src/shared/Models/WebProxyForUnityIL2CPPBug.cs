/*
 * Provides an IWebProxy that sends every request through one fixed proxy URL and bypasses no host.
 */
using System;
using System.Net;
using Windows.Data.Json;
using DraleRel.shared.Models;

namespace DraleRel.shared.Models
{
    internal partial class WebProxyForUnityIL2CPPBug : IWebProxy
    {
        private ICredentials m_creds;
        private string m_proxyUrl;

        public ICredentials Credentials
        {
            get { return m_creds; }
            set { m_creds = value; }
        }

        /// <summary>
        /// Sets m_creds to the default credentials of the current security context.
        /// </summary>
        private void init()
        {
            m_creds = System.Net.CredentialCache.DefaultCredentials;
        }

        public WebProxyForUnityIL2CPPBug(string proxyUrl)
        {
            m_proxyUrl = proxyUrl;
            init();
        }

        /// <summary>
        /// destination is ignored. A new Uri is built from m_proxyUrl on each call, so an invalid
        /// URL fails here rather than in the constructor.
        /// </summary>
        public Uri GetProxy(Uri destination)
        {
            return new Uri(m_proxyUrl);
        }

        public bool IsBypassed(Uri host)
        {
            return false;
        }

        ICredentials IWebProxy.Credentials
        {
            get { return Credentials; }
            set { Credentials = value; }
        }
    }
}
