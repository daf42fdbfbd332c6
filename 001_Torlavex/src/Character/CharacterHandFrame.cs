/*
 * Both hands of the shown character for one frame, in world space, as CharacterStage measures them
 * after the pose is sampled and CharacterLabPropRig poses the lab props from: palm centres, finger,
 * forearm and palm-inward directions per hand, the character's forward and right, the rig's height
 * relative to the 1.72 m reference, and the frame's delta time.
 */
using UnityEngine;

namespace Torlavex.Character
{
    public struct CharacterHandFrame
    {
        public Vector3 RightPalm;
        public Vector3 RightFingerDir;
        public Vector3 RightForeDir;
        public Vector3 RightPalmInward;
        public Vector3 LeftPalm;
        public Vector3 LeftFingerDir;
        public Vector3 LeftForeDir;
        public Vector3 LeftPalmInward;
        public Vector3 CharacterForward;
        public Vector3 CharacterRight;
        public float RigHeightScale;
        public float DeltaTime;
    }
}
