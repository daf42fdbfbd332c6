/*
 * Runs a four-phase screen cover driven by per-frame Advance calls, and after every Advance or
 * Cancel it writes the current amount and a pixel scale into global shader properties. Begin only
 * arms the cover. The fade out starts on the first Advance that passes start, the cover holds
 * until both ready and arrived are true, and Cancel goes straight back to None with the amount at
 * zero.
 */
using UnityEngine;

namespace Torlavex.Globe
{
    // Hex cover between stops: fades out over 0.65 s once started, holds while
    // covered, and fades back in over 0.8 s once ready and arrived.
    public sealed class HexCover : Torlavex.Play.ITravelCover
    {
        private static readonly int AmountId = Shader.PropertyToID("_HexAmount");
        private static readonly int PixelScaleId = Shader.PropertyToID("_HexPixelScale");

        public enum Phase { None, Armed, Out, Covered, In }

        public Phase State { get; private set; } = Phase.None;
        public float Amount { get; private set; }
        public bool Covered => State == Phase.Covered;
        public bool Active => State != Phase.None;

        public void Begin()
        {
            State = Phase.Armed;
            Amount = 0f;
        }

        // Never strand the screen covered.
        public void Cancel()
        {
            State = Phase.None;
            Amount = 0f;
            Apply(1f);
        }

        public void Advance(float delta, bool start, bool ready, bool arrived, float interfaceScale)
        {
            // Caps a long frame at 0.1 s, so a hitch cannot jump most of the way through a fade.
            delta = Mathf.Min(delta, 0.1f);
            // Armed moves to Out inside the same call, so the fade already advances on the frame
            // that starts it.
            if (State == Phase.Armed && start)
            {
                State = Phase.Out;
            }
            if (State == Phase.Out)
            {
                // With 0.1 s steps, each step adds about 0.154, so the seventh step clamps at 1
                // and the cover reaches Covered.
                Amount = Mathf.Min(1f, Amount + delta / 0.65f);
                if (Amount >= 1f)
                {
                    State = Phase.Covered;
                }
            }
            else if (State == Phase.Covered)
            {
                if (ready && arrived)
                {
                    State = Phase.In;
                }
            }
            else if (State == Phase.In)
            {
                Amount = Mathf.Max(0f, Amount - delta / 0.8f);
                if (Amount <= 0f)
                {
                    State = Phase.None;
                }
            }
            Apply(interfaceScale);
        }

        // Tie the pattern to the interface scale only, so map zoom never
        // changes the cells.
        private void Apply(float interfaceScale)
        {
            Shader.SetGlobalFloat(AmountId, Amount);
            // An interface scale of 3.4 gives 2, and any scale at or below 1.7 gives 1.
            Shader.SetGlobalFloat(PixelScaleId, Mathf.Max(1f, interfaceScale / 1.7f));
        }
    }
}
