/*
 * Drives one animated character model: it collects animation clips from a resource hierarchy,
 * swaps costume prefabs, and plays timed sequences with voice lines and facial expressions. Clips
 * are registered on a single Animation component on a persistent "PersistModel" object. When a
 * costume loads, its ModelInstance children are moved under that object, so the registered clips
 * drive whichever costume is shown. LoadResources must run after Awake and before any play method,
 * since it fills the clip tables and loads the default costume. Every public play method first
 * calls PrepareAnimation, which stops running coroutines, undoes a pending walk-in offset, resets
 * the face and turns the model forward, so only one sequence runs at a time.
 */
using UnityEngine;
using System.Collections.Generic;
using Melvezo;

public class NanaController : MonoBehaviour
{
	/// <summary>
	/// Each value's name must match a child under the root passed to LoadResources, because
	/// LoadClips finds it with type.ToString(). The name also prefixes the registered clip names,
	/// such as "Bow0".
	/// </summary>
	public enum AnimationType
	{
		Idle,
		Stand,
		Start,
		MajorCityStart,
		Bow,
		Walk,
		Think,
		Clear,
		Fail,
		ChangeCostume,
		StartChangeCostume,
		Welcome,
	};

	[SceneObject("NanaRoot/Base")]
	private GameObject nanaBase = null;

	/// <summary>
	/// Parent of loaded costume models and of PersistModel. Awake hides its existing children, and
	/// SetAngle rotates it so the whole character turns.
	/// </summary>
	[SceneObject("NanaRoot/NanaLocation")]
	private Transform nanaLocationTr = null;

	public const string DEFAULT_COSTUME_NAME = "Nana_Uniform_White";
	/// <summary>
	/// Marks a clip that loops after the base clip of the same name; for example "bow_a" pairs with
	/// "bow_a_loop".
	/// </summary>
	private const string LOOP_POSTFIX_NAME = "_loop";
	private const float DEFAULT_ANGLE_Y = 180.0f; // 정면

	private NanaModel nanaModel = null;
	private StringList nanaCostumeList = null;
	private GameObject persistModelObj = null;
	private Animation nanaAnimation = null;
	/// <summary>
	/// Number of playable variants per type. A type with no clips gets no entry, and every play
	/// method checks for the entry before playing.
	/// </summary>
	private Dictionary<AnimationType, int> clipCounts = new Dictionary<AnimationType, int>();
	/// <summary>
	/// Maps generated names such as "Clear0" to their optional loop clip; only
	/// CoroutinePlayAnimationWithFade reads it.
	/// </summary>
	private Dictionary<string, AnimationSequence> allClips = new Dictionary<string, AnimationSequence>();
	/// <summary>
	/// Name of the loaded costume prefab. LoadNana(string) compares it, ignoring case, to skip
	/// reloading the same costume.
	/// </summary>
	private string nanaPrefabName = string.Empty;
	/// <summary>
	/// True while the walk-in coroutine has shifted the animation object 2 units along x.
	/// StopCoroutine uses it to undo the shift if that coroutine is interrupted.
	/// </summary>
	private bool walkInOffsetApplied = false;

	void Awake()
	{
		AssetInjector.Inject(this);

		if (nanaBase != null) { nanaBase.SetActive(false); }
		if (nanaLocationTr != null)
		{
			for (int i = 0; i < nanaLocationTr.childCount; i++) { nanaLocationTr.GetChild(i).gameObject.SetActive(false); }
		}

		// 나나 목록
		nanaCostumeList = Resources.Load<StringList>("NanaCostumeList");

		// The Animation component lives on its own child so registered clips outlast costume
		// swaps; LoadNana moves each costume's parts under it.
		persistModelObj = nanaLocationTr.gameObject.AddChild("PersistModel");
		nanaAnimation = persistModelObj.AddComponent<Animation>();
		// Clips play only when a method asks for them.
		nanaAnimation.playAutomatically = false;
	}

	public void Wait()
	{
		PrepareAnimation();

		PlayAnimationWithFade(AnimationType.Idle);
	}

