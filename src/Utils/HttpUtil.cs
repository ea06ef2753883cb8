using System.Net;

namespace ConfigApp.Utils
{
    public static class HttpUtil
    {
        /// <summary>
        /// The request for a camera REST URL. The camera serves HTTPS with its own self-signed
        /// certificate, so that certificate is accepted.
        /// </summary>
        public static HttpWebRequest Create(string url)
        {
#pragma warning disable SYSLIB0014
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
#pragma warning restore SYSLIB0014
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            return request;
        }
    }
}
