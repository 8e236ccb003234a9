/*
 * Keeps the map's cloud layer filled as the map camera pans and zooms, drawing clouds from
 * per-type pools. Each frame UpdateCloud measures how far each camera edge moved. It spawns groups
 * built by CreateCloudGroup into the newly exposed strips, drifts the active clouds, and returns
 * those that leave an enlarged camera rectangle to their type's free pool. CreateCloud reuses a
 * pooled cloud before it instantiates a prefab. OnRegistered must run before the first Update,
 * because it creates the per-type lists and records the camera area that the first edge velocity
 * is measured against.
 */
using Melvezo;
using DarkTonic.MasterAudio;
using System.Collections.Generic;
using UnityEngine;

public class MapCloudController : Module
{
	#region Attributes
	/// <summary>
	/// Converts the pixel sizes below into world units at 1280 pixels per unit, so 387 px becomes
	/// about 0.302 units.
	/// </summary>
	const float PIXEL_TO_UNIT = 1f / 1280f;

	/// <summary>
	/// Each index here matches the size, group-count and create-rate tables; the type index i in
	/// UpdateCloud selects the same row in each.
	/// </summary>
	private static readonly string[] CLOUD_TYPE_NAMES			= { "Cloud01_Prefab", "Cloud02_Prefab", "RainCloud01_Prefab" };
	private static readonly Vector2[] CLOUD_SIZE				= { new Vector2(173f, 172f) * PIXEL_TO_UNIT,
																	new Vector2(387f, 236f) * PIXEL_TO_UNIT,
																	new Vector2(387f, 236f) * PIXEL_TO_UNIT };
	/// <summary>
	/// UpdateCloud adds one to the max because integer Random.Range excludes its upper bound, so
	/// type 0 gets 1–4 clouds per group, type 1 exactly one and type 2 from 2 to 5.
	/// </summary>
	private static readonly int[] CLOUD_TYPE_MIN_GROUP_COUNT	= { 1, 1, 2 };
	private static readonly int[] CLOUD_TYPE_MAX_GROUP_COUNT	= { 4, 1, 5 };
	
	/// <summary>
	/// Half the widest cloud enlarged by 40%: 1.4 × 0.302 × 0.5 ≈ 0.21 units, added to each side of
	/// the camera rectangle to form the spawn-and-keep area.
	/// </summary>
	private static readonly float EXT_WIDTH						= 1.4f * Mathf.Max(CLOUD_SIZE[0].x, CLOUD_SIZE[1].x, CLOUD_SIZE[2].x) * 0.5f;
	/// <summary>
	/// Same rule on heights: 1.4 × 0.184 × 0.5 ≈ 0.13 units.
	/// </summary>
	private static readonly float EXT_HEIGHT					= 1.4f * Mathf.Max(CLOUD_SIZE[0].y, CLOUD_SIZE[1].y, CLOUD_SIZE[2].y) * 0.5f;
	
	private static readonly Vector3 CLOUD_SPEED					= new Vector3(0.1f, 0f, 0f);
	/// <summary>
	/// World area per cloud group of each type: UpdateCloud divides the newly exposed area by it,
	/// so type 0 yields about one group per 2.44 square units, and type 2, at about 15.3, is the
	/// rarest.
	/// </summary>
	private static readonly float[] CLOUD_CREATE_PROBABILITY	= {
																	10000f / 4096f,
																	 2500f / 4096f,
																	62500f / 4096f
	};
	const int CLOUD_TYPE_COUNT = 3;
	
	/// <summary>
	/// Fraction of a cloud's bounds diagonal used as its distance from the group's first cloud.
	/// </summary>
	const float MIN_DIST_IN_GROUP_RATIO = 0.4f;
	const float MAX_DIST_IN_GROUP_RATIO = 0.7f;
	const float WIDTH_RATIO = 1f / 30f;
	const float HEIGHT_RATIO = 2f / 45f;
	const float CAM_DEPENDENT_RATIO = 1f / 2f;

