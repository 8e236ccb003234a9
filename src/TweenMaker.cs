/*
 * Builds preconfigured NGUI tweens for UI transitions. Each public factory starts a position,
 * scale, alpha or color tweener on a target through that tweener's static Begin, then overwrites
 * its start and end values, delay, easing method and time-scale handling, and returns it so the
 * caller can adjust it further. Shared ease helpers reshape the tweener's own AnimationCurve in
 * place by moving its end keys and adding inner keys, so they rely on that curve already holding a
 * first and a last key. ApplyTutorialTexture chains a show stage and a hide stage through one-shot
 * finish callbacks.
 */
using UnityEngine;

public class TweenMaker
{
	/// <summary>
	/// Duration in seconds shared by PanelInner and PanelOuter.
	/// </summary>
	public const float PANEL_INTERACT_TIME = 0.6f;
	/// <summary>
	/// Default y offset for PanelInner; for a start of (0,0,0) the target becomes (0,-1500,0).
	/// </summary>
	public const float PANEL_INTERACT_INNER_MOVE_Y = -1500f;
	public const float PANEL_INTERACT_OUTER_MOVE_Y = 1500f;
	private const float BACKGROUND_ALPHA_INTERACT_TIME = 0.3f;

	/// <summary>
	/// The four-argument Keyframe constructor takes no tangent mode, so the object initializer sets
	/// it afterwards. The mode value is passed through exactly as given.
	/// </summary>
	private static Keyframe createKeyframe(float time, float value, float inTangent, float outTangent, int tangentMode)
	{
		return new Keyframe(time, value, inTangent, outTangent)
		{
			tangentMode = tangentMode
		};
	}

	/// <summary>
	/// Replaces the first and last keys and inserts five inner ones. The values run 0.0016, 1.06,
	/// 0.95, 1.03, 0.98, 1.005, 1.0016, swinging around 1 with shrinking amplitude, so a tween
	/// using it overshoots its target and settles back. AddKey refuses a key at a time that already
	/// exists, so calling this again on the same curve leaves the inner keys as they are.
	/// </summary>
	public static void easeElasticOut(AnimationCurve curve)
	{
		curve.MoveKey(0, createKeyframe(0f, 0.001610279f, 3.928483f, 3.928483f, 10));
		curve.AddKey(createKeyframe(0.2695788f, 1.060646f, 0f, 0f, 0));
		curve.AddKey(createKeyframe(0.4179266f, 0.9500823f, 0f, 0f, 0));
		curve.AddKey(createKeyframe(0.5652968f, 1.029231f, 0f, 0f, 0));
		curve.AddKey(createKeyframe(0.7100141f, 0.9794687f, 0.3733282f, 0.3733282f, 0));
		curve.AddKey(createKeyframe(0.8421234f, 1.004973f, -0.3266788f, -0.3266788f, 0));
		curve.MoveKey(curve.length - 1, createKeyframe(1f, 1.00161f, -0.02129927f, -0.02129927f, 10));
	}

	/// <summary>
	/// Key 0 is moved slightly before time 0, and further keys are added just after it. The value
	/// stays near 0 until about 0.8, where it reaches 0.42, then rises to 1 at the end.
	/// </summary>
	public static void easeBackIn(AnimationCurve curve)
	{
		curve.MoveKey(0, createKeyframe(-0.001216694f, 0.0038989f, 0.7546263f, 0.7546263f, 0));
		curve.AddKey(createKeyframe(0f, 0f, -0.3490381f, -0.3490381f, 10));
		curve.AddKey(createKeyframe(0.001180637f, 0.00295918f, -4.065368f, -4.065368f, 0));
		curve.AddKey(createKeyframe(0.001467776f, 0.00179262f, -0.2523455f, -0.2523455f, 0));
		curve.AddKey(createKeyframe(0.7960491f, 0.4184352f, 2.327213f, 2.327213f, 0));
		curve.MoveKey(curve.length - 1, createKeyframe(1f, 1f, 2.851494f, 2.851494f, 10));
	}

