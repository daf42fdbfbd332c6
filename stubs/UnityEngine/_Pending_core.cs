// Stands in for Unity: placeholder of render members the core files use until Rendering.cs lands. Delete then.
using System;
namespace UnityEngine
{
}
namespace UnityEngine.UIElements { public static class Scheduler { public static void Tick() { } } }