	#region - GameObjects and the likes -
	
	[SceneObject("MapRoot/tk2dCamera")]
	tk2dCamera mapCamera;
	
	[SceneObject("MapRoot/CloudLayer")]
	Transform cloudLayer;
	
	#endregion
	
	#region - Cloud Management -
	
	private class Cloud
	{
		public Transform Tr;
		public tk2dSprite Sprite;
	}

	private class CloudGroup
	{
		public Bounds Bounds;
		public List<Cloud> Clouds = new List<Cloud>();
	}

	/// <summary>
	/// Both lists are indexed by cloud type; a cloud moves to free when it leaves the keep area and
	/// back to active when CreateCloud hands it out again.
	/// </summary>
	private List<List<Cloud>> freeClouds	= new List<List<Cloud>>();
	private List<List<Cloud>> activeClouds	= new List<List<Cloud>>();
	
	/// <summary>
	/// Previous frame's camera rectangle as (left, bottom, right, top); UpdateCloud compares the
	/// current rectangle against it to get edge velocities.
	/// </summary>
	private Vector4 lastCamArea;
	private float lastCamZoomFactor;

	/// <summary>
	/// Every CreateCloudGroup call reuses this one instance, so a returned group is valid only
	/// until the next call.
	/// </summary>
	private CloudGroup createdGroup			= new CloudGroup();
	private List<Cloud> listToRemove		= new List<Cloud>();

	/// <summary>
	/// GetWorldCorners writes into this same array and returns it.
	/// </summary>
	private Vector3[] camCorners			= new Vector3[4];
	#endregion
	
	#endregion
	
	#region Methods
	public override void OnRegistered() {
		for (int i = 0; i < CLOUD_TYPE_COUNT; i++) {
			freeClouds.Add(new List<Cloud>());
			activeClouds.Add(new List<Cloud>());
		}
		
		// Seeds the previous-frame area, so the first UpdateCloud sees edge motion only if the
		// camera moved after registration.
		camCorners = GetWorldCorners(mapCamera.GetComponent<Camera>());
		lastCamArea = new Vector4(camCorners[0].x, camCorners[0].y, camCorners[2].x, camCorners[2].y);
		lastCamZoomFactor = mapCamera.ZoomFactor;
	}
	
	public override void Update() {
		UpdateCloud();
	}
	
	/// <summary>
	/// Shows or hides the whole cloud layer together with the map layer; the pools are left
	/// unchanged.
	/// </summary>
	[Handler("Map")]
	void Handler_Map_UIELayerManager_Showed(UIELayerManager.Showed msg)
	{
		cloudLayer.gameObject.SetActive(msg.Active);
	}
	
	
	#region private method(s)
	
	/// <summary>
	/// Projects the viewport corners at a depth halfway between the near and far clip planes, in
	/// the order bottom-left, top-left, top-right, bottom-right; callers use [0] and [2] as the
	/// minimum and maximum.
	/// </summary>
	private Vector3[] GetWorldCorners(Camera camera)
	{
		Vector3[] corners = camCorners;
		float dist = Mathf.Lerp(camera.nearClipPlane, camera.farClipPlane, CAM_DEPENDENT_RATIO);
		corners[0] = camera.ViewportToWorldPoint(new Vector3(0f, 0f, dist));
		corners[1] = camera.ViewportToWorldPoint(new Vector3(0f, 1f, dist));
		corners[2] = camera.ViewportToWorldPoint(new Vector3(1f, 1f, dist));
		corners[3] = camera.ViewportToWorldPoint(new Vector3(1f, 0f, dist));
		return corners;
	}