	/// <summary>
	/// Adds a key at 0.66 with value 1.048, above the target. The final MoveKey acts on whichever
	/// key is last after the additions.
	/// </summary>
	public static void easeBackOut(AnimationCurve curve)
	{
		curve.MoveKey(0, createKeyframe(0f, 0f, 3.407159f, 3.407159f, 0));
		curve.AddKey(createKeyframe(0.3729719f, 0.9164931f, 1.123705f, 1.123705f, 0));
		curve.AddKey(createKeyframe(0.6599169f, 1.047673f, 0f, 0f, 0));
		curve.AddKey(createKeyframe(1.001101f, 1.000056f, 0f, 0f, 0));
		curve.MoveKey(curve.length - 1, createKeyframe(1f, 1f, 0f, 0f, 0));
	}

	/// <summary>
	/// Flat ends with steep inner keys: the value reaches only 0.21 at 0.4 but 0.79 at 0.6.
	/// </summary>
	public static void easeCubicInOut(AnimationCurve curve)
	{
		curve.MoveKey(0, createKeyframe(0f, 0f, 0f, 0f, 0));
		curve.AddKey(createKeyframe(0.4001361f, 0.2100957f, 1.585482f, 1.585482f, 0));
		curve.AddKey(createKeyframe(0.60114f, 0.7868699f, 1.677561f, 1.677561f, 0));
		curve.MoveKey(curve.length - 1, createKeyframe(1f, 1f, 0f, 0f, 0));
	}

	/// <summary>
	/// Uses the AddKey overload that takes only time and value, which leaves tangents automatic and
	/// keeps the curve's existing end keys. Traced values: 0.2 gives 0.02, 0.65 gives 0.2 and 0.9
	/// gives 0.65, so progress is slow early and fast late.
	/// </summary>
	public static void easeStrongIn(AnimationCurve curve)
	{
		curve.AddKey(0.9f, 0.65f);
		curve.AddKey(0.65f, 0.19999999f);
		curve.AddKey(0.19999999f, 0.01999998f);
	}

	/// <summary>
	/// The curve reaches 0.35 at 0.1 and 0.8 at 0.3, then eases into the last key at 1. Most of the
	/// motion therefore happens in the first third.
	/// </summary>
	public static void easeStrongOut(AnimationCurve curve)
	{
		curve.AddKey(0.1f, 0.35f);
		curve.AddKey(0.3f, 0.8f);
		curve.MoveKey(curve.length - 1, createKeyframe(1f, 1f, 0.07f, 0.07f, 0));
	}

	/// <summary>
	/// Begin aims at startPosition, but from and to are then overwritten, so the tween actually
	/// runs from startPosition to startPosition offset by moveYPos. The transform is snapped to the
	/// start so the tween begins there. Linear leaves the shape to the custom curve.
	/// </summary>
	public static TweenPosition PanelInner(GameObject targetObject, Vector3 startPosition, float moveYPos = PANEL_INTERACT_INNER_MOVE_Y)
	{
		TweenPosition tweenPosition = TweenPosition.Begin(targetObject, PANEL_INTERACT_TIME, startPosition);
		targetObject.transform.localPosition = startPosition;
		Vector3 vector = new Vector3(startPosition.x, startPosition.y + moveYPos, startPosition.z);
		tweenPosition.from = startPosition;
		tweenPosition.to = vector;
		tweenPosition.delay = 0f;
		tweenPosition.method = UITweener.Method.Linear;
		tweenPosition.ignoreTimeScale = false;
		easeStrongOut(tweenPosition.animationCurve);
		return tweenPosition;
	}

