/*
 * Provides one process-wide HttpClient, created on first use under a lock. Its handler renews
 * pooled connections every 5 minutes and stops connecting after 30 seconds.
 */
using System;
using System.Net.Http;


namespace Ozeki
{
    internal class OzHfHTTPClient : HttpClient
    {
        private static readonly object _instanceLock = new object();
        private static OzHfHTTPClient? _instance;

        static readonly SocketsHttpHandler handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            ConnectTimeout= TimeSpan.FromSeconds(30)
        };
        private OzHfHTTPClient() : base(handler)
        {
            // Requests that take over 30 seconds are cancelled.
            this.Timeout = TimeSpan.FromSeconds(30);
        }

        public static OzHfHTTPClient Get()
        {

            lock (_instanceLock) // Ensure thread safety
            {
                if (_instance == null)
                {
                    _instance = new OzHfHTTPClient();
                }
            }
            return _instance;
        }
    }
}