	/// <summary>
	/// Places the first cloud at the local origin. Each further cloud advances the angle by a
	/// random step of 66.6–100% of 360/(count−1) degrees (120–180° for three clouds) and sits
	/// 0.4–0.7 of its diagonal away. Its y is scaled by the sprite's height/width, so the ring is
	/// elliptical. Bounds gathers every sprite's size around its local position.
	/// </summary>
	private CloudGroup CreateCloudGroup(int type, int count)
	{
		CloudGroup group	= createdGroup;
		group.Bounds	= new Bounds();
		group.Clouds.Clear();
		
		float angle		= 0f;
		
		for (int i = 0; i < count; i++) {
			Cloud cloud	= CreateCloud(type, cloudLayer);

			float angle2 = i == 0 ? 0f : (Random.Range(360f / (count - 1) * 0.666f, 360f / (count - 1)) * Mathf.Deg2Rad);
			angle += angle2;
			
			float dist = i == 0 ? 0f :
				cloud.Tr.GetComponent<Renderer>().bounds.size.magnitude * Random.Range(MIN_DIST_IN_GROUP_RATIO, MAX_DIST_IN_GROUP_RATIO);
			
			float x = Mathf.Cos(angle) * dist;
			float y = Mathf.Sin(angle) * dist * cloud.Tr.GetComponent<Renderer>().bounds.size.y / cloud.Tr.GetComponent<Renderer>().bounds.size.x;
			
			// Depth grows with y and slightly with x; the 0.1 factor keeps this in-group offset
			// small next to the group's own depth.
			cloud.Tr.localPosition = new Vector3(x, y, (HEIGHT_RATIO * y + WIDTH_RATIO * x * 0.1f - 1.2f) * 0.1f);
			
			Bounds b2 = cloud.Tr.GetComponent<Renderer>().bounds;
			b2.center = cloud.Tr.localPosition;
			group.Bounds.Encapsulate(b2);
			group.Clouds.Add(cloud);
		}
		
		return group;
	}

	/// <summary>
	/// Pops the most recently freed cloud of this type, re-enabling and reparenting it; with an
	/// empty pool it instantiates the type's prefab.
	/// </summary>
	private Cloud CreateCloud(int type, Transform parent)
	{
		if (type >= CLOUD_TYPE_COUNT) {
			return null;
		}
		
		if (0 < freeClouds[type].Count) {
			Cloud fcloud = freeClouds[type][freeClouds[type].Count - 1];
			freeClouds[type].RemoveAt(freeClouds[type].Count - 1);
			fcloud.Tr.gameObject.SetActive(true);
			fcloud.Tr.parent = parent;
			return fcloud;
		}
		
		GameObject gobj		= Repository.Instantiate(CLOUD_TYPE_NAMES[type]);
		Cloud cloud			= new Cloud();
		cloud.Tr			= gobj.transform;
		cloud.Sprite		= gobj.GetComponent<tk2dSprite>();
		cloud.Tr.parent		= parent;
		return cloud;
	}