	public void Stand()
	{
		PrepareAnimation();
		PlayAnimationWithFade(AnimationType.Stand);
	}

	public void Welcome()
	{
		PrepareAnimation();

		StartCoroutine(CoroutineWelcome());
	}

	public void WalkInAndWait(float walkTime, bool majorCity)
	{
		PrepareAnimation();

		StartCoroutine(CoroutineWalkInAndWait(walkTime, majorCity));
	}

	public void Bow()
	{
		PrepareAnimation();

		StartCoroutine(CoroutineBow());
	}

	public void Think()
	{
		PrepareAnimation();
		PlayAnimationWithFade(AnimationType.Think);
	}

	public void Clear()
	{
		PrepareAnimation();

		StartCoroutine(CoroutineClear());
	}

	public void Fail()
	{
		PrepareAnimation();

		StartCoroutine(CoroutineFail());
	}

	public void ChangeCostume(bool start)
	{
		PrepareAnimation();

		StartCoroutine(CoroutineChangeCostume(start));
	}

	/// <summary>
	/// Loads clips for every AnimationType, so each type's names start at index 0. It then loads
	/// the default costume, which needs the costume list that Awake loaded.
	/// </summary>
	public void LoadResources(GameObject resourceObj)
	{
		Transform topTr = resourceObj.transform;

		AnimationType type;
		foreach (object x in System.Enum.GetValues(typeof(AnimationType)))
		{
			type = (AnimationType)x;
			
			LoadClips(type, topTr);
		}

		// 기본 나나를 미리 로드
		LoadNana(DEFAULT_COSTUME_NAME);
	}

	/// <summary>
	/// Matches costumeName against the costume list, ignoring case, and loads that entry by index.
	/// A null or empty name, a missing list, the costume already loaded, or an unknown name returns
	/// without change; an unknown name also logs a warning.
	/// </summary>
	public void LoadNana(string costumeName)
	{
		if (string.IsNullOrEmpty(costumeName)) { return; }
		if (nanaCostumeList == null) { return; }

		costumeName = costumeName.ToLower();
		
		if (costumeName == nanaPrefabName.ToLower()) { return; }
		int index = nanaCostumeList.Strings.FindIndex(x => x.ToLower() == costumeName);
		if (index == -1)
		{
			Debug.LogWarning(string.Format("NanaController.LoadNana() : model not found : {0}", costumeName));
			return;
		}

		LoadNana(index);
	}

	public void SetAngle(float angle)
	{
		nanaLocationTr.localRotation = Quaternion.Euler(0.0f, angle, 0.0f);
	}

	/// <summary>
	/// For example, (Bow, 2) gives "Bow2". These names are the keys in allClips and on the
	/// Animation component.
	/// </summary>
	private string GetAnimationName(AnimationType type, int index)
	{
		return string.Format("{0}{1}", type.ToString(), index);
	}

