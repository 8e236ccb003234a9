// Stand-in for Unity (UnityEngine): Resources (from Engine.ResourcesPath), TextAsset, and the filling of serialized fields from JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		readonly byte[] data;
		public TextAsset() : this("") { }
		public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
		internal TextAsset(byte[] bytes) { data = bytes; }
		public string text
		{
			get
			{
				int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
				return Encoding.UTF8.GetString(data, skip, data.Length - skip);
			}
		}
		public byte[] bytes { get { return (byte[])data.Clone(); } }
		public override string ToString() { return text; }
	}

	// Loads what the code asks for by name: text and JSON-filled ScriptableObjects from files (missing: null);
	// prefabs (with the components NAME.json names, if any), textures, sprites, materials, fonts, audio are blank placeholders named after the asset.
	public static class Resources
	{
		static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();
		static readonly string[] textExtensions = { ".json", ".txt", ".bytes" };

		internal static void Reset() { cache.Clear(); }

		public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
		public static Object Load(string path) { return Load(path, typeof(Object)); }
		public static Object Load(string path, Type systemTypeInstance)
		{
			if (path == null) return null;
			var type = systemTypeInstance ?? typeof(Object);
			if (cache.TryGetValue((path, type), out var cached) && cached) return cached;
			var asset = Create(path, type);
			if (asset) cache[(path, type)] = asset;
			return asset;
		}

		static Object Create(string path, Type type)
		{
			var assetName = path.Substring(path.LastIndexOf('/') + 1);
			if (type == typeof(Object) || type == typeof(TextAsset))
			{
				foreach (var ext in textExtensions)
				{
					var file = FindFile(path + ext);
					if (file != null) return new TextAsset(File.ReadAllBytes(file)) { name = assetName };
				}
				if (type == typeof(TextAsset)) return null;
				type = typeof(GameObject);
			}
			if (typeof(ScriptableObject).IsAssignableFrom(type))
			{
				var file = FindFile(path + ".json");
				if (file == null || type.IsAbstract) return null;
				var so = (ScriptableObject)Activator.CreateInstance(type, true);
				so.name = assetName;
				SerializedFields.Populate(File.ReadAllText(file), so);
				Messages.Call(so, "OnEnable", null, out _);
				return so;
			}
			// A GameObject comes back even when no NAME.json exists, so a missing prefab path
			// gives a blank placeholder in this stub, unlike Unity, which returns null.
			if (type == typeof(GameObject)) return Prefab(path, assetName);
			if (typeof(Component).IsAssignableFrom(type)) return Load<GameObject>(path)?.GetComponent(type);
			if (type.IsAbstract) return null;
			// Any other concrete asset type comes back blank whether or not a file exists, where
			// Unity returns null for a path that holds no asset.
			var blank = (Object)Activator.CreateInstance(type, true);
			blank.name = assetName;
			return blank;
		}

		// A prefab is blank, named after the asset; NAME.json, when there, names the components it carries and their serialized
		// fields: {"Components":[{"Type":"Namespace.Type","Field":value,...},...]}.
		static GameObject Prefab(string path, string assetName)
		{
			var go = new GameObject(assetName, false) { IsPlaceholder = true };
			var file = FindFile(path + ".json");
			if (file == null) return go;
			foreach (var entry in JObject.Parse(File.ReadAllText(file))["Components"] ?? new JArray())
			{
				var typeName = (string)entry["Type"];
				var t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(x => x != null)
					?? throw new InvalidDataException(file + ": no component type " + typeName);
				var c = go.GetComponentExisting(t) ?? go.AddComponent(t);
				SerializedFields.Populate(entry.ToString(), c);
			}
			return go;
		}

		// Case-insensitive lookup below ResourcesPath, as Unity's asset names are.
		static string FindFile(string relative)
		{
			var full = Path.Combine(Engine.ResourcesPath, relative);
			if (File.Exists(full)) return full;
			var dir = Path.GetDirectoryName(full);
			if (!Directory.Exists(dir)) return null;
			return Directory.GetFiles(dir).FirstOrDefault(f => string.Equals(Path.GetFileName(f), Path.GetFileName(full), StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// This stub only drops the object from its cache, and it accepts GameObjects and
		/// components too, unlike Unity, which gives an error for those. A later Load of the same
		/// path then builds a new instance.
		/// </summary>
		public static void UnloadAsset(Object assetToUnload)
		{
			foreach (var key in cache.Where(p => ReferenceEquals(p.Value, assetToUnload)).Select(p => p.Key).ToList()) cache.Remove(key);
		}
		/// <summary>
		/// Nothing is unloaded and the operation is done before it returns, unlike Unity, which
		/// unloads unreferenced assets over later frames.
		/// </summary>
		public static AsyncOperation UnloadUnusedAssets()
		{
			var op = new AsyncOperation();
			op.Complete();
			return op;
		}

		// Every object loaded or in the scenes, inactive ones too.
		public static T[] FindObjectsOfTypeAll<T>() where T : Object
		{
			var all = new List<Object>();
			foreach (var asset in cache.Values)
			{
				all.Add(asset);
				if (asset is GameObject g)
					foreach (var t in g.GetComponentsInChildren<Transform>(true)) { all.Add(t.gameObject); all.AddRange(t.gameObject.components); }
			}
			foreach (var go in Engine.WorldObjects()) { all.Add(go); all.AddRange(go.components); }
			return all.OfType<T>().Where(o => o).Distinct().ToArray();
		}
	}

	// Unity's serialization rule: public fields and [SerializeField] ones, not static, readonly or [NonSerialized]; object references are left alone.
	internal static class SerializedFields
	{
		internal static bool IsSerialized(FieldInfo f)
		{
			if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
			return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
		}
		internal static IEnumerable<FieldInfo> Of(Type type)
		{
			var chain = new List<Type>();
			for (var t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType) chain.Insert(0, t);
			foreach (var t in chain)
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (IsSerialized(f)) yield return f;
		}

		sealed class Resolver : DefaultContractResolver
		{
			protected override List<MemberInfo> GetSerializableMembers(Type objectType)
			{
				return Of(objectType).Where(f => !typeof(Object).IsAssignableFrom(f.FieldType)).Cast<MemberInfo>().ToList();
			}
			protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
			{
				var p = base.CreateProperty(member, memberSerialization);
				p.Readable = p.Writable = true;
				return p;
			}
			protected override JsonObjectContract CreateObjectContract(Type objectType)
			{
				var c = base.CreateObjectContract(objectType);
				if (c.DefaultCreator == null && objectType.IsClass && !objectType.IsAbstract)
					c.DefaultCreator = () => Activator.CreateInstance(objectType, true);
				return c;
			}
		}
		static readonly JsonSerializerSettings settings = new JsonSerializerSettings
		{
			ContractResolver = new Resolver(),
			ObjectCreationHandling = ObjectCreationHandling.Replace,
			MissingMemberHandling = MissingMemberHandling.Ignore,
		};
		internal static void Populate(string json, object target) { JsonConvert.PopulateObject(json, target, settings); }
	}
}
