/*
 * Keeps the Nox fingers closed around the staff while animation plays. Each frame, Update puts
 * back the rotations saved on the previous frame; LateUpdate, at execution order 220, saves what
 * the animator produced and writes ClosedRotations; OnDisable restores the saved rotations.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    [DefaultExecutionOrder(220)]
    public sealed class NoxStaffGrip : MonoBehaviour
    {
        public Transform Hand, Staff; public Transform[] Fingers; public Quaternion[] ClosedRotations;
        public Vector3 PalmCenter,PalmAxis;
        Quaternion[] original; bool applied;
        /// <summary>
        /// Requires exactly 15 finger bones, a matching number of closed rotations, and the staff
        /// parented directly to the hand.
        /// </summary>
        public bool Ready => Hand != null && Staff != null && Staff.parent == Hand && Fingers != null && ClosedRotations != null && Fingers.Length == 15 && ClosedRotations.Length == Fingers.Length;
        void Update() => RestorePose();
        void LateUpdate() => ApplyPose();
        void OnDisable() => RestorePose();
        public void RestorePose() {
            if(!applied) return;
            for(int b=0;b<Fingers.Length;b++) if(Fingers[b] != null) Fingers[b].localRotation = original[b];
            applied = false;
        }
        public void ApplyPose() {
            if(!Ready || !isActiveAndEnabled) return;
            RestorePose(); if(original == null || original.Length != Fingers.Length) original = new Quaternion[Fingers.Length];
            for(int b=0;b<Fingers.Length;b++) {
                // A missing bone or one outside the hand stops the method before any rotation is
                // written; applied stays false, so a partial save is never restored.
                if(Fingers[b] == null || !Fingers[b].IsChildOf(Hand)) return;
                original[b] = Fingers[b].localRotation;
            }
            for(int b=0;b<Fingers.Length;b++) Fingers[b].localRotation = ClosedRotations[b]; applied = true;
        }
    }
}