	/// <summary>
	/// Takes one clip from each child Animation under the child named after type, keyed by the
	/// child's lower-cased name. A child with extra clips keeps its first clip, and a repeated name
	/// keeps the earlier one; both cases log a warning. Each clip without "_loop" or "_again" in
	/// its name is registered as "&lt;Type&gt;&lt;n&gt;", counting from 0 in dictionary order,
	/// along with its "_loop" partner. For example, children "a" and "a_loop" under Clear yield
	/// "Clear0" and "a_loop".
	/// </summary>
	private void LoadClips(AnimationType type, Transform tr)
	{
		Transform typeTr = tr.Find(type.ToString());

		Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
		for (int i = 0; i < typeTr.childCount; i++)
		{
			Transform child = typeTr.GetChild(i);
			Animation child_anim = child.GetComponent<Animation>();
			if (child_anim == null) { continue; }

			int clipCount = 0;
			foreach (AnimationState clipState in child_anim)
			{
				AnimationClip clip = clipState.clip;

				clipCount += 1;
				if (1 < clipCount)
				{
					Debug.LogWarning(string.Format("NanaController.LoadClips() : {0} : multiple clips in an animation", child_anim.name));
					break;
				}

				string clipName = child_anim.name.ToLower();
				if (clips.ContainsKey(clipName))
				{
					Debug.LogWarning(string.Format("NanaController.LoadClips() : {0} : name conflicts", child_anim.name));
					break;
				}
				clips.Add(clipName, clip);
			}
		}

		int animCount = 0;
		foreach (var pair in clips)
		{
			// Loop and "_again" clips are not variants of their own; a loop clip is attached to
			// its base clip below.
			if (pair.Key.Contains(LOOP_POSTFIX_NAME)) { continue; }
			if (pair.Key.Contains("_again")) { continue; }

			AnimationSequence sequence = new AnimationSequence();
			sequence.FirstName = GetAnimationName(type, animCount);

			string clipLoopName = pair.Key + LOOP_POSTFIX_NAME;
			if (clips.ContainsKey(clipLoopName))
			{
				sequence.FirstLoopName = clipLoopName;
			}

			allClips.Add(sequence.FirstName, sequence);
			animCount += 1;

			// 애니메이션 컴포넌트에 클립 추가
			{
				// Registers the base clip under the generated name, so PlayAnimation can address
				// it by type and index.
				nanaAnimation.AddClip(pair.Value, sequence.FirstName);
				if (!string.IsNullOrEmpty(sequence.FirstLoopName))
				{
					nanaAnimation.AddClip(clips[sequence.FirstLoopName], sequence.FirstLoopName);
				}
			}
		}

		// A type with no playable clips gets no clipCounts entry, so requests to play it return an
		// empty name.
		if (animCount == 0) { return; }

		clipCounts[type] = animCount;
	}

	// Test
	private int RandomModelIndex(int max)
	{
		// Returns a random index below max, or the forced TempVariable.S3 index clamped to max - 1
		// when that index is not -1. For example, forced 7 with max 4 gives 3; max 0 gives 0.
		if (max == 0) { return 0; }
		if (TempVariable.S3.Nana_Model_Random_Index != -1)
		{
			return Mathf.Min(TempVariable.S3.Nana_Model_Random_Index, max - 1);
		}
		return UnityEngine.Random.Range(0, max);
	}

	// Test
	private int RandomAnimationIndex(int max)
	{
		// Same selection rule as RandomModelIndex, applied to animation variants.
		if (max == 0) { return 0; }
		if (TempVariable.S3.Nana_Animation_Random_Index != -1)
		{
			return Mathf.Min(TempVariable.S3.Nana_Animation_Random_Index, max - 1);
		}
		return UnityEngine.Random.Range(0, max);
	}

	/// <summary>
	/// Plays at once with no blend and returns the clip name so callers can wait its length. It
	/// logs and returns empty when the component, the model or clips for the type are missing. An
	/// index of -1 picks a random variant.
	/// </summary>
	private string PlayAnimation(AnimationType type, int index = -1)
	{
		if (nanaAnimation == null) { Debug.LogWarning("NanaController.PlayAnimation() : anim is null"); return string.Empty; }
		if (nanaModel == null) { Debug.LogWarning("NanaController.PlayAnimation() : model is null"); return string.Empty; }
		if (!clipCounts.ContainsKey(type)) { Debug.LogWarning("NanaController.PlayAnimation() : no clips"); return string.Empty; }

		if (index == -1) { index = RandomAnimationIndex(clipCounts[type]); }
		string animName = GetAnimationName(type, index);
		nanaAnimation.Play(animName);
		return animName;
	}

