/*
 * A NetworkTransform subclass that, on Awake, configures Netcode syncing for interpolated position
 * and yaw-only rotation using unreliable deltas. It also records statistics from each received
 * state update: the largest gap between the local position and the received position, and how many
 * updates were flagged as teleports.
 */
using Unity.Netcode.Components;
using UnityEngine;

namespace Bririno.Ascent
{
    [DisallowMultipleComponent]
    public sealed class AscentNetworkTransform : NetworkTransform
    {
        public const float InterpolationBound = 0.12f;
        public const float PositionDeltaThreshold = 0.025f;
        public const float RotationDeltaThreshold = 1.50f;
        public int TeleportCorrectionsReceived { get; private set; }
        public float LargestReceivedCorrection { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            // Runs after base.Awake so that this fixed profile overrides the values serialized in
            // the inspector.
            ApplyAscentProfile();
        }

        public void ApplyAscentProfile()
        {
            Interpolate = true;
            UseUnreliableDeltas = true;
            PositionLerpSmoothing = true;
            RotationLerpSmoothing = true;
            SyncPositionX = true;
            SyncPositionY = true;
            SyncPositionZ = true;
            // Only the Y angle (yaw) is synced; X and Z rotation and all scale stay local.
            SyncRotAngleX = false;
            SyncRotAngleY = true;
            SyncRotAngleZ = false;
            SyncScaleX = false;
            SyncScaleY = false;
            SyncScaleZ = false;
            PositionThreshold = PositionDeltaThreshold;
            RotAngleThreshold = RotationDeltaThreshold;
            PositionMaxInterpolationTime = InterpolationBound;
            RotationMaxInterpolationTime = InterpolationBound;
            ScaleMaxInterpolationTime = InterpolationBound;
        }

        protected override void OnNetworkTransformStateUpdated(
            ref NetworkTransformState oldState,
            ref NetworkTransformState newState)
        {
            base.OnNetworkTransformStateUpdated(ref oldState, ref newState);
            // The distance is measured against the current position. For example, a local (0,0,0)
            // and a received (3,0,4) records 5; this maximum is never reset here.
            if (newState.HasPositionChange) LargestReceivedCorrection = Mathf.Max(LargestReceivedCorrection, Vector3.Distance(transform.position, newState.GetPosition()));
            if (newState.IsTeleportingNextFrame) TeleportCorrectionsReceived++;
        }
    }
}
