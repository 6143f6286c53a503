// Stand-in for Netcode for GameObjects (Unity.Netcode.Components): transform sync. The server (the authority) sends its position and rotation when they move past the thresholds; each client's copy moves there.
using System;
using UnityEngine;

namespace Unity.Netcode.Components
{
    /// <summary>One transform update as a non-authority copy receives it.</summary>
    public struct NetworkTransformState
    {
        private Vector3 position;

        internal NetworkTransformState(bool hasPositionChange, Vector3 position)
        {
            this.position = position;
            HasPositionChange = hasPositionChange;
            IsTeleportingNextFrame = false;
        }

        public bool HasPositionChange { get; internal set; }
        public bool IsTeleportingNextFrame { get; internal set; }

        public Vector3 GetPosition()
        {
            return position;
        }
    }

    /// <summary>
    /// On the server, at the first LateUpdate of each network tick (NetworkConfig.TickRate ticks a
    /// second of ServerTime), a synced position axis that moved more than PositionThreshold or a
    /// synced angle that turned more than RotAngleThreshold since the last state sent sends a new
    /// state (world position and Euler angles). A client's copy takes it
    /// (OnNetworkTransformStateUpdated runs first) and moves there in a straight line over
    /// PositionMaxInterpolationTime / RotationMaxInterpolationTime, or at once without Interpolate.
    /// Scale is not synced. While disabled, a copy does not move and the server sends nothing.
    /// </summary>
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

        [NonSerialized] private Vector3 sentPosition;
        [NonSerialized] private Vector3 sentAngles;
        [NonSerialized] private long checkedTick;
        [NonSerialized] private NetworkTransformState lastState;
        [NonSerialized] private bool moving;
        [NonSerialized] private float movingFor;
        [NonSerialized] private Vector3 fromPosition;
        [NonSerialized] private Vector3 toPosition;
        [NonSerialized] private Quaternion fromRotation;
        [NonSerialized] private Quaternion toRotation;

        protected virtual void Awake()
        {
        }

        /// <summary>Called on a client's copy when a new state arrives, before the copy moves.</summary>
        protected virtual void OnNetworkTransformStateUpdated(ref NetworkTransformState oldState, ref NetworkTransformState newState)
        {
        }

        /// <summary>Server side: the place the spawn message carried is the last state sent.</summary>
        internal void RememberSentState()
        {
            sentPosition = transform.position;
            sentAngles = transform.eulerAngles;
        }

        private void LateUpdate()
        {
            if (!IsSpawned || !IsServer)
                return;
            long tick = (long)(NetworkManager.ServerTime.Time * NetworkManager.NetworkConfig.TickRate);
            if (tick == checkedTick)
                return;
            checkedTick = tick;
            Vector3 position = transform.position;
            Vector3 angles = transform.eulerAngles;
            bool positionChange = Moved(SyncPositionX, sentPosition.x, position.x) || Moved(SyncPositionY, sentPosition.y, position.y)
                || Moved(SyncPositionZ, sentPosition.z, position.z);
            bool rotationChange = Turned(SyncRotAngleX, sentAngles.x, angles.x) || Turned(SyncRotAngleY, sentAngles.y, angles.y)
                || Turned(SyncRotAngleZ, sentAngles.z, angles.z);
            if (!positionChange && !rotationChange)
                return;
            if (positionChange)
                sentPosition = position;
            if (rotationChange)
                sentAngles = angles;
            NetworkManager.SendTransformState(this, writer =>
            {
                writer.WriteValueSafe(positionChange);
                writer.WriteValueSafe(rotationChange);
                writer.WriteValueSafe(position);
                writer.WriteValueSafe(angles);
            }, UseUnreliableDeltas ? NetworkDelivery.UnreliableSequenced : NetworkDelivery.ReliableSequenced);
        }

        private bool Moved(bool synced, float sent, float now)
        {
            return synced && Mathf.Abs(now - sent) > PositionThreshold;
        }

        private bool Turned(bool synced, float sent, float now)
        {
            return synced && Mathf.Abs(Mathf.DeltaAngle(sent, now)) > RotAngleThreshold;
        }

        /// <summary>Client side: a state the server sent; only the synced axes change.</summary>
        internal void ReceiveState(FastBufferReader reader)
        {
            reader.ReadValueSafe(out bool positionChange);
            reader.ReadValueSafe(out bool rotationChange);
            reader.ReadValueSafe(out Vector3 position);
            reader.ReadValueSafe(out Vector3 angles);
            var oldState = lastState;
            var newState = new NetworkTransformState(positionChange, position);
            OnNetworkTransformStateUpdated(ref oldState, ref newState);
            lastState = newState;
            if (!moving)
            {
                toPosition = transform.position;
                toRotation = transform.rotation;
            }
            fromPosition = transform.position;
            fromRotation = transform.rotation;
            if (positionChange)
                toPosition = new Vector3(SyncPositionX ? position.x : toPosition.x, SyncPositionY ? position.y : toPosition.y,
                    SyncPositionZ ? position.z : toPosition.z);
            if (rotationChange)
            {
                Vector3 target = toRotation.eulerAngles;
                toRotation = Quaternion.Euler(SyncRotAngleX ? angles.x : target.x, SyncRotAngleY ? angles.y : target.y,
                    SyncRotAngleZ ? angles.z : target.z);
            }
            moving = true;
            movingFor = 0f;
        }

        private void Update()
        {
            if (!moving || IsServer)
                return;
            movingFor += Time.unscaledDeltaTime;
            float positionDone = Interpolate && PositionMaxInterpolationTime > 0f ? movingFor / PositionMaxInterpolationTime : 1f;
            float rotationDone = Interpolate && RotationMaxInterpolationTime > 0f ? movingFor / RotationMaxInterpolationTime : 1f;
            transform.SetPositionAndRotation(Vector3.Lerp(fromPosition, toPosition, positionDone), Quaternion.Slerp(fromRotation, toRotation, rotationDone));
            moving = positionDone < 1f || rotationDone < 1f;
        }
    }
}
