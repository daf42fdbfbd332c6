/*
 * Reports touch press, drag and lift points, each nullable for when none has happened.
 */
using UnityEngine;

namespace Torlavex.Play
{
    public interface ITouchPress
    {
        Vector2? TouchPressAt { get; }
        Vector2? TouchDragAt { get; }
        (Vector2 at, bool flag)? TouchLift { get; }
    }
}
