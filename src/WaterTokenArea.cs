/*
 * Tracks which WaterToken objects currently overlap one trigger region that sits under a parent
 * WaterToken, and forwards enter and exit events to that parent. Entries are kept per
 * token-and-collider pair, so a token with several colliders inside the region holds several
 * entries. Regions with a positive Sequence form an ordered chain. Entering one marks the entry as
 * out of order unless the parent reports the token inside the previous number. Only in-order
 * entries raise the parent's sequenced exit callback.
 */
using UnityEngine;
using System.Collections.Generic;

using System.Linq;

using Melvezo;

/** 
 * @brief: WaterToken의 한 부분에 다른 token이 진입한지를 나타낸다.
 * @note:
 *  ● WaterToken.Area의 GameObject의 소속 component
 *  ● WaterToken과 Area는 1:n
 *      ┗ Area는 sequence 값으로 area들간의 순차를 정할 수 있음.
 */
[AddComponentMenu("My/WaterTokenArea")]
public class WaterTokenArea : MonoBehaviour {
    /// <summary>
    /// One overlap record; SequencePassed starts true and only OnTriggerEnter clears it, while
    /// TimeEntered feeds StableContain.
    /// </summary>
    public class TokenInfo {
        public WaterToken Token;
        public Collider Collider;
        public float TimeEntered;
        public bool SequencePassed;

        public TokenInfo(WaterToken token, Collider collider) {
            Debug.Assert(token);
            Debug.Assert(collider);
            Collider = collider;
            Token = token;
            TimeEntered = Time.timeSinceLevelLoad;
            SequencePassed = true;
        }
    }

    private const float PERIOD_STABLE = 1.0f;

    private WaterToken parentToken;
    public int Sequence;
    public List<TokenInfo> Tokens = new List<TokenInfo>();

    /// For 핀볼 전용 WaterToken 처리. Token의 outscale/depositScale에 곱해진다. 기본값 1.0
    public int Pinball_Multiplier = 1;

    public int Debug_TokenCount;

    public bool Pinball_DeadZone;   // 핀볼 전용 사망구간
    public bool Pinball_RefundZone; // 핀볼 전용 환불구간

    public bool IsSequenced {
        get {
            return Sequence > 0;
        }
    }

    /// <summary>
    /// Must run before any trigger event, since every handler calls parentToken; the WaterToken is
    /// looked up only on the immediate parent transform.
    /// </summary>
    private void Awake() {
        parentToken = transform.parent.GetComponent<WaterToken>();
        if (parentToken == null) {
            Debug.LogError("WaterTokenArea.Awake(): No Parent WaterToken");
        }
    }

    private void Update() {
        Debug_TokenCount = Tokens.Count;
    }

    private void OnTriggerEnter(Collider other) {
        var token = GetToken(other);
        if (token == null) {
            return;
        }

        var tokenInfo = AddToken(token, other);
        // Example: with Sequence 3 the token must already be inside area 2 of the same parent,
        // otherwise leaving this area later reports nothing.
        if (IsSequenced && Sequence > 1 && !parentToken.IsInSequencedArea(Sequence - 1, token)) {
            tokenInfo.SequencePassed = false;
        }

        parentToken.OnAreaTriggerEnter(this, token, other);
    }

    private void OnTriggerExit(Collider other) {
        var token = GetToken(other);
        if (token == null) {
            return;
        }

        // The parent is told before the entry is removed, so Contain and StableContain still see
        // the token during OnAreaTriggerExit.
        parentToken.OnAreaTriggerExit(this, token, other);

        TokenInfo tokenInfo = RemoveToken(token, other);
        if (tokenInfo == null) {
            return;
        }

        if (IsSequenced && tokenInfo.SequencePassed) {
            parentToken.OnSequencedAreaExit(Sequence, token);
        }
    }

    /// <summary>
    /// True when any of the token's entries was entered strictly more than PERIOD_STABLE seconds
    /// ago: entered at 3.0, it is false at 4.0 and true just after.
    /// </summary>
    public bool StableContain(WaterToken token) {
        float now = Time.timeSinceLevelLoad;
        foreach (var info in Tokens) {
            if (info.Token == token) {
                if (info.TimeEntered + PERIOD_STABLE < now) {
                    return true;
                }
            }
        }

        return false;
    }

    public bool Contain(WaterToken token) {
        return Tokens.Any(info => info.Token == token);
    }

    /// <summary>
    /// Checks the collider's own object and then one parent level only.
    /// </summary>
    private WaterToken GetToken(Collider other) {
        var token = other.GetComponent<WaterToken>();
        if (token == null) {
            var parent = other.transform.parent;
            if (parent != null) {
                token = parent.GetComponent<WaterToken>();
            }
        }

        return token;
    }

    /// <summary>
    /// A repeated enter for the same pair returns the existing entry and keeps its original
    /// TimeEntered.
    /// </summary>
    private TokenInfo AddToken(WaterToken token, Collider other) {
        foreach (var info in Tokens) {
            if (info.Token == token && info.Collider == other) {
                return info;
            }
        }

        var newInfo = new TokenInfo(token, other);
        Tokens.Add(newInfo);
        return newInfo;
    }

    private TokenInfo RemoveToken(WaterToken token, Collider other) {
        for (int i = 0; i < Tokens.Count; i++) {
            var info = Tokens[i];
            if (info.Token == token && info.Collider == other) {
                Tokens.SwitchingRemoveAt(i);
                return info;
            }
        }

        return null;
    }
}
