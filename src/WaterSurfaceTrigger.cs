/*
 * Pushes rigid bodies staying in this trigger along its local up axis each physics step.
 */
using UnityEngine;

public class WaterSurfaceTrigger : MonoBehaviour {
	void OnTriggerStay(Collider other)
	{
		if( ( bool )other.gameObject && ( bool )other.attachedRigidbody )
		{
			Vector3 force = this.transform.TransformDirection( 0, 1, 0 );
			other.attachedRigidbody.AddForce( force * 3 );
		}
	}
}