	/// <summary>
	/// Same checks and variant choice as PlayAnimation, but silent on failure and cross-faded. When
	/// the language is not KR, Bow0 becomes Bow2 and Welcome0 becomes Bow1, so the returned name is
	/// the clip actually played.
	/// </summary>
	private string PlayAnimationWithFade(AnimationType type, int index = -1)
	{
		if (nanaAnimation == null) { return string.Empty; }
		if (nanaModel == null) { return string.Empty; }
		if (!clipCounts.ContainsKey(type)) { return string.Empty; }

		if (index == -1) { index = RandomAnimationIndex(clipCounts[type]); }
		string animName = GetAnimationName(type, index);

		// 언어에 따른 애니메이션 변경
		if (LocaleConfig.Language != LocaleConfig.LanguageType.KR)
		{
			if (animName == "Bow0") { animName = "Bow2"; }
			else if (animName == "Welcome0") { animName = "Bow1"; }
		}

		nanaAnimation.CrossFade(animName);
		return animName;
	}

	private void StopAnimation()
	{
		if (nanaAnimation == null) { return; }
		nanaAnimation.Stop();
	}

	/// <summary>
	/// Stops every coroutine on this component. An interrupted walk-in would leave its 2-unit
	/// offset in place, so it is subtracted here; the face is also reset so a smile does not
	/// persist.
	/// </summary>
	private void StopCoroutine()
	{
		StopAllCoroutines();

		if (walkInOffsetApplied && nanaAnimation != null)
		{
			nanaAnimation.transform.localPosition -= new Vector3(2.0f, 0.0f, 0.0f);
		}
		walkInOffsetApplied = false;

		if (nanaModel != null)
		{
			nanaModel.SetFace(NanaModel.FaceType.Default);
		}
	}

	/// <summary>
	/// Pairs a generated variant name with the name of its loop clip; FirstLoopName stays null when
	/// there is none.
	/// </summary>
	private class AnimationSequence
	{
		public string FirstName;
		public string FirstLoopName;
	}
	/// <summary>
	/// Plays the chosen variant and waits its length. If the variant has a loop clip, it
	/// cross-fades to the loop for 3 to 5 seconds and repeats the variant, running until stopped;
	/// otherwise it ends after one play. For Clear, each pass smiles when the random value exceeds
	/// 0.67. No locale substitution happens here.
	/// </summary>
	private System.Collections.IEnumerator CoroutinePlayAnimationWithFade(AnimationType type, int index = -1)
	{
		if (nanaAnimation == null) { yield break; }
		if (nanaModel == null) { yield break; }
		if (!clipCounts.ContainsKey(type)) { yield break; }

		if (index == -1) { index = RandomAnimationIndex(clipCounts[type]); }
		string animName = GetAnimationName(type, index);

		AnimationSequence sequence = allClips[animName];

		do
		{
			if (type == AnimationType.Clear && UnityEngine.Random.Range(0.0f, 1.0f) > 0.67f)
			{
				nanaModel.SetFace(NanaModel.FaceType.Smile);
			}

			nanaAnimation.CrossFade(animName);

			yield return new WaitForSeconds(nanaAnimation[animName].length);

			nanaModel.SetFace(NanaModel.FaceType.Default);

			if (!string.IsNullOrEmpty(sequence.FirstLoopName))
			{
				nanaAnimation.CrossFade(sequence.FirstLoopName);
				yield return new WaitForSeconds(UnityEngine.Random.Range(3.0f, 5.0f));
			}
			else
			{
				break;
			}
		} while (true);
	}

	/// <summary>
	/// Waits for the Welcome variant, or its locale substitute, to finish before standing. If
	/// nothing plays, Stand starts at once.
	/// </summary>
	private System.Collections.IEnumerator CoroutineWelcome()
	{
		if (nanaAnimation == null) { yield break; }

		string animName = PlayAnimationWithFade(AnimationType.Welcome);
		if (!string.IsNullOrEmpty(animName))
		{
			yield return new WaitForSeconds(nanaAnimation[animName].length);
		}

		PlayAnimationWithFade(AnimationType.Stand);
	}

