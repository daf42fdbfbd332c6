/*
 * Refreshes an existing Newtonsoft token tree from a newly received one, keeping the target's
 * container and value objects wherever the shapes agree. Into walks both trees together. Matching
 * objects and arrays are recursed, scalar JValues get their Value assigned, and a child whose type
 * or shape differs is replaced by a deep clone of the source. The Result tells the caller whether
 * anything changed; only at the top level can it say the whole target must be replaced.
 */
using Newtonsoft.Json.Linq;

namespace Torlavex.Net
{
    /// <summary>
    /// Copies a server reply's value into an already-built element tree WITHOUT rebuilding the
    /// structure: scalars are assigned in place (JValue is mutable), objects and arrays are
    /// recursed. Used by the warm refresh so that an
    /// UNCHANGED refresh allocates nothing and leaves the drawn surface untouched, while a CHANGED
    /// value (or a changed shape) falls back to adopting the server's token.
    /// </summary>
    public static class JsonCopy
    {
        /// <summary>Outcome of copying one token into a target.</summary>
        public enum Result
        {
            /// <summary>Value for value identical: nothing to redraw.</summary>
            Equal,
            /// <summary>Assigned in place — the drawn surface may need a redraw, but none of its
            /// objects were replaced.</summary>
            Changed,
            /// <summary>Different type or shape: the caller must replace the whole node.</summary>
            Different,
        }

        /// <summary>
        /// Copies <paramref name="source"/> into <paramref name="target"/> when both have the
        /// same shape, recursing arrays and objects so child tokens keep their identity; scalars
        /// assign only when the underlying value changes (so a no-op never redraws). Different
        /// type or shape returns <see cref="Result.Different"/> — left unchanged, the caller then
        /// replaces the whole branch.
        /// </summary>
        public static Result Into(JToken target, JToken source)
        {
            // A null on either side or a differing token type returns Different before anything is
            // touched. An Integer target against a Float source is Different, even 1 against 1.0.
            if (target == null || source == null || target.Type != source.Type)
                return Result.Different;
            switch (source)
            {
                case JObject so:
                    {
                        var to = (JObject)target;
                        // Count and key order are both checked before any assignment, so a
                        // Different object leaves the target untouched; {"a":1,"b":2} against
                        // {"b":2,"a":1} is Different.
                        if (to.Count != so.Count) return Result.Different;
                        // Same ORDER as well as key set: reordered keys mean a reordered
                        // payload, so the target's shape is replaced wholesale.
                        {
                            // Equal counts keep ta in step with sa, so ta is not null while sa is
                            // not.
                            JProperty ta = to.First as JProperty, sa = so.First as JProperty;
                            while (sa != null)
                            {
                                if (ta.Name != sa.Name) return Result.Different;
                                sa = sa.Next as JProperty;
                                ta = ta.Next as JProperty;
                            }
                        }
                        bool changed = false;
                        {
                            // Recurse child tokens by NAME while keeping the target's identity
                            // A child whose shape changed is replaced in place —
                            // later siblings must still refresh.
                            JProperty ta = to.First as JProperty, sa = so.First as JProperty;
                            while (sa != null)
                            {
                                // A Different child is not passed up. The child is replaced by a
                                // clone and the parent reports Changed, so later siblings still
                                // get copied.
                                Result child = Into(ta.Value, sa.Value);
                                if (child == Result.Different)
                                {
                                    // The target adopts its own copy, so the source tree is left
                                    // as it is.
                                    ta.Value = sa.Value.DeepClone();
                                    changed = true;
                                }
                                else changed |= child == Result.Changed;
                                sa = sa.Next as JProperty;
                                ta = ta.Next as JProperty;
                            }
                        }
                        return changed ? Result.Changed : Result.Equal;
                    }
                case JArray sa2:
                    {
                        var ta = (JArray)target;
                        // A length change alone counts as Changed. Example: target [1,2,3] and
                        // source [1,5]; index 1 is assigned 5, index 2 is removed, and the result
                        // is Changed.
                        bool changed = ta.Count != sa2.Count;
                        int common = System.Math.Min(ta.Count, sa2.Count);
                        for (int i = 0; i < common; i++)
                        {
                            Result child = Into(ta[i], sa2[i]);
                            if (child == Result.Different)
                            {
                                ta[i] = sa2[i].DeepClone();
                                changed = true;
                            }
                            else changed |= child == Result.Changed;
                        }
                        while (ta.Count > sa2.Count) ta.RemoveAt(ta.Count - 1);
                        for (int i = ta.Count; i < sa2.Count; i++)
                            ta.Add(sa2[i].DeepClone());
                        return changed ? Result.Changed : Result.Equal;
                    }
                case JValue sv:
                    {
                        var tv = (JValue)target;
                        // Compares the boxed values, so an unchanged scalar gets no assignment and
                        // an unchanged refresh writes nothing.
                        if (Equals(tv.Value, sv.Value)) return Result.Equal;
                        tv.Value = sv.Value;
                        return Result.Changed;
                    }
                // Any other token class is not copied into: a deep-equal one is Equal, anything
                // else is Different.
                default:
                    return JToken.DeepEquals(target, source) ? Result.Equal : Result.Different;
            }
        }
    }
}
