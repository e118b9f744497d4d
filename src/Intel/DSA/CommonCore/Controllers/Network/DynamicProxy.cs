using System;
using System.Net;
using System.Net.Http;

namespace Intel.DSA.CommonCore.Controllers.Network
{
    /// <summary>
    /// Asks the system proxy for every request, so a proxy change is seen without a new HttpClient.
    /// </summary>
    public class DynamicProxy : IWebProxy
    {
        public ICredentials Credentials { get; set; }

        public Uri GetProxy(Uri destination)
        {
            return HttpClient.DefaultProxy.GetProxy(destination);
        }

        public bool IsBypassed(Uri host)
        {
            return HttpClient.DefaultProxy.IsBypassed(host);
        }
    }
}