	/// <summary>
	/// Plays the excuse-me voice, starts the Start or MajorCityStart clip, then holds it stopped
	/// until the voice nearly ends before playing it again. The clip's length is then waited, with
	/// an optional staggered smile, and the sequence ends in Idle variant 0.
	/// </summary>
	private System.Collections.IEnumerator CoroutineWalkInAndWait(float walkTime, bool majorCity)
	{
		if (nanaAnimation == null) { yield break; }
		if (nanaModel == null) { yield break; }

		// Test
		// 모델 랜덤 뿌리기
		if (TempVariable.S3.Nana_Model_Debug && nanaCostumeList != null)
		{
			// In debug mode, loads a random costume before walking in.
			int randomIndex = RandomModelIndex(nanaCostumeList.Strings.Count);
			LoadNana(randomIndex);
		}

		float voiceLength = 0.0f;

		// 목소리
		{
			DarkTonic.MasterAudio.PlaySoundResult voice = DarkTonic.MasterAudio.MasterAudio.PlaySound("Voice_ExcuseMe");
			if (voice != null && voice.ActingVariation != null)
			{
				// If the sound did not play, voiceLength stays 0 and the hold below becomes 0.
				voiceLength = voice.ActingVariation.GetComponent<AudioSource>().clip.length;
			}
		}

		// 겉보기엔 대기 동작
		string animName = PlayAnimation(majorCity == false ? AnimationType.Start : AnimationType.MajorCityStart);

        // 이동값이 설정되어 있는 AnimationType 때문에 
        Transform animTr = nanaAnimation.transform;
        // The offset is removed after the hold below, or by StopCoroutine if this coroutine is
        // interrupted; walkInOffsetApplied records which applies.
        animTr.localPosition += new Vector3(2.0f, 0.0f, 0.0f);
        walkInOffsetApplied = true;
        yield return new WaitForEndOfFrame();

		// After one frame of play, the clip is stopped and held until shortly before the voice
		// ends.
		nanaAnimation.Stop();
		// Resumes 0.3 s before the voice ends. For example, a 1.0 s voice holds 0.7 s; a voice
		// under 0.3 s holds 0.
		yield return new WaitForSeconds(Mathf.Max(0.0f, voiceLength - 0.3f));

		nanaAnimation.Play(animName);

		animTr.localPosition -= new Vector3(2.0f, 0.0f, 0.0f);
		walkInOffsetApplied = false;

		// 웃기
		float smileTime = 0.0f;
		// Smiles with about a 10% chance.
		if (UnityEngine.Random.Range(0.0f, 1.0f) > 0.9f)
		{
			// 0.5초 ~ 0.7초 대기
			{
				float time = UnityEngine.Random.Range(0.5f, 0.7f);
				yield return new WaitForSeconds(time);
				smileTime += time;
			}

			// 눈웃기 입웃기 먼저 결정
			bool eyeFirst = UnityEngine.Random.Range(0.0f, 1.0f) > 0.5f;

			// 동시에 웃으면 부자연스러우므로 몇초간 시차를 두고 웃기
			if (eyeFirst)
			{
				nanaModel.SetEye(NanaModel.FaceType.Smile);
			}
			else
			{
				nanaModel.SetMouth(NanaModel.FaceType.Smile);
			}
			
			{
				float time = UnityEngine.Random.Range(0.3f, 0.5f);
				yield return new WaitForSeconds(time);
				smileTime += time;
			}

			if (eyeFirst)
			{
				nanaModel.SetMouth(NanaModel.FaceType.Smile);
			}
			else
			{
				nanaModel.SetEye(NanaModel.FaceType.Smile);
			}
		}

		// Smile time is deducted so Idle still starts when the clip ends. For example, a 2.0 s
		// clip with 0.6 s + 0.4 s of smile waits 1.0 s more.
		yield return new WaitForSeconds(Mathf.Max(0.0f, nanaAnimation[animName].length - smileTime));

		nanaModel.SetFace(NanaModel.FaceType.Default);

		// Always uses Idle variant 0 rather than a random one.
		PlayAnimationWithFade(AnimationType.Idle, 0);
	}

