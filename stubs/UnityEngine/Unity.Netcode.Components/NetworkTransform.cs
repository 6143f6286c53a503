// Stand-in for Netcode for GameObjects (Unity.Netcode.Components): transform sync settings. The authority moves the one copy of the object in this process, so no state is sent or applied.
using UnityEngine;

namespace Unity.Netcode.Components
{
    /// <summary>One transform update as a non-authority copy would receive it.</summary>
    public struct NetworkTransformState
    {
        private Vector3 position;

        public bool HasPositionChange { get; internal set; }
        public bool IsTeleportingNextFrame { get; internal set; }

        public Vector3 GetPosition()
        {
            return position;
        }
    }

    public class NetworkTransform : NetworkBehaviour
    {
        public bool Interpolate = true;
        public bool UseUnreliableDeltas;
        public bool PositionLerpSmoothing = true;
        public bool RotationLerpSmoothing = true;
        public bool SyncPositionX = true;
        public bool SyncPositionY = true;
        public bool SyncPositionZ = true;
        public bool SyncRotAngleX = true;
        public bool SyncRotAngleY = true;
        public bool SyncRotAngleZ = true;
        public bool SyncScaleX = true;
        public bool SyncScaleY = true;
        public bool SyncScaleZ = true;
        public float PositionThreshold = 0.001f;
        public float RotAngleThreshold = 0.01f;
        public float PositionMaxInterpolationTime = 0.1f;
        public float RotationMaxInterpolationTime = 0.1f;
        public float ScaleMaxInterpolationTime = 0.1f;

        protected virtual void Awake()
        {
        }

        /// <summary>Called on a non-authority copy when a new state arrives; in this one process there is none.</summary>
        protected virtual void OnNetworkTransformStateUpdated(ref NetworkTransformState oldState, ref NetworkTransformState newState)
        {
        }
    }
}
