using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// Shared helpers for web requests: creation with the common timeout (the proxy is the
    /// process default, which a host may set to 006's NetworkProxy), optional logging of
    /// requests and responses, and a connectivity check.
    /// </summary>
    public static class HttpUtil
    {
        /// <summary>
        /// When set, callers log each request and response through LogWebRequest/LogHttpResponse.
        /// </summary>
        public static bool ms_logging = false;

        public static int TimeoutMS = 30000;

        public static WebRequest CreateWebRequest(string _uri)
        {
            WebRequest request = WebRequest.Create(_uri);
            request.Timeout = TimeoutMS;
            return request;
        }

        public static void LogWebRequest(HttpWebRequest _request, string _body)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("HTTP {0} {1}", _request.Method, _request.RequestUri);
            foreach (string key in _request.Headers.AllKeys)
                sb.AppendFormat("\n  {0}: {1}", key, _request.Headers[key]);
            if (!string.IsNullOrEmpty(_body))
                sb.Append("\n").Append(_body);
            Log.WriteLine(eLog.Developer, sb.ToString());
        }

        public static void LogHttpResponse(HttpWebResponse _response, string _body)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("HTTP {0} {1} from {2}", (int)_response.StatusCode, _response.StatusDescription, _response.ResponseUri);
            foreach (string key in _response.Headers.AllKeys)
                sb.AppendFormat("\n  {0}: {1}", key, _response.Headers[key]);
            if (!string.IsNullOrEmpty(_body))
                sb.Append("\n").Append(_body);
            Log.WriteLine(eLog.Developer, sb.ToString());
        }

        /// <summary>
        /// True when a network interface other than loopback is up; it sends no traffic.
        /// </summary>
        public static bool CheckForInternetConnection()
        {
            try
            {
                if (!NetworkInterface.GetIsNetworkAvailable())
                    return false;
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