	/// <summary>
	/// After the bow finishes, plays the thank-you voice and waits 0.5 s before Idle. With no bow
	/// clip, it goes to Idle at once without the voice.
	/// </summary>
	private System.Collections.IEnumerator CoroutineBow()
	{
		if (nanaAnimation == null) { yield break; }
		if (nanaModel == null) { yield break; }

		string animName = PlayAnimationWithFade(AnimationType.Bow);
		if (!string.IsNullOrEmpty(animName))
		{
			yield return new WaitForSeconds(nanaAnimation[animName].length);

			DarkTonic.MasterAudio.MasterAudio.PlaySound("Voice_ThankYou");
			yield return new WaitForSeconds(0.5f);
		}

		PlayAnimationWithFade(AnimationType.Idle);
	}

	private System.Collections.IEnumerator CoroutineClear()
	{
		if (nanaAnimation == null) { yield break; }
		if (nanaModel == null) { yield break; }

		// The shared sequence never ends when the chosen variant has a loop clip, so Clear and
		// Fail can last until the next play method stops them.
		yield return StartCoroutine(CoroutinePlayAnimationWithFade(AnimationType.Clear));
	}

	private System.Collections.IEnumerator CoroutineFail()
	{
		if (nanaAnimation == null) { yield break; }
		if (nanaModel == null) { yield break; }

		yield return StartCoroutine(CoroutinePlayAnimationWithFade(AnimationType.Fail));
	}

	/// <summary>
	/// When start is true, the StartChangeCostume clip plays first without a fade. Each clip is
	/// waited in full, and the sequence ends in Idle.
	/// </summary>
	private System.Collections.IEnumerator CoroutineChangeCostume(bool start)
	{
		if (nanaAnimation == null) { yield break; }
		if (nanaModel == null) { yield break; }

		if (start)
		{
			string animName = PlayAnimation(AnimationType.StartChangeCostume);
			if (!string.IsNullOrEmpty(animName))
			{
				yield return new WaitForSeconds(nanaAnimation[animName].length);
			}
		}

		{
			string animName = PlayAnimationWithFade(AnimationType.ChangeCostume);
			if (!string.IsNullOrEmpty(animName))
			{
				yield return new WaitForSeconds(nanaAnimation[animName].length);
			}
		}

		PlayAnimationWithFade(AnimationType.Idle);
	}

	/// <summary>
	/// An out-of-range index, a missing prefab or a failed instantiate leaves the current costume
	/// in place; the old model is destroyed only once the new instance exists. The new model is
	/// placed at the origin of nanaLocationTr. PersistModel's old children are then cleared and the
	/// new ModelInstance's children moved under it, so the Animation component with the registered
	/// clips drives the new costume.
	/// </summary>
	private void LoadNana(int prefabIndex)
	{
		if (nanaCostumeList == null) { return; }

		if (prefabIndex < 0 || nanaCostumeList.Strings.Count <= prefabIndex) { return; }

		GameObject prefab = Resources.Load<GameObject>(nanaCostumeList.Strings[prefabIndex]);
		if (prefab == null) { return; }

		GameObject newModel = GameObject.Instantiate(prefab) as GameObject;
		if (newModel == null) { return; }

		if (nanaModel != null)
		{
			GameObject.DestroyObject(nanaModel.gameObject);
			nanaModel = null;
		}

		nanaPrefabName = nanaCostumeList.Strings[prefabIndex];
		nanaModel = newModel.GetComponent<NanaModel>();

		newModel.transform.parent = nanaLocationTr;
		newModel.transform.localPosition = Vector3.zero;
		newModel.transform.localRotation = Quaternion.identity;

		nanaAnimation.Stop();

		Transform newTr = nanaModel.ModelInstance.transform;
		Transform persistTr = persistModelObj.transform;
		persistTr.ClearChildren();

		// Counts down so moving a child out of newTr does not shift the indices still to visit.
		for (int i = newTr.childCount - 1; i >= 0; i--)
		{
			Transform child = newTr.GetChild(i);
			persistTr.AttachChild(child);
		}
	}

	/// <summary>
	/// Ends the running sequence and turns the character to DEFAULT_ANGLE_Y before each new action.
	/// </summary>
	private void PrepareAnimation()
	{
		StopCoroutine();
		SetAngle(DEFAULT_ANGLE_Y);
	}
}
