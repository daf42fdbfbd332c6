/*
 * Hides this object's copies on disable unless ShowsInSite holds, and forgets them by instance ID
 * on destroy.
 */
using UnityEngine;

namespace Torlavex.Live {
	public sealed class FlowerCopyOwner : MonoBehaviour {
		public FlowerCopies Copies;

		void OnDisable() {
			if (Copies != null && !Copies.ShowsInSite(gameObject)) Copies.Hide(gameObject);
		}

		void OnDestroy() { Copies?.Forget(gameObject.GetInstanceID()); }
	}
}