	/// <summary>
	/// Unlike PanelInner, the transform is not snapped, so the object stays where it is until the
	/// tween's first update. EaseIn is combined with the easeStrongIn curve.
	/// </summary>
	public static TweenPosition PanelOuter(GameObject targetObject, Vector3 startPosition, float moveYPos = PANEL_INTERACT_OUTER_MOVE_Y)
	{
		TweenPosition tweenPosition = TweenPosition.Begin(targetObject, PANEL_INTERACT_TIME, startPosition);
		Vector3 vector = new Vector3(startPosition.x, startPosition.y + moveYPos, startPosition.z);
		tweenPosition.from = startPosition;
		tweenPosition.to = vector;
		tweenPosition.delay = 0f;
		tweenPosition.method = UITweener.Method.EaseIn;
		tweenPosition.ignoreTimeScale = false;
		easeStrongIn(tweenPosition.animationCurve);
		return tweenPosition;
	}

	/// <summary>
	/// Grows the object from 0.3 to 1. With the elastic curve's 1.06 peak, the scale reaches about
	/// 0.3 + 0.7 × 1.06 ≈ 1.04 before settling.
	/// </summary>
	public static TweenScale PopInner(GameObject targetObject, float duration = 0.5f)
	{
		TweenScale tweenScale = TweenScale.Begin(targetObject, duration, Vector3.one);
		tweenScale.from = new Vector3(0.3f, 0.3f, 1f);
		tweenScale.delay = 0f;
		tweenScale.method = UITweener.Method.Linear;
		tweenScale.ignoreTimeScale = false;
		easeElasticOut(tweenScale.animationCurve);
		return tweenScale;
	}

	/// <summary>
	/// The curve is left untouched, so the tweener's existing curve together with EaseIn shapes the
	/// shrink from 1 to 0.
	/// </summary>
	public static TweenScale PopOuter(GameObject targetObject, float duration = 0.5f)
	{
		TweenScale tweenScale = TweenScale.Begin(targetObject, duration, Vector3.zero);
		tweenScale.from = Vector3.one;
		tweenScale.delay = 0f;
		tweenScale.method = UITweener.Method.EaseIn;
		tweenScale.ignoreTimeScale = false;
		return tweenScale;
	}

	/// <summary>
	/// The widget's alpha is written to startAlpha immediately, keeping the other color channels,
	/// so the fade starts from that value. The fourth Begin argument sets the delay to 0.
	/// </summary>
	public static TweenAlpha BackgroundInner(UIWidget targetObject, float startAlpha = 0f, float endAlpha = 1f)
	{
		TweenAlpha tweenAlpha = TweenAlpha.Begin(targetObject.cachedGameObject, BACKGROUND_ALPHA_INTERACT_TIME, endAlpha, 0f);
		Color color = targetObject.color;
		color.a = startAlpha;
		targetObject.color = color;
		tweenAlpha.from = startAlpha;
		tweenAlpha.delay = 0f;
		tweenAlpha.method = UITweener.Method.Linear;
		tweenAlpha.ignoreTimeScale = false;
		return tweenAlpha;
	}

	/// <summary>
	/// The widget is not reset here; the tween jumps to startAlpha only when it updates.
	/// </summary>
	public static TweenAlpha BackgroundOuter(UIWidget targetObject, float startAlpha = 1f, float endAlpha = 0f)
	{
		TweenAlpha tweenAlpha = TweenAlpha.Begin(targetObject.cachedGameObject, BACKGROUND_ALPHA_INTERACT_TIME, endAlpha, 0f);
		tweenAlpha.from = startAlpha;
		tweenAlpha.delay = 0f;
		tweenAlpha.method = UITweener.Method.Linear;
		tweenAlpha.ignoreTimeScale = false;
		return tweenAlpha;
	}

	/// <summary>
	/// The scale runs from 1 toward 0.9. The elastic overshoot of 1.06 carries it to about 1 − 0.1
	/// × 1.06 ≈ 0.894 before settling.
	/// </summary>
	public static TweenScale ButtonPress(GameObject targetObject)
	{
		TweenScale tweenScale = TweenScale.Begin(targetObject, 0.3f, new Vector3(0.9f, 0.9f));
		tweenScale.from = Vector3.one;
		tweenScale.delay = 0f;
		tweenScale.method = UITweener.Method.Linear;
		tweenScale.ignoreTimeScale = false;
		easeElasticOut(tweenScale.animationCurve);
		return tweenScale;
	}

