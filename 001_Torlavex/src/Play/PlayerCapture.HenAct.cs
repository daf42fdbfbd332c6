/*
 * Declares the hen's possible actions as a private enum inside the partial PlayerCapture
 * component, each with a fixed integer value.
 */
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        private enum HenAct
        {
            /// <summary>
            /// Stand is 0, the enum's default, so a HenAct field that is never assigned reads as
            /// Stand.
            /// </summary>
            Stand = 0,
            Walk = 1,
            Peck = 2,
            PeckLow = 3,
            Scratch = 4,
            Run = 5,
            Alert = 6,
        }
    }
}
