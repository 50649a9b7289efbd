/*
 * Sends name/value pairs to a URL and returns the response body as a string. POSTSend sends them
 * as a form-encoded POST body, and GETSend appends them to the URL as a query string. Both set the
 * process-wide ServicePointManager protocol to TLS 1.2 first, so that setting also applies to any
 * later connection in the process.
 */
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace PRIVITEC.SNMP.Library
{
    public class HttpConnector
    {
        public static string POSTSend(string targetURL, NameValueCollection data)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string resultHtml = "";
            using (var req = new WebClient())
            {
                // UploadValues form-encodes the collection into the request body. The reply bytes
                // are always decoded as UTF-8, whatever charset the server declares.
                var res = req.UploadValues(targetURL, "POST", data);
                resultHtml = Encoding.UTF8.GetString(res);
            }

            return resultHtml;
        }

        public static string GETSend(string targetURL, NameValueCollection data)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string sendURL = "?";
            foreach(string key in data)
            {
                string val = data.Get(key);
                sendURL += key + "=" + val + "&";
            }

            // The loop builds "?k1=v1&k2=v2&", and this cut drops the trailing character. With an
            // empty collection, "?" becomes "", so the URL is requested unchanged.
            sendURL = sendURL.Substring(0, sendURL.Length-1);
            
            var request = WebRequest.Create(targetURL + sendURL);
            var response = request.GetResponse();
            var datastream = response.GetResponseStream();
            var reader = new StreamReader(datastream);

            return reader.ReadToEnd();
        }
    }
}