	private void UpdateCloud()
	{
		camCorners = GetWorldCorners(mapCamera.GetComponent<Camera>());
		Vector4 curCamArea = new Vector4(camCorners[0].x, camCorners[0].y, camCorners[2].x, camCorners[2].y);
		
		// Per-second velocity of each camera edge: x left, y bottom, z right, w top; zooming out
		// makes x and y negative and z and w positive.
		Vector4 vel = (curCamArea - lastCamArea) / Time.deltaTime;
		
		// The destroy rect is the visible area and the spawn rect adds the EXT margins; z spans
		// −1..1 so only x and y decide Intersects.
		Bounds objdestroyRect = new Bounds();
		objdestroyRect.min = new Vector3(curCamArea.x, curCamArea.y, -1f);
		objdestroyRect.max = new Vector3(curCamArea.z, curCamArea.w,  1f);
		Bounds objSpawnRect = new Bounds();
		objSpawnRect.min = new Vector3(curCamArea.x - EXT_WIDTH, curCamArea.y - EXT_HEIGHT, -1f);
		objSpawnRect.max = new Vector3(curCamArea.z + EXT_WIDTH, curCamArea.w + EXT_HEIGHT,  1f);
		
		// Update each cloud...
		for (int i = 0; i < CLOUD_TYPE_COUNT; i++) {
			// spawn...
			float pvelx				= (-CLOUD_SPEED.x + vel.x) * Time.deltaTime;
			float pvely				= (-CLOUD_SPEED.y + vel.y) * Time.deltaTime;
			float nvelx				= (-CLOUD_SPEED.x + vel.z) * Time.deltaTime;
			float nvely				= (-CLOUD_SPEED.y + vel.w) * Time.deltaTime;
			
			// Only outward edge motion, after the cloud drift is subtracted, counts: left and
			// bottom keep negative values, right and top keep positive ones. An edge that moves
			// inward exposes nothing.
			pvelx = Mathf.Min(0f, pvelx);
			pvely = Mathf.Min(0f, pvely);
			nvelx = Mathf.Max(0f, nvelx);
			nvely = Mathf.Max(0f, nvely);
			
			float beforeCamWidth	= lastCamArea.z - lastCamArea.x;
			float beforeCamHeight	= lastCamArea.w - lastCamArea.y;
			float curCamWidth		= beforeCamWidth  + nvelx;
			float curCamHeight		= beforeCamHeight + nvely;
			float beforeCamArea		= beforeCamWidth * beforeCamHeight;
			float curCamSize		= (curCamWidth - pvelx) * (curCamHeight - pvely);
			// Example: a 2 × 1 view whose right edge moves out by 0.1 gives 2.1 × 1 − 2 = 0.1 of
			// new area.
			float deltaArea			= curCamSize - beforeCamArea;
			
			
			// The whole part of the expected count is spawned, and the fraction becomes one more
			// group with that probability; 0.1 / 2.44 ≈ 0.04 spawns nothing about 96% of the time.
			float createCount		= deltaArea / CLOUD_CREATE_PROBABILITY[i];
			int createClouds		= Mathf.FloorToInt(createCount);
			createCount -= createClouds;
			createClouds += (createCount < Random.Range(0f, 1f)) ? 0 : 1;
			
			Vector3 dir			= Vector3.zero;
			for (int j = 0; j < createClouds; j++) {
				// Widths of the exposed strips along x and y; clipWkz is half their corner
				// overlap, counted in both strip areas.
				float clipWidth		= Mathf.Abs(curCamWidth - beforeCamWidth - pvelx);
				float clipHeight	= Mathf.Abs(curCamHeight - beforeCamHeight - pvely);
				
				float clipWkz		= clipWidth * clipHeight * 0.5f;
				float clipAreaW		= clipWkz + clipWidth * beforeCamHeight;
				float clipAreaH		= clipWkz + clipHeight * beforeCamWidth;
				
				float x				= 0f;
				float y				= 0f;
				
				// Chooses the side strip with probability proportional to its area. A negative x
				// lies left of the old view, and a positive x is shifted past the old width into
				// the right strip; dir records the side.
				if (Random.Range(0f, 1f) <= (clipAreaW / (clipAreaW + clipAreaH))) {
					float r			= Random.Range(0f, 1f);
					x				= r * (curCamWidth - beforeCamWidth - pvelx) + pvelx;
					x				+= x <= 0f ? 0f : beforeCamWidth;
					y				= Random.Range(0f, beforeCamHeight) + r * (curCamHeight - beforeCamHeight - pvely);
					dir.x			= x < 0f ? -1 : 1;
				} else {
					float r			= Random.Range(0f, 1f);
					x				= Random.Range(0f, beforeCamWidth) + r * (curCamWidth - beforeCamWidth - pvelx);
					y				= r * (curCamHeight - beforeCamHeight - pvely) + pvely;
					y				+= y <= 0f ? 0f : beforeCamHeight;
					dir.y			= y < 0f ? -1 : 1;
				}
				
				int id				= Random.Range(CLOUD_TYPE_MIN_GROUP_COUNT[i], CLOUD_TYPE_MAX_GROUP_COUNT[i] + 1);
				CloudGroup group	= CreateCloudGroup(i, id);
				
				// The position is taken relative to the camera's bottom-left corner and converted
				// into cloudLayer space. It is then pushed outward by the group's size, so the
				// group starts beyond the exposed edge.
				Vector3 pos			= new Vector3(x, y, HEIGHT_RATIO * y + WIDTH_RATIO * x * 0.1f - 1.2f);
				pos					+= camCorners[0] - cloudLayer.transform.position;
				pos					+= Vector3.Scale(group.Bounds.size, dir);
				
				for (int k = 0; k < group.Clouds.Count; k++) {
					Cloud cloud		= group.Clouds[k];
					// Added to each cloud's in-group offset, so the layout from CreateCloudGroup
					// is kept.
					cloud.Tr.localPosition += pos;
				}
					
				for (int k = 0; k < group.Clouds.Count; k++) {
					Cloud fcloud	= group.Clouds[k];
					activeClouds[i].Add(fcloud);
				}
			}
			
			// destroy...
			listToRemove.Clear();
			for (int j = 0; j < activeClouds[i].Count; j++) {
				Cloud cloud			= activeClouds[i][j];
				
				Vector3 relPos		= cloud.Tr.localPosition - mapCamera.transform.localPosition;
				Vector3 cloudSpeed	= CLOUD_SPEED;

				// While the zoom factor changes, each cloud's speed is reduced by the velocity of
				// the edge on its side, weighted by its distance from the camera over the view
				// size. This is zero at the centre and a quarter of that edge's velocity halfway
				// to it. Otherwise every cloud's speed is reduced by half the left and bottom edge
				// velocities.
				if (mapCamera.ZoomFactor != lastCamZoomFactor) {
					cloudSpeed.x	= relPos.x < 0f ?
									  cloudSpeed.x - (vel.x * 0.5f * Mathf.Abs(relPos.x)) / (objdestroyRect.size.x * 0.5f) :		// CloudSpeed_vx_beg
									  cloudSpeed.x - (vel.z * 0.5f * Mathf.Abs(relPos.x)) / (objdestroyRect.size.x * 0.5f);		// CloudSpeed_vx_end
					cloudSpeed.y	= relPos.y < 0f ?
									  cloudSpeed.y - (vel.y * 0.5f * Mathf.Abs(relPos.y)) / (objdestroyRect.size.y * 0.5f) :		// CloudSpeed_vy_beg
									  cloudSpeed.y - (vel.w * 0.5f * Mathf.Abs(relPos.y)) / (objdestroyRect.size.y * 0.5f);		// CloudSpeed_vy_end
				} else {
					cloudSpeed.x	-= vel.x * 0.5f;
					cloudSpeed.y	-= vel.y * 0.5f;
				}
				
				cloud.Tr.localPosition += cloudSpeed * Time.deltaTime;
				
				Bounds objRect	= cloud.Tr.GetComponent<Renderer>().bounds;
				objRect.min		= new Vector3(objRect.min.x, objRect.min.y, -1f);
				objRect.max		= new Vector3(objRect.max.x, objRect.max.y,  1f);
				// Doubling the extents keeps a cloud alive until it is clear of the spawn area by
				// about its own size.
				objRect.extents	*= 2f;
				
				if (!objSpawnRect.Intersects(objRect)) {
					listToRemove.Add(cloud);
				}
			}
			
			
			// Removal waits for this pass so that activeClouds is not changed while it is being
			// iterated; removed clouds are hidden and pooled for CreateCloud.
			for (int j = 0; j < listToRemove.Count; j++) {
				Cloud cloud			= listToRemove[j];
				activeClouds[i].Remove(cloud);
				cloud.Tr.gameObject.SetActive(false);
				freeClouds[i].Add(cloud);
			}
		}

		// Stored only after all types are processed, because each type's spawn uses the same
		// previous-frame area.
		lastCamArea		= curCamArea;
		lastCamZoomFactor = mapCamera.ZoomFactor;
	}
	
	#endregion
	
	#endregion
}
