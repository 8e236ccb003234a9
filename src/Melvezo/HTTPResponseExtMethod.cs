/*
 * Extension helpers for BestHTTP: two header readers and a status check that return
 * DateTime.MinValue, -1 or false for a null response, plus a cache toggle for requests.
 */
using System;
using BestHTTP;
using UnityEngine;


namespace Melvezo
{
    public static class HTTPResponseExtMethod
    {
        public static DateTime GetLastModified(this HTTPResponse response)
        {
            if (response == null) 
                return DateTime.MinValue;

            string value = response.GetFirstHeaderValue("last-modified");

            if (value == null) 
                return DateTime.MinValue;

            // DateTime.Parse converts a value that carries a zone, such as GMT, to local time, so
            // the result is turned back into UTC.
            var local = DateTime.Parse(value);
            var utc = local.ToUniversalTime();

            return utc;
        }

        public static int GetContentLength(this HTTPResponse response)
        {
            if (response == null) 
                return -1;

            string value = response.GetFirstHeaderValue("content-length");
            int count = value.ToInt(-1);

            return count;
        }

        public static bool StatusCodeOK(this HTTPResponse response)
        {
            if (response == null) 
                return false;

            int code = response.StatusCode;

            // 304 Not Modified counts as success along with 200.
            return code == 200 || code == 304;
        }
        
        public static void SetDisableCache(this HTTPRequest request, bool value)
        {
            request.DisableCache = value;
        }
    }
}
