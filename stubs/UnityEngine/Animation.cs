// Stands in for Unity: animation (Animator, Animation, AnimationClip). Not the engine; only what Torlavex calls.
// Clips are named holders of a length; no curves are stored, so sampling leaves the pose as it is.
namespace UnityEngine
{
    public class Motion : Object { }

    public sealed class AnimationClip : Motion
    {
        public float length { get; internal set; }

        public void SampleAnimation(GameObject go, float time) { }
    }

    public class Animator : Behaviour { }

    public sealed class Animation : Behaviour { }
}
