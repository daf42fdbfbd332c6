/*
 * What CharacterPlantingContactSolver measured on its last Solve of a planting motion: the phase,
 * the layer weights, how far the hands sit from the prop grips, where the trowel is against the
 * soil and the pot, how deep arms and props pass into the clothing capsules, and the pick-up and
 * release events so far. default means no planting frame was measured.
 */
namespace Torlavex.Character
{
    public struct PlantingContactMetrics
    {
        public bool Active;
        public float Phase01;
        public bool IsPotAttached;
        public float DigWeight;
        public float TampWeight;
        public float PotReachWeight;
        public float RightHandToGripCm;
        public float RightGripAngleDeg;
        public float LeftHandToGripCm;
        public float TrowelTipToSoilCm;
        public float TrowelBladePitchDownDeg;
        public float TrowelPot3DClearanceCm;
        public float MaxArmClothingPenetrationCm;
        public int WorstArmPenCapsuleIdx;
        public int WorstArmPenPointIdx;
        public float MaxPropClothingPenetrationCm;
        public int PickUpEventCount;
        public int ReleaseEventCount;
        public float BodyArmSpreadDeg;
    }
}
