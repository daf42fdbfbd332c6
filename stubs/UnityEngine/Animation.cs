// Stands in for Unity: animation (Animator, Animation, AnimationClip). Not the engine; only what Torlavex calls.
// A clip holds its length and curves (a transform's path, "translation", "rotation" or "scale", key times and values);
// sampling sets each curve's transform under the object, linearly between keys and held past the ends.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Motion : Object { }

    public sealed class AnimationClip : Motion
    {
        public float length { get; internal set; }
        internal readonly List<(string path, string property, float[] times, Vector4[] values)> curves = new List<(string, string, float[], Vector4[])>();

        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var (path, property, times, values) in curves)
            {
                var t = path.Length == 0 ? go.transform : go.transform.Find(path);
                if (t is null || times.Length == 0) continue;
                int k = 0;
                while (k + 1 < times.Length && times[k + 1] <= time) k++;
                int next = System.Math.Min(k + 1, times.Length - 1);
                float f = next == k || time <= times[k] ? 0f : (time - times[k]) / (times[next] - times[k]);
                Vector4 a = values[k], b = values[next];
                if (property == "rotation") t.localRotation = Quaternion.Slerp(new Quaternion(a.x, a.y, a.z, a.w), new Quaternion(b.x, b.y, b.z, b.w), f);
                else if (property == "translation") t.localPosition = Vector3.Lerp(a, b, f);
                else t.localScale = Vector3.Lerp(a, b, f);
            }
        }
    }

    public class Animator : Behaviour { }

    public sealed class Animation : Behaviour { }
}
