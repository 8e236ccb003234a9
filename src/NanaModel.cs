/*
 * Spawns a copy of the Model prefab as a child named "Model", gives it its own copies of the
 * cloth, face and bag materials, and switches eye and mouth expressions by shifting a UV offset on
 * those copies. Awake deletes any existing "Model" child and then calls UpdateResources, which
 * rebuilds the instance, caches the breast bone and its rest rotation, sets the layer, swaps in a
 * fresh Animation and assigns materials through a recursive walk. LateUpdate then eases the breast
 * bone back toward that rest rotation every frame.
 */
using UnityEngine;
using Melvezo;

// [NanaModel] 을 EditMode 에서 사용하기 위해 추가하는 Component.
[ExecuteInEditMode]
public class NanaModel : MonoBehaviour
{
	/// <summary>
	/// Awake deletes any child with this name before rebuilding, so a leftover instance from an
	/// earlier run is not duplicated.
	/// </summary>
	private const string		CHILD_MODEL_NAME	= "Model";
	private const string		TEXTURE_EXTENSION	= ".tif";

	public Material				SharedMaterial_Cloth;
	public Material				SharedMaterial_Face;
	public Material				SharedMaterial_Bag;
	public GameObject			Model;
	public Texture				Texture_Cloth;
	public Texture				Texture_Face;
	public Texture				Texture_Bag;
	Material					materialCloth;
	Material					materialFace;
	Material					materialEye;
	Material					materialMouth;
	Material					materialBag;
	Transform					breastTr; // 가슴의 회전 행렬을 보정하는 값이 필요하다. 가슴 트랜스폼을 캐싱해서 보정한다.
	/// <summary>
	/// Read right after instantiation, before any animation plays, and used as the rest pose in
	/// LateUpdate.
	/// </summary>
	Quaternion					breastBindPose;

	/// <summary>
	/// Slerp weight from the rest pose toward the animated rotation: 0 locks the bone at rest, 1
	/// keeps the animation, and 0.2 keeps a fifth of the animated deviation.
	/// </summary>
	public float BreastBouncingFactor = 0.2f;
	
	public GameObject ModelInstance	{ get; private set; }

	public enum FaceType
	{
		Default = 0,
		Smile,
	}
	/// <summary>
	/// Because these start at Default, calling SetEye(Default) on fresh materials returns early and
	/// never writes the offset.
	/// </summary>
	FaceType					eyeType		= FaceType.Default;
	FaceType					mouthType	= FaceType.Default;

	void Awake()
	{
		Transform child = transform.Find( CHILD_MODEL_NAME );
		if ( child != null )
		{
			Debug.LogWarning( string.Format( "NanaModel.Awake() : '{0}' has a child model.", name ) );
			DestroyImmediate( child.gameObject ); // CHILD_MODEL_NAME 을 가진 하위 객체는 무조건 제거한다.
			child = null;
		}

		UpdateResources();
	}

	/// <summary>
	/// Runs after animation has posed the bones, so this correction wins for the frame.
	/// </summary>
	void LateUpdate()
	{
		// 가슴에 회전 행렬을 보정한다.
		if ( breastTr != null ) breastTr.localRotation = Quaternion.Slerp( breastBindPose, breastTr.localRotation, BreastBouncingFactor );
	}
	
