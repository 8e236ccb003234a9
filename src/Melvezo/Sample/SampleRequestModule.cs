/*
 * Shows the request and reply round trip. On registration, the module sends one request answered
 * through a callback and one answered through its [ReplyHandler] method. It also handles Request01
 * itself by filling in AccessToken and replying.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Melvezo.Sample
{
    public class SampleRequestModule : Module
    {
        public class Request01 : RequestBase
        {
            public string Id;
            public string Password;
            public string Language;
            
            [Reply]
            public string AccessToken;
        }
        
        public class Request02 : RequestBase
        {
            [Request]
            public string StoreId;
            
            public int Price;
            
            public string Manufacturer;
            
            public int BundleCount;
        }
        
        public override void OnRegistered()
        {
            // Callback
            Request01 request01 = new Request01();
            request01.Id = "Bla";
            request01.Password = "BlaBla";
            GameSystem.Request(request01, Request01Callback, null);
            
            // Reply Handler
            Request02 request02 = new Request02();
            request02.StoreId = "Bla";
            // Passing the module instead of a callback routes the reply to its method marked
            // [ReplyHandler] for Request02.
            GameSystem.Request(request02, this);
        }
        
        void Request01Callback(Request01 req)
        {
            Debug.Log("Request01의 응답이 돌아와서 요청에 연결된 콜백이 실행되었다.");
        }

        [ReplyHandler]
        void ReplyHandler_Request02(Request02 req)
        {
            Debug.Log("Request02의 응답이 돌아와서 모듈에 지정된 [ReplyHandler]를 통해 수신하였다.");
        }
        
        [RequestHandler]
        void Handler_Request01(Request01 req)
        {
            // Here the module answers its own Request01: it fills the [Reply] field first and then
            // passes the request to GameSystem.Reply.
            req.AccessToken = "BlaBla";
            GameSystem.Reply(req);
        }
        
        IEnumerator Chore01()
        {
            Debug.Log("Chore 시작. Requst01 요청을 보낸다.");
            
            Request01 req = new Request01();
            
            // The chore pauses here until the reply to req arrives; req is sent with Id and
            // Password left unset.
            yield return WaitFor.Reply(req);
            
            Debug.Log("Request01 의 응답이 돌아왔다.");
        }
        
        public class RefreshCall : MessageBase
        {
        }
    }
}
