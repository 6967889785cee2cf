/*
 * One shared set of HTTP defaults, created once through Instance. CreateWebRequest copies them
 * onto each new HttpWebRequest, and CreateInfoWebRequest does the same for a HEAD request. Since
 * every request receives the same CookieContainer and proxy object, cookies set by one response
 * are sent with later requests to matching hosts.
 */
using System;
using System.Net;
using System.Net.Cache;

namespace DraneRia.ProtocolHandler
{
    public class HttpHandlerSettings
    {
        public static HttpHandlerSettings Instance { get; } = new HttpHandlerSettings();

        /// <summary>
        /// HttpHandler uses this as the count of the named semaphore it creates in its constructor,
        /// so a change affects only handlers created afterwards.
        /// </summary>
        public int MaxParallelDownloads { get; set; }
        /// <summary>
        /// HttpHandler.Download stops retrying after this many WebExceptions; -1 means no limit.
        /// </summary>
        public int MaxErrors { get; set; }
        public int BufferSize { get; private set; }
        public int Timeout { get; private set; }
        public int TimeoutOnNonResumable { get; private set; }
        public bool AllowAutoRedirect { get; private set; }
        public int MaximumAutomaticRedirections { get; private set; }
        public DecompressionMethods AutomaticDecompression { get; private set; }
        public bool KeepAlive { get; private set; }
        public CookieContainer CookieContainer { get; private set; }
        public IWebProxy Proxy { get; private set; }
        public int TimeoutBetweenErrors { get; internal set; }

        private HttpHandlerSettings()
        {
            MaxErrors = 3;
            // 1 * 1024 * 1000 gives 1,024,000 bytes per read buffer.
            BufferSize = 1 * 1024 * 1000;
            // in milliseconds.
            Timeout = 10000;
            TimeoutOnNonResumable = 30 * 1000;
            AllowAutoRedirect = true;
            MaximumAutomaticRedirections = 5;
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            KeepAlive = true;
            CookieContainer = new CookieContainer();
            Proxy = WebRequest.GetSystemWebProxy();
            TimeoutBetweenErrors = 2000;

            MaxParallelDownloads = 50;
        }

        public HttpWebRequest CreateWebRequest(Uri webUrl)
        {
            var download = (HttpWebRequest)WebRequest.Create(webUrl);

            download.ReadWriteTimeout = Timeout;
            download.Timeout = Timeout;

            download.AllowAutoRedirect = AllowAutoRedirect;
            download.MaximumAutomaticRedirections = MaximumAutomaticRedirections;
            download.AutomaticDecompression = AutomaticDecompression;
            download.CookieContainer = CookieContainer;
            // MaxIdleTime is set on the ServicePoint shared by all requests to the same host, not
            // only on this request.
            download.ServicePoint.MaxIdleTime = Timeout;
            download.KeepAlive = KeepAlive;
            download.Proxy = Proxy;
            return download;
        }


        public HttpWebRequest CreateInfoWebRequest(Uri webUrl)
        {
            HttpWebRequest infoWebRequest = CreateWebRequest(webUrl);
            infoWebRequest.Method = WebRequestMethods.Http.Head;
            return infoWebRequest;
        }
    }
}
