/*
 * Destroys the referenced Mesh when this component is destroyed, using Destroy in play mode and
 * DestroyImmediate in edit mode.
 */
using UnityEngine;

namespace Torlavex.World {
  /// <summary>
  /// Owns a procedural Mesh and destroys it with the script, so an Editor
  /// rebuild-on-change cannot leak one old and one new Mesh per change.
  /// </summary>
  [ExecuteAlways]
  public sealed class OwnedMesh : MonoBehaviour {
    public Mesh Mesh;

    void OnDestroy() {
      if (Mesh == null) return;
      if (Application.isPlaying) Destroy(Mesh);
      else DestroyImmediate(Mesh);
      Mesh = null;
    }
  }
}
