/*
 * Data for falling plants. FallInputs is what a caller fills in to start a fall. FallContact
 * records one solver contact: the body index, a local point and normal, and the values from before
 * the impulse.
 */
using UnityEngine;

namespace Torlavex.Vegetation.Fallen
{
    // What a fall is started from: the caller-supplied knobs.
    public struct FallInputs
    {
        public string plantId;
        public int bearing;
        public int yawTurn16;
        public F scale;
        public bool ownLean, uncaught;
        // How much of the top was taken off before the drop, in centimetres. Zero is a plant that never was cut.
        public int cutCm;
    }
    // A contact as the solver saw it: the body, the local point and normal, and the normal force and closing speed before the impulse.
    public struct FallContact
    {
        public int body;
        public FV3 local, n;
        public F lambdaN, vnPre;
    }
}