	public static TweenScale ButtonClick(GameObject targetObject)
	{
		TweenScale tweenScale = TweenScale.Begin(targetObject, 0.3f, Vector3.one);
		tweenScale.from = new Vector3(0.8f, 0.8f, 1f);
		tweenScale.delay = 0f;
		tweenScale.method = UITweener.Method.Linear;
		tweenScale.ignoreTimeScale = false;
		easeElasticOut(tweenScale.animationCurve);
		return tweenScale;
	}

	/// <summary>
	/// The combo scale starts at forceScale and settles at 1. With the default of 2, the overshoot
	/// gives 2 − 1.06 ≈ 0.94, briefly below 1.
	/// </summary>
	public static TweenScale InGameComboInner(GameObject targetObject, float forceScale = 2f)
	{
		TweenScale tweenScale = TweenScale.Begin(targetObject, 0.6f, new Vector3(1f, 1f, 1f));
		tweenScale.from = new Vector3(forceScale, forceScale, 1f);
		tweenScale.delay = 0f;
		tweenScale.method = UITweener.Method.Linear;
		tweenScale.ignoreTimeScale = false;
		easeElasticOut(tweenScale.animationCurve);
		return tweenScale;
	}

	public static TweenPosition InGameComboOuterPosition(GameObject targetObject)
	{
		// Rises 60 units from the origin in 0.2 s after a 0.5 s wait. It shares that timing with
		// InGameComboOuterAlpha, so both end at 0.7 s.
		TweenPosition tweenPosition = TweenPosition.Begin(targetObject, 0.2f, new Vector3(0f, 60f, 0f));
		tweenPosition.from = Vector3.zero;
		tweenPosition.delay = 0.5f;
		tweenPosition.method = UITweener.Method.Linear;
		tweenPosition.ignoreTimeScale = false;
		easeStrongIn(tweenPosition.animationCurve);
		return tweenPosition;
	}

	public static TweenAlpha InGameComboOuterAlpha(GameObject targetObject)
	{
		TweenAlpha tweenAlpha = TweenAlpha.Begin(targetObject, 0.2f, 0f, 0f);
		tweenAlpha.from = 1f;
		tweenAlpha.delay = 0.5f;
		tweenAlpha.method = UITweener.Method.Linear;
		tweenAlpha.ignoreTimeScale = false;
		easeStrongIn(tweenAlpha.animationCurve);
		return tweenAlpha;
	}

	public static TweenScale BalloonInner(GameObject targetObject)
	{
		TweenScale tweenScale = TweenScale.Begin(targetObject, 0.5f, new Vector3(1f, 1f, 1f));
		// The scale is set to zero first so the balloon cannot show at full size before the
		// tween's first update.
		targetObject.transform.localScale = new Vector3(0f, 0f, 1f);
		tweenScale.from = new Vector3(0f, 0f, 1f);
		tweenScale.delay = 0f;
		tweenScale.method = UITweener.Method.Linear;
		tweenScale.ignoreTimeScale = false;
		easeElasticOut(tweenScale.animationCurve);
		return tweenScale;
	}

	public static TweenScale BalloonOuter(GameObject targetObject, int lineCount)
	{
		// Begin targets 1, but to is then set to 0, while from keeps the value Begin assigned. The
		// int delay converts to seconds, so 3 lines wait 3 s.
		TweenScale tweenScale = TweenScale.Begin(targetObject, 0.2f, new Vector3(1f, 1f, 1f));
		tweenScale.to = new Vector3(0f, 0f, 1f);
		tweenScale.delay = lineCount;
		tweenScale.method = UITweener.Method.Linear;
		tweenScale.ignoreTimeScale = false;
		easeStrongIn(tweenScale.animationCurve);
		return tweenScale;
	}

