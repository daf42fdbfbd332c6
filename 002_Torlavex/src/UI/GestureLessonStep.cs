/*
 * Lists the touch lesson's steps. Drag comes first, so an unset step is Drag.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public enum GestureLessonStep
    {
        Drag,
        Pinch,
        Twist,
        LeftEdge,
        RightEdge
    }
}
