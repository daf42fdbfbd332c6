/*
 * Adds to the partial PlayerSelfTest component a decor-read coroutine that ends at once, reading
 * no cells.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // ------------------------------------------------------------- decor reads

        private IEnumerator DecorTest()
        {
            // The first MoveNext returns false, so no values are yielded and no state changes.
            yield break;
        }
    }
}
