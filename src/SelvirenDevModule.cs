/*
 * A development module that exercises request and reply messaging and dev commands.
 * Handler_Request logs each Request01 and hands the reply to a callback reserved through
 * DPCModule, and Handler_Reply logs the reply when it comes back. Chore01 is a coroutine that
 * waits three seconds, sends a request, and waits for its reply. Command02 can be run from the
 * Selviren dev command list or the F12 key, and only logs a line.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Melvezo;

public class SelvirenDevModule : Module
{
    private const float PERIOD = 2f;

    public class Message01 : MessageBase
    {
        public int Value;
    }

    public class Request01 : RequestBase
    {
        public string Id;
    }

    public override void OnRegistered()
    {
    }

    float time;

    public override void Update()
    {
    }

    [RequestHandler]
    private void Handler_Request(Request01 req)
    {
        Debug.Log($"SelvirenDevModule.Handler_Request(): { req.Id }");

        // The reply is not sent here but from the reserved callback, which captures req so that
        // the same request is answered.
        DPCModule.Reserve(3, delegate ()
        {
            Debug.Log($"Sending Reply: { req.Id }");
            GameSystem.Reply(req);
        });
    }

    [ReplyHandler]
    private void Handler_Reply(Request01 req)
    {
        Debug.Log($"SelvirenDevModule.Handler_Reply(): { req.Id }");
    }

    private IEnumerator Chore01()
    {
        Debug.Log("SelvirenDevModule.Chore01(): Start");
        yield return WaitFor.Seconds(3);

        Debug.Log("SelvirenDevModule.Chore01(): Request");
        var req = new Request01();
        // The coroutine resumes only after a reply to this request arrives.
        yield return WaitFor.Reply(req);

        Debug.Log("SelvirenDevModule.Chore01(): Reply");
    }

    // Test Dev Commands: Selviren
    [DevCommand("Selviren")]
    static public void Command01(int count, bool check, string str)
    {
    }

    /// <summary>
    /// Reachable both from the Selviren dev command list and the F12 key.
    /// </summary>
    [DevCommand("Selviren")]
    [KeyBind(KeyCode.F12)]
    public void Command02()
    {
        // Logs a fixed line each time the command runs.
        Debug.Log("SelvirenDevModule.Command02(): ");
    }
}