	public static TweenPosition InGameRecordInner(GameObject targetObject, Vector3 startPosition)
	{
		TweenPosition tweenPosition = TweenPosition.Begin(targetObject, 0.5f, startPosition);
		// The record slides in from 250 units to the left; a start of (100,0,0) gives (-150,0,0).
		Vector3 vector = new Vector3(startPosition.x - 250f, startPosition.y, startPosition.z);
		targetObject.transform.localPosition = vector;
		tweenPosition.from = vector;
		tweenPosition.delay = 0f;
		tweenPosition.method = UITweener.Method.Linear;
		tweenPosition.ignoreTimeScale = false;
		easeStrongOut(tweenPosition.animationCurve);
		return tweenPosition;
	}

	public static TweenPosition InGameRecordOuter(GameObject targetObject, Vector3 startPosition)
	{
		// from stays as Begin set it, and to is 250 units left of startPosition, after a 1 s wait.
		TweenPosition tweenPosition = TweenPosition.Begin(targetObject, 0.5f, startPosition);
		tweenPosition.to = new Vector3(startPosition.x - 250f, startPosition.y, startPosition.z);
		tweenPosition.delay = 1f;
		tweenPosition.method = UITweener.Method.EaseIn;
		tweenPosition.ignoreTimeScale = false;
		easeStrongIn(tweenPosition.animationCurve);
		return tweenPosition;
	}

	public static TweenPosition TutorialPointInner(GameObject targetObject, Vector3 startPosition)
	{
		// PingPong keeps bouncing between startPosition shifted down 5 units and startPosition
		// until the tweener is stopped elsewhere.
		TweenPosition tweenPosition = TweenPosition.Begin(targetObject, 0.5f, startPosition);
		targetObject.transform.localPosition = startPosition;
		Vector3 from = startPosition;
		from.y -= 5f;
		tweenPosition.from = from;
		tweenPosition.style = UITweener.Style.PingPong;
		tweenPosition.method = UITweener.Method.EaseInOut;
		tweenPosition.ignoreTimeScale = false;
		return tweenPosition;
	}

	public static TweenColor TutorialPointOuter(GameObject targetObject, float delayTime, float tweenTime = 0.2f)
	{
		// Fades the color from opaque white to transparent white. When a UISprite is present, its
		// alpha is forced to 1 first so the fade starts fully visible.
		TweenColor tweenColor = TweenColor.Begin(targetObject, tweenTime, new Color(1f, 1f, 1f, 0f));
		UISprite component = targetObject.GetComponent<UISprite>();
		if (component != null)
		{
			component.alpha = 1f;
		}
		tweenColor.from = Color.white;
		tweenColor.delay = delayTime;
		tweenColor.method = UITweener.Method.Linear;
		tweenColor.ignoreTimeScale = false;
		easeStrongIn(tweenColor.animationCurve);
		return tweenColor;
	}

	/// <summary>
	/// Like TutorialPointInner, but the bounce sits moveY above the start, 15 units by default.
	/// </summary>
	public static TweenPosition GuideBalloonInnerPosition(GameObject targetObject, Vector3 startPosition, float moveY = 15f)
	{
		TweenPosition tweenPosition = TweenPosition.Begin(targetObject, 0.4f, startPosition);
		targetObject.transform.localPosition = startPosition;
		Vector3 from = startPosition;
		from.y += moveY;
		tweenPosition.from = from;
		tweenPosition.style = UITweener.Style.PingPong;
		tweenPosition.method = UITweener.Method.EaseInOut;
		tweenPosition.ignoreTimeScale = false;
		return tweenPosition;
	}

	public static TweenScale GuideBalloonInnerScale(GameObject targetObject)
	{
		Vector3 vector = new Vector3(0f, 0f, 1f);
		TweenScale tweenScale = TweenScale.Begin(targetObject, 0.4f, Vector3.one);
		targetObject.transform.localScale = vector;
		tweenScale.from = vector;
		tweenScale.style = UITweener.Style.Once;
		tweenScale.method = UITweener.Method.Linear;
		tweenScale.ignoreTimeScale = false;
		easeStrongOut(tweenScale.animationCurve);
		return tweenScale;
	}

