/*
 * The HttpClient the program uses for its remote hosts (sign-in, apps, billing, social and the other
 * hosted services). It is an ordinary HttpClient whose requests pass through HostedRequestHandler,
 * so every call to a remote host is audited the same way; a caller's own handler (redirect, cookie
 * or decompression settings) is kept as the inner handler.
 */
using System.Net.Http;

namespace ralveRio
{
    internal class HostedHttpClient : HttpClient
    {
        /// <summary>
        /// A client over a default HttpClientHandler.
        /// </summary>
        public HostedHttpClient()
            : this(new HttpClientHandler())
        {
        }

        /// <summary>
        /// A client over the caller's handler, which is disposed with the client as HttpClient does.
        /// </summary>
        public HostedHttpClient(HttpMessageHandler handler)
            : base(new HostedRequestHandler(handler), true)
        {
        }
    }
}
