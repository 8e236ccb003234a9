/*
 * Exposes tuning values in the inspector and mirrors them into static sets that other code can
 * read without a component reference. Awake seeds the instance copies of sets 2 and 3 from the
 * static defaults. Every Update then copies all three instance sets back into the statics, so
 * inspector edits take effect on the next frame. Set 4 is not seeded in Awake, so its statics take
 * the instance's serialized values.
 */
using UnityEngine;
using System;

[AddComponentMenu("My/TempVariable")]
public class TempVariable : MonoBehaviour
{
	[Serializable]
	public class Set2
	{
		public bool Switch_WaterBendingVelocity = false;
		public float VelocityField_Scale = 5f;
		public float Background_UvDisplaceScale = 3f;
		public float Background_EmbossScale = 0.1f;
		public float Density_Full = 4f;
		public float Velocity_Full = 2f;
		public bool Switch_DirectForce = true;
		public float FingerTok_DirectForceScale = 0.6f;
		public float FingerTok_Radius = 0.1f;
		public int Map_LastDragCount = 4;
		public float Map_BounceRate = 10f;
		public float Map_LastTouchTime = 0.3f;
		public float Map_ZoomRate = 0.008f;
		public float Map_ButtonDown_DragDistThreshold = 21;

		/// <summary>
		/// Copies every field of the set in an order that differs from the declarations; a field
		/// left out of this list is not mirrored.
		/// </summary>
		public void CopyFrom(Set2 rhs)
		{
			VelocityField_Scale = rhs.VelocityField_Scale;
			Background_UvDisplaceScale = rhs.Background_UvDisplaceScale;
			Background_EmbossScale = rhs.Background_EmbossScale;
			Density_Full = rhs.Density_Full;
			Velocity_Full = rhs.Velocity_Full;
			Switch_WaterBendingVelocity = rhs.Switch_WaterBendingVelocity;
			Switch_DirectForce = rhs.Switch_DirectForce;
			FingerTok_DirectForceScale = rhs.FingerTok_DirectForceScale;
			FingerTok_Radius = rhs.FingerTok_Radius;
			Map_LastDragCount = rhs.Map_LastDragCount;
			Map_BounceRate = rhs.Map_BounceRate;
			Map_LastTouchTime = rhs.Map_LastTouchTime;
			Map_ZoomRate = rhs.Map_ZoomRate;
			Map_ButtonDown_DragDistThreshold = rhs.Map_ButtonDown_DragDistThreshold;
		}
	}

	public Set2 Instance2;
	/// <summary>
	/// Static values read by other code; they are overwritten from Instance2 on every frame while
	/// the component is active.
	/// </summary>
	public static Set2 S2 = new Set2();

	[Serializable]
	public class Set3
	{
		public bool Nana_Model_Debug = false;
		public float Magnet_MaxForce = 3f;
		public float Vortex_MaxForce = 1f;
		public float Item_DragOffset = 1.2f;
		public float PinballStage_GravityScale = 1.7f;
		public int Nana_Model_Random_Index = -1;
		public int Nana_Animation_Random_Index = -1;
		public float GoldCombo_Time = 10f;
		public float PoleGuide_Torque_EnterScale = 0.1f;
		public float PoleGuide_Torque_ExitScale = 0.1f;
		public float PoleGuide_ForceScale = 0.9f;

		public void CopyFrom(Set3 rhs)
		{
			Magnet_MaxForce = rhs.Magnet_MaxForce;
			Vortex_MaxForce = rhs.Vortex_MaxForce;
			Item_DragOffset = rhs.Item_DragOffset;
			PinballStage_GravityScale = rhs.PinballStage_GravityScale;
			Nana_Model_Debug = rhs.Nana_Model_Debug;
			Nana_Model_Random_Index = rhs.Nana_Model_Random_Index;
			Nana_Animation_Random_Index = rhs.Nana_Animation_Random_Index;
			GoldCombo_Time = rhs.GoldCombo_Time;
			PoleGuide_Torque_EnterScale = rhs.PoleGuide_Torque_EnterScale;
			PoleGuide_Torque_ExitScale = rhs.PoleGuide_Torque_ExitScale;
			PoleGuide_ForceScale = rhs.PoleGuide_ForceScale;
		}
	}

	public Set3 Instance3;
	/// <summary>
	/// Mirrors Instance3 the same way S2 mirrors Instance2.
	/// </summary>
	public static Set3 S3 = new Set3();

	[Serializable]
	public class Set4
	{
		public float PumpButton_FullPushTime = 1f;
		public float PumpButton_FullReleaseTime = 0.43f;
		public float PumpButton_StayTime = 0.05f;
		public float PumpButton_ComboPreserveTime = 1.5f;
		public float Accumulation_Coef = 0.9f;
		public float Sound_MaxCollisionSpeed = 6f;
		public float Map_PathAnimationSpeed = 0.6f;

		public void CopyFrom(Set4 rhs)
		{
			PumpButton_FullPushTime = rhs.PumpButton_FullPushTime;
			PumpButton_FullReleaseTime = rhs.PumpButton_FullReleaseTime;
			PumpButton_StayTime = rhs.PumpButton_StayTime;
			PumpButton_ComboPreserveTime = rhs.PumpButton_ComboPreserveTime;
			Accumulation_Coef = rhs.Accumulation_Coef;
			Sound_MaxCollisionSpeed = rhs.Sound_MaxCollisionSpeed;
			Map_PathAnimationSpeed = rhs.Map_PathAnimationSpeed;
		}
	}

	public Set4 Instance4;
	/// <summary>
	/// Receives Instance4's values every frame; unlike S2 and S3, it never seeds the instance.
	/// </summary>
	public static Set4 S4 = new Set4();

	void Awake()
	{
		// Replaces the serialized inspector values of sets 2 and 3 with the static defaults at
		// startup.
		Instance2.CopyFrom(S2);
		Instance3.CopyFrom(S3);
	}
	
	void Update()
	{
		// Runs every frame, so the static sets follow the inspector from one frame to the next.
		S2.CopyFrom(Instance2);
		S3.CopyFrom(Instance3);
		S4.CopyFrom(Instance4);
	}
}