	public static TweenColor GuideBalloonOuter(GameObject targetObject, float delayTime, float tweenTime = 0.25f)
	{
		// Same fade as TutorialPointOuter, with a longer default duration of 0.25 s.
		return TutorialPointOuter(targetObject, delayTime, tweenTime);
	}

	/// <summary>
	/// Shrinks from four times size to 1 with EaseIn; the tweener's curve is not reshaped.
	/// </summary>
	public static TweenScale BeginStamp(GameObject targetObject, float tweenTime = 0.25f)
	{
		Vector3 vector = new Vector3(4f, 4f, 1f);
		TweenScale tweenScale = TweenScale.Begin(targetObject, tweenTime, Vector3.one);
		tweenScale.from = vector;
		tweenScale.style = UITweener.Style.Once;
		tweenScale.method = UITweener.Method.EaseIn;
		tweenScale.ignoreTimeScale = false;
		return tweenScale;
	}

	/// <summary>
	/// A 0.05 s dip from 1 to 0.97.
	/// </summary>
	public static TweenScale StampedFrom(GameObject targetObject, float tweenTime = 0.05f)
	{
		Vector3 vector = new Vector3(0.97f, 0.97f, 1f);
		TweenScale tweenScale = TweenScale.Begin(targetObject, tweenTime, vector);
		tweenScale.from = Vector3.one;
		tweenScale.style = UITweener.Style.Once;
		tweenScale.method = UITweener.Method.Linear;
		tweenScale.ignoreTimeScale = false;
		return tweenScale;
	}

	/// <summary>
	/// Restores the scale to 1 from 0.9.
	/// </summary>
	public static TweenScale StampedTo(GameObject targetObject, float tweenTime = 0.05f)
	{
		Vector3 vector = new Vector3(0.9f, 0.9f, 1f);
		TweenScale tweenScale = TweenScale.Begin(targetObject, tweenTime, Vector3.one);
		tweenScale.from = vector;
		tweenScale.style = UITweener.Style.Once;
		tweenScale.method = UITweener.Method.Linear;
		tweenScale.ignoreTimeScale = false;
		return tweenScale;
	}

	public static void ApplyTutorialTexture(GameObject gameObject)
	{
		// Stage one waits 2 s, then over 1 s scales from 0.8 to 1 while alpha runs to 1.
		// onFinished is cleared because Begin may return a tweener that still holds earlier
		// listeners. Alpha's from is left as Begin set it.
		TweenScale tweenScale = TweenScale.Begin(gameObject, 1f, Vector3.one);
		tweenScale.delay = 2f;
		tweenScale.from = new Vector3(0.8f, 0.8f, 0.8f);
		tweenScale.method = UITweener.Method.EaseOut;
		tweenScale.onFinished.Clear();
		TweenAlpha tweenAlpha = TweenAlpha.Begin(gameObject, 1f, 1f, 0f);
		tweenAlpha.delay = 2f;
		tweenAlpha.method = UITweener.Method.Linear;
		tweenAlpha.onFinished.Clear();
		// Once the alpha tween finishes, stage two waits 10 s, then shrinks to 0.8 and fades to 0
		// over 1 s; with the first stage ending near 3 s, this runs from about 13 s to 14 s.
		// oneShot removes each delegate after it fires once.
		EventDelegate.Add(tweenAlpha.onFinished, delegate
		{
			TweenScale tweenScale2 = TweenScale.Begin(gameObject, 1f, new Vector3(0.8f, 0.8f, 0.8f));
			tweenScale2.delay = 10f;
			tweenScale2.method = UITweener.Method.EaseIn;
			TweenAlpha tweenAlpha2 = TweenAlpha.Begin(gameObject, 1f, 0f, 0f);
			tweenAlpha2.delay = 10f;
			tweenAlpha2.method = UITweener.Method.Linear;
			// The object is deactivated when the final scale tween ends, not when the fade ends;
			// both use the same delay and duration.
			EventDelegate.Add(tweenScale2.onFinished, delegate
			{
				gameObject.SetActive(false);
			}, oneShot: true);
		}, oneShot: true);
	}
}
