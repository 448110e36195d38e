using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Base
{
    /// <summary>
    /// What EasyHttp got back: the HTTP status with the body already read, or 999 (network failure)
    /// or 998 (timeout) with an empty body.
    /// </summary>
    public class HttpResult : IDisposable
    {
        readonly HttpResponseMessage _response;

        internal HttpResult(HttpResponseMessage response)
        {
            _response   = response;
            StatusCode  = (int)response.StatusCode;
            ResponseUri = response.RequestMessage?.RequestUri;
        }

        internal HttpResult(int statuscode, Uri uri)
        {
            StatusCode  = statuscode;
            ResponseUri = uri;
        }

        public int StatusCode { get; private set; }

        /// <summary>
        /// The address that answered, after any redirects.
        /// </summary>
        public Uri ResponseUri { get; private set; }

        /// <summary>
        /// The body decoded with the charset the server named, UTF-8 otherwise; "" when there is none.
        /// </summary>
        public async Task<string> GetStringAsync()
        {
            if (_response == null)
            {
                return "";
            }
            return await _response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The body parsed as JSON; null when it is JSON but not an object.
        /// </summary>
        public async Task<JDictionary> GetJDictionaryAsync()
        {
            string s = await GetStringAsync().ConfigureAwait(false);
            return JSON.JsonDecode(s) as JDictionary;
        }

        public async Task<ByteBuffer> GetByteBufferAsync(CancellationToken canceltoken)
        {
            if (_response == null)
            {
                return ByteBuffer.Get(new byte[0]);
            }
            return ByteBuffer.Get(await _response.Content.ReadAsByteArrayAsync(canceltoken).ConfigureAwait(false));
        }

        public void Dispose()
        {
            if (_response != null)
            {
                _response.Dispose();
            }
        }
    }
}
