// Stand-in for Unity (UnityEngine): cameras, renderers, meshes, materials, shaders, textures, sprites, fonts, text meshes — state only, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
	public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
	public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

	// Projection from the transform (camera looks along its forward) onto Screen's pixels or its pixelRect.
	public class Camera : Behaviour
	{
		float? aspectValue;

		public static Camera main
		{
			get
			{
				foreach (var go in Engine.WorldObjects())
					if (go.activeInHierarchy && go.tag == "MainCamera")
						foreach (var c in go.components) if (c is Camera cam && cam.enabled) return cam;
				return null;
			}
		}

		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public float depth { get; set; }
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
		public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
		public Rect pixelRect
		{
			get { var r = rect; return new Rect(r.x * Screen.width, r.y * Screen.height, r.width * Screen.width, r.height * Screen.height); }
			set { rect = new Rect(value.x / Screen.width, value.y / Screen.height, value.width / Screen.width, value.height / Screen.height); }
		}
		public float aspect { get { return aspectValue ?? (pixelRect.height == 0f ? 1f : pixelRect.width / pixelRect.height); } set { aspectValue = value; } }

		Vector3 ToView(Vector3 world) { return Quaternion.Inverse(transform.rotation) * (world - transform.position); }
		Vector3 FromView(Vector3 view) { return transform.position + transform.rotation * view; }
		float HalfHeightAt(float z) { return orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z; }

		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			var v = ToView(position);
			float h = HalfHeightAt(v.z);
			if (h == 0f) return new Vector3(0.5f, 0.5f, v.z);
			return new Vector3(v.x / (h * aspect) * 0.5f + 0.5f, v.y / h * 0.5f + 0.5f, v.z);
		}
		public Vector3 ViewportToWorldPoint(Vector3 position)
		{
			float h = HalfHeightAt(position.z);
			return FromView(new Vector3((position.x - 0.5f) * 2f * h * aspect, (position.y - 0.5f) * 2f * h, position.z));
		}
		public Vector3 ScreenToViewportPoint(Vector3 position)
		{
			var r = pixelRect;
			return new Vector3(r.width == 0f ? 0f : (position.x - r.x) / r.width, r.height == 0f ? 0f : (position.y - r.y) / r.height, position.z);
		}
		public Ray ViewportPointToRay(Vector3 position)
		{
			var origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
			return new Ray(origin, orthographic ? transform.forward : (origin - transform.position).normalized);
		}
		public Ray ScreenPointToRay(Vector3 position) { return ViewportPointToRay(ScreenToViewportPoint(position)); }
	}

	public class Shader : Object
	{
		static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
		/// <summary>
		/// Any name gives a shader here, cached so one name always gives the same object, whereas
		/// Unity returns null for a name it does not know.
		/// </summary>
		public static Shader Find(string name)
		{
			if (!shaders.TryGetValue(name, out var s)) shaders[name] = s = new Shader { name = name };
			return s;
		}
	}

	// Keeps the properties set on it.
	public class Material : Object
	{
		readonly Dictionary<string, object> props = new Dictionary<string, object>();
		public Material(Shader shader) { this.shader = shader; name = ""; }
		public Material(Material source)
		{
			shader = source.shader;
			name = source.name;
			renderQueue = source.renderQueue;
			props = new Dictionary<string, object>(source.props);
		}
		internal Material() : this((Shader)null) { }

		public Shader shader { get; set; }
		public int renderQueue { get; set; } = 2000;
		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
		public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

		T Get<T>(string key, T def) { return props.TryGetValue(key, out var v) && v is T t ? t : def; }
		/// <summary>
		/// True only for properties set on this material, whereas Unity answers whether the shader
		/// declares the property, set or not.
		/// </summary>
		public bool HasProperty(string name) { return props.ContainsKey(name); }
		public void SetFloat(string name, float value) { props[name] = value; }
		public float GetFloat(string name) { return Get(name, 0f); }
		public void SetColor(string name, Color value) { props[name] = value; }
		public Color GetColor(string name) { return Get(name, Color.white); }
		public void SetVector(string name, Vector4 value) { props[name] = value; }
		public Vector4 GetVector(string name) { return Get(name, Vector4.zero); }
		public void SetTexture(string name, Texture value) { props[name] = value; }
		public Texture GetTexture(string name) { return Get<Texture>(name, null); }
	}

	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
	}

	public class Texture2D : Texture
	{
		internal Texture2D() : this(2, 2) { }
		public Texture2D(int width, int height) { this.width = width; this.height = height; }
		// Reads the size from a PNG header; there are no pixels here.
		public bool LoadImage(byte[] data)
		{
			// Only PNG data is accepted; JPG data, which Unity's LoadImage also decodes, returns
			// false here.
			if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
			width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
			height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
			return true;
		}
	}

	public class Sprite : Object
	{
		public Texture2D texture { get; internal set; }
		public Rect rect { get; internal set; }
	}

	public class Font : Object
	{
		public Font() { }
		public Font(string name) { this.name = name; }
		public Material material { get; set; }
		public int fontSize { get; set; }
		public bool dynamic { get; set; } = true;
	}

	public class Mesh : Object
	{
		public Mesh() { name = ""; }
		/// <summary>
		/// These arrays are stored and returned as they are, so changing an element of a returned
		/// array changes the mesh here, while Unity copies on each get and set.
		/// </summary>
		public Vector3[] vertices { get; set; } = new Vector3[0];
		public Vector2[] uv { get; set; } = new Vector2[0];
		public Vector2[] uv2 { get; set; } = new Vector2[0];
		public Color[] colors { get; set; } = new Color[0];
		public Color32[] colors32 { get; set; } = new Color32[0];
		int[] tris = new int[0];
		// Setting the triangles recomputes the bounds, as in Unity.
		public int[] triangles { get { return tris; } set { tris = value ?? new int[0]; RecalculateBounds(); } }
		public int vertexCount { get { return vertices.Length; } }
		public Bounds bounds { get; set; }
		public void Clear() { vertices = new Vector3[0]; uv = uv2 = new Vector2[0]; colors = new Color[0]; colors32 = new Color32[0]; triangles = new int[0]; bounds = default(Bounds); }
		public void RecalculateBounds()
		{
			if (vertices.Length == 0) { bounds = default(Bounds); return; }
			var b = new Bounds(vertices[0], Vector3.zero);
			foreach (var v in vertices) b.Encapsulate(v);
			bounds = b;
		}
		public void MarkDynamic() { }
		public void SetIndices(int[] indices, MeshTopology topology, int submesh)
		{
			// Only triangle indices for submesh 0 are kept; other topologies and submeshes are
			// dropped, while Unity stores them.
			if (topology == MeshTopology.Triangles && submesh == 0) triangles = (int[])indices.Clone();
		}
	}

	public class MeshFilter : Component
	{
		[NonSerialized] Mesh instanced;
		public Mesh sharedMesh { get; set; }
		public Mesh mesh
		{
			get
			{
				if (sharedMesh != null && sharedMesh != instanced) sharedMesh = instanced = (Mesh)Instantiate(sharedMesh);
				return sharedMesh;
			}
			set { sharedMesh = instanced = value; }
		}
	}

	public class Renderer : Component
	{
		Material[] shared = new Material[0];
		[NonSerialized] Material[] instanced;
		public bool enabled { get; set; } = true;
		public int sortingOrder { get; set; }
		public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
		public Material sharedMaterial { get { return shared.Length > 0 ? shared[0] : null; } set { sharedMaterials = new[] { value }; } }
		public Material[] sharedMaterials { get { return (Material[])shared.Clone(); } set { shared = (Material[])(value ?? new Material[0]).Clone(); instanced = new Material[shared.Length]; } }
		// The first read of material(s) gives this renderer its own copies, as in Unity.
		public Material material { get { return materials.FirstOrDefault(); } set { sharedMaterial = value; instanced = new[] { value }; } }
		public Material[] materials
		{
			get
			{
				// A renderer of the blank scene carries the (blank) material its scene object would have.
				if (shared.Length == 0 && gameObject.IsPlaceholder) shared = new[] { new Material((Shader)null) { name = gameObject.name } };
				if (instanced == null || instanced.Length != shared.Length) instanced = new Material[shared.Length];
				for (int i = 0; i < shared.Length; i++)
					if (shared[i] != null && instanced[i] != shared[i]) shared[i] = instanced[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
				return (Material[])shared.Clone();
			}
			set { sharedMaterials = value; instanced = (Material[])shared.Clone(); }
		}
	}
	public class MeshRenderer : Renderer
	{
		public override Bounds bounds
		{
			get
			{
				var m = GetComponent<MeshFilter>()?.sharedMesh;
				if (m == null) return base.bounds;
				var s = transform.lossyScale;
				return new Bounds(transform.TransformPoint(m.bounds.center), Vector3.Scale(m.bounds.size, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))));
			}
		}
	}

	public class TextMesh : Component
	{
		public string text { get; set; } = "";
		public Font font { get; set; }
		public int fontSize { get; set; }
		public FontStyle fontStyle { get; set; }
		public float characterSize { get; set; } = 1f;
		public Color color { get; set; } = Color.white;
	}
}
