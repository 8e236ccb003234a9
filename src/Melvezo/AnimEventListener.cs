/*
 * Relays Unity animation events from this object to a receiver set via SetReceiver, dropping the
 * receiver on destroy or despawn.
 */
using UnityEngine;
namespace Melvezo
{
    [AddComponentMenu("Melvezo/View/AnimEventListener")]
    public class AnimEventListener : MonoBehaviour
    {
        [HideInInspector]
        public object MessageReceiver = null;
        public bool FilteredOnlyDispatching = true;
        public class Happend : MessageBase
        {
            public AnimationEvent Event;
            public GameObject GameObj;
        }
        /// <summary>
        /// Shared by every listener; filled before each dispatch and cleared after so it holds no
        /// stale references.
        /// </summary>
        private static Happend happendMsg = new Happend();
        void OnDestroy()
        {
            MessageReceiver = null;
        }
        void OnDespawn()
        {
            MessageReceiver = null;
        }
        void OnEvent(AnimationEvent evt)
        {
            // When filtering is on, events that arrive before any receiver is set are dropped.
            if (FilteredOnlyDispatching && MessageReceiver == null) return;
            happendMsg.Event = evt;
            happendMsg.GameObj = gameObject;
            happendMsg.Dispatch(MessageReceiver);
            happendMsg.Event = null;
            happendMsg.GameObj = null;
        }
        public static bool SetReceiver(GameObject obj, object receiver)
        {
            var evtListener = obj.GetComponent<AnimEventListener>();
            // False means the object has no listener.
            if (evtListener == null) return false;
            
            evtListener.MessageReceiver = receiver;
            return true;
        }
    }
}
