/*
 * Provides blocking HTTP calls for the token library. GET and POST both go through doHttps, which
 * rewrites http to https and sends with a 15 s timeout and the shared cancellation token. It
 * treats a headerless, empty 404 as no connection and returns the status and body as an
 * HTTPResponse, logging any failure and rethrowing it as HTTPException. getConnectionState probes
 * a fixed endpoint and maps any failure to a disconnected state.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using com.alrilix.port;

using TokenLib;

namespace XTokenShared
{
    internal class DefaultHttpClient : HTTPClientInterface
    {
        /// <summary>
        /// One source for the whole instance. After cancel(), pending requests are aborted, and
        /// requests started later on this instance are cancelled too, since a cancelled source
        /// stays cancelled.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        public int getViewUpdateInterval()
        {
            return 100;
        }

        public void cancel()
        {
            cancellation.Cancel();
        }

        public HTTPResponse doGet(string url)
        {
            return doHttps(url, null);
        }

        public HTTPResponse doPost(string url, string data)
        {
            return doHttps(url, data);
        }

        /// <summary>
        /// Any exception, including a timeout, a cancellation or the empty-404 check, gives a
        /// disconnected state. A reply gives a connected state whose second flag is true for any
        /// status other than 204, for example 200.
        /// </summary>
        public ConnectionState getConnectionState()
        {
            try
            {
                HttpResponseMessage response;

                HttpClient client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);
                response = client.GetAsync("http://connectivitycheck.gstatic.com/generate_204", cancellation.Token).Result;

                this.Detect404WhenNetworkUnavailable_ForWindowsPhone(response);

                return new ConnectionState(true, (int)response.StatusCode != 204);
            }
            catch (Exception)
            {
                return new ConnectionState(false);
            }
        }

        private HTTPResponse doHttps(string url, string postData)
        {
            try
            {
                HttpResponseMessage response;

                url = this.createHttpsUrl(url);

                HttpClient client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);

                if (postData != null)
                {
                    HttpContent content = new ByteArrayContent(Encoding.UTF8.GetBytes(postData));
                    response = client.PostAsync(url, content, cancellation.Token).Result;
                }
                else
                {
                    response = client.GetAsync(url, cancellation.Token).Result;
                }

                this.Detect404WhenNetworkUnavailable_ForWindowsPhone(response);

                // Non-success statuses are returned in the HTTPResponse rather than thrown, except
                // the empty 404 caught above.
                Task<HTTPResponse> readTask = Task.Factory.StartNew(() => new HTTPResponse((int)response.StatusCode, response.Content.ReadAsStringAsync().Result));
                readTask.Wait();

                return readTask.Result;
            }
            catch (Exception e)
            {
                Logger.LogImportant("connection_error, ", e.Message);
                throw new HTTPException(e.GetType().Name, e);
            }
        }

        private String createHttpsUrl(String url)
        {
            var httpProtocol = "http://";
            var httpsProtocol = "https://";

            if (url.ToLowerInvariant().StartsWith(httpProtocol))
            {
                url = httpsProtocol + url.Substring(httpProtocol.Length);
            }

            return url;
        }

        /// <summary>
        /// A 404 counts as no connection only when it has no response headers and an empty body.
        /// The exception then becomes an HTTPException in doHttps or a disconnected state in
        /// getConnectionState.
        /// </summary>
        private void Detect404WhenNetworkUnavailable_ForWindowsPhone(HttpResponseMessage response)
        {
            if ((int)response.StatusCode == HTTPResponse.HTTP_NOT_FOUND)
            {
                if (response.Headers.GetEnumerator().MoveNext() == false)
                {
                    if (response.Content.ReadAsStringAsync().Result.Length == 0)
                    {
                        throw new Exception("Not connected");
                    }
                }
            }
        }
    }
}
