/*
 * Adapts a BestHTTP request into a sharable ChoreSignal: the constructor hooks the callback and
 * sends at once, and completion stores request and response, unhooks the callback and calls
 * Trigger.
 */
using UnityEngine;
using BestHTTP;


namespace Melvezo
{
    /// <summary>
    /// The ChoreSignal for BestHTTP library
    /// </summary>
    public class ChoreSignalHTTP : ChoreSignal
    {
        public HTTPRequest Request;
        public HTTPResponse Response;

        public ChoreSignalHTTP(HTTPRequest request)
        {
            IsSharable = true;
            request.Callback += Callback;
            request.Send();
        }

        void Callback(HTTPRequest request, HTTPResponse response)
        {
            Request = request;
            Response = response;
            request.Callback -= Callback;
            Trigger();
        }
    }
}