	public void UpdateResources()
	{
		// 모델을 다시 생성한다.
		if (ModelInstance != null)
		{
			// The immediate form is used because the component also runs in edit mode.
			DestroyImmediate(ModelInstance);
			ModelInstance = null;
		}

		if (Model == null)
			return;

		ModelInstance = Instantiate(Model) as GameObject;

		ModelInstance.name = CHILD_MODEL_NAME;
		ModelInstance.transform.parent = transform;
		ModelInstance.transform.localPosition = Vector3.zero;
		ModelInstance.transform.localRotation = Quaternion.identity;

		// Breast 트랜스폼을 찾는다.
		breastTr = ModelInstance.FindChild<Transform>("_0Base#Breast");

		// If the bone is not found, breastTr stays null and LateUpdate skips the correction.
		if ( breastTr != null )
			breastBindPose = breastTr.localRotation;

		SetLayerRecursively(ModelInstance.transform, LayerMask.NameToLayer("Nana"));

		// Replaces any Animation on the prefab with an empty one that does not autoplay.
		DestroyImmediate(ModelInstance.GetComponent<Animation>());
		Animation animation = ModelInstance.AddComponent<Animation>();
		animation.playAutomatically = false;

		// NOTE 기본적으로 SkinnedMeshRenderer.GetMaterials 가 return materials 를 수행
		// 하는데, 이를 사용할 경우 CPU 오버헤드가 발생한다. Read-Only 목적일 경우에는 GetSharedMaterials 를 사용해야만 한다.
		materialCloth = CreateMaterial(SharedMaterial_Cloth, Texture_Cloth);
		materialFace = CreateMaterial(SharedMaterial_Face, Texture_Face);
		// Eye and mouth get separate copies of the face material so their UV offsets change
		// independently.
		materialEye = CreateMaterial(SharedMaterial_Face, Texture_Face);
		materialMouth = CreateMaterial(SharedMaterial_Face, Texture_Face);
		materialBag = CreateMaterial(SharedMaterial_Bag, Texture_Bag);

		UpdateMaterial(ModelInstance.transform);
	}
	
	public void ConnectResources()
	{
	}
	
	public void SetFace(FaceType type)
	{
		SetEye(type);
		SetMouth(type);
	}
	
	public void SetEye(FaceType type)
	{
		if (type == eyeType)
			return;
		
		if (materialEye == null)
			return;
		
		eyeType = type;
		// A smile shifts the eye by -0.25, while the mouth uses -0.125; Default writes 0.
		materialEye.SetFloat("_FaceUVOffset", (eyeType != FaceType.Default) ? 0.25f * -1f : 0f);
	}
	
	public void SetMouth(FaceType type)
	{
		if (type == mouthType)
			return;
		
		if (materialMouth == null)
			return;
		
		mouthType = type;
		materialMouth.SetFloat("_FaceUVOffset", (mouthType != FaceType.Default) ? 0.125f * -1f : 0f);
	}
	
	static Material CreateMaterial(Material sourceMaterial, Texture texture)
	{
		// A missing source material yields null, which later fills the renderer slot as null.
		Material material = (sourceMaterial != null) ? (Instantiate(sourceMaterial) as Material) : null;
		if (material == null)
			return null;

		material.mainTexture = texture;
		return material;
	}

	void UpdateMaterial(Transform tr)
	{
		if (tr.GetComponent<Renderer>() != null)
		{
			if (2 < tr.GetComponent<Renderer>().sharedMaterials.Length)
				Debug.LogWarning(string.Format("NanaModel.UpdateMaterial() : {0} of {1} has too many materials.", tr.name, Model.name));

			string name = tr.name.ToLower();
			// At most two slots are kept, so a renderer with three materials gets a two-entry
			// array and drops the third.
			Material[] materials = new Material[Mathf.Min(tr.GetComponent<Renderer>().sharedMaterials.Length, 2)];
			for (int i = 0; i < materials.Length; ++i)
			{
				if (name.Contains("eye"))
					materials[i] = materialEye;
				else if (name.Contains("mouth"))
					materials[i] = materialMouth;
				else if (name.Contains("face") || name.Contains("hair") || name.Contains("mouth"))
				{
					// Face and hair renderers take the face material in slot 0 and cloth in slot
					// 1.
					if (i == 0)
						materials[i] = materialFace;
					else
						materials[i] = materialCloth;
				}
				else if (name.Contains("bag"))
					materials[i] = materialBag;
				else
					materials[i] = materialCloth;
			}
			tr.GetComponent<Renderer>().sharedMaterials = materials;
		}

		// Recursion covers every descendant, not only direct children.
		for (int i = 0; i < tr.childCount; ++i)
			UpdateMaterial(tr.GetChild(i));
	}
	
	static void SetLayerRecursively(Transform tr, int layer)
	{
		tr.gameObject.layer = layer;
		
		for (int i = 0; i < tr.childCount; ++i)
			SetLayerRecursively(tr.GetChild(i), layer);
	}
}
