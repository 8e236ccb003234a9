// Stand-in for Pool Manager (PathologicalGames): named pools of instantiated prefabs. Spawn reuses a despawned instance
// of the prefab or instantiates one; Despawn sends OnDespawn and deactivates it under the pool. Spawned particle systems
// despawn themselves when stopped or past their duration (at most maxParticleDespawnTime).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PathologicalGames
{
	public static class PoolManager
	{
		public static readonly SpawnPoolsDict Pools = new SpawnPoolsDict();
	}

	public class SpawnPoolsDict
	{
		readonly Dictionary<string, SpawnPool> pools = new Dictionary<string, SpawnPool>();

		// The scenes carry the pools ("All", "UI"); blank scenes do not, so a pool asked for by name is made then.
		public SpawnPool this[string poolName]
		{
			// Pool Manager throws KeyNotFoundException for a name with no pool; this stub creates
			// the pool instead.
			get
			{
				SpawnPool pool;
				if (pools.TryGetValue(poolName, out pool) && pool != null) return pool;
				return Create(poolName);
			}
		}

		public SpawnPool Create(string poolName)
		{
			var go = new GameObject(poolName + "Pool");
			UnityEngine.Object.DontDestroyOnLoad(go);
			return go.AddComponent<SpawnPool>();
		}

		public bool ContainsKey(string poolName) { SpawnPool p; return pools.TryGetValue(poolName, out p) && p != null; }
		internal void Add(SpawnPool pool) { pools[pool.poolName] = pool; }
	}

	public class SpawnPool : MonoBehaviour
	{
		public string poolName = "";
		public float maxParticleDespawnTime = 300f;

		readonly Dictionary<Transform, Transform> prefabOf = new Dictionary<Transform, Transform>();
		readonly List<Transform> despawned = new List<Transform>();

		void Awake()
		{
			if (poolName == "") poolName = name.EndsWith("Pool") ? name.Substring(0, name.Length - 4) : name;
			PoolManager.Pools.Add(this);
		}

		public Transform Spawn(Transform prefab) { return Spawn(prefab, prefab.localPosition, prefab.localRotation, null); }
		public Transform Spawn(Transform prefab, Vector3 pos, Quaternion rot) { return Spawn(prefab, pos, rot, null); }

		public Transform Spawn(Transform prefab, Vector3 pos, Quaternion rot, Transform parent)
		{
			Transform inst = null;
			despawned.RemoveAll(t => t == null);
			foreach (var t in despawned)
				if (prefabOf[t] == prefab) { inst = t; break; }
			if (inst != null)
				despawned.Remove(inst);
			else
			{
				inst = Instantiate(prefab.gameObject).transform;
				prefabOf[inst] = prefab;
			}
			inst.SetParent(parent != null ? parent : transform, false);
			inst.position = pos;
			inst.rotation = rot;
			inst.gameObject.SetActive(true);
			return inst;
		}

		public ParticleSystem Spawn(ParticleSystem prefab, Vector3 pos, Quaternion rot)
		{
			if (prefab == null) return null;
			var inst = Spawn(prefab.transform, pos, rot).GetComponent<ParticleSystem>();
			inst.Play(true);
			StartCoroutine(ListenForEmitDespawn(inst));
			return inst;
		}

		IEnumerator ListenForEmitDespawn(ParticleSystem ps)
		{
			yield return null;
			float start = Time.time;
			// Pool Manager waits until the system is no longer alive, so every particle has died;
			// this stub despawns as soon as playing stops or the main duration has passed.
			while (ps != null && ps.isPlaying && Time.time - start < Mathf.Min(ps.main.duration, maxParticleDespawnTime))
				yield return null;
			if (ps != null && IsSpawned(ps.transform)) Despawn(ps.transform);
		}

		public bool IsSpawned(Transform instance)
		{
			return instance != null && prefabOf.ContainsKey(instance) && !despawned.Contains(instance);
		}

		public void Despawn(Transform instance)
		{
			if (!IsSpawned(instance))
			{
				Debug.LogError("SpawnPool " + poolName + ": " + (instance != null ? instance.name : "null") + " is not a spawned instance of this pool");
				return;
			}
			instance.gameObject.BroadcastMessage("OnDespawn", SendMessageOptions.DontRequireReceiver);
			instance.gameObject.SetActive(false);
			instance.SetParent(transform, false);
			despawned.Add(instance);
		}
	}
}
