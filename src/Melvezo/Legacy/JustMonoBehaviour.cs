/*
 * Empty MonoBehaviour, a component with no behaviour of its own.
 */
using UnityEngine;

namespace Melvezo.Legacy
{
	public class JustMonoBehaviour : MonoBehaviour { }
}
