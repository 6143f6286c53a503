// Stand-in for Netcode for GameObjects (Unity.Netcode): the transport base class and its event types.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkEvent
    {
        Data,
        Connect,
        Disconnect,
        TransportFailure,
        Nothing
    }

    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }

    /// <summary>Why a transport dropped a connection; the transport sets it before raising Disconnect.</summary>
    public enum DisconnectEvents
    {
        ProtocolError,
        ClosedByRemote
    }

    public delegate void TransportEventDelegate(NetworkEvent eventType, ulong clientId, ArraySegment<byte> payload, float receiveTime);

    /// <summary>
    /// Base of every transport. The NetworkManager that starts a session calls Initialize and
    /// StartServer/StartClient, then each frame OnEarlyUpdate and PollEvent until Nothing; events a
    /// transport raises itself through InvokeOnTransportEvent are handled the same way.
    /// </summary>
    public abstract class NetworkTransport : MonoBehaviour
    {
        public event TransportEventDelegate OnTransportEvent;

        private bool hasDisconnectEvent;
        private DisconnectEvents lastDisconnectEvent;
        private string lastDisconnectMessage;

        public abstract ulong ServerClientId { get; }

        public virtual bool IsSupported => true;

        public abstract void Initialize(NetworkManager networkManager = null);

        public abstract bool StartClient();

        public abstract bool StartServer();

        public abstract void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery);

        public abstract NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime);

        public abstract void DisconnectRemoteClient(ulong clientId);

        public abstract void DisconnectLocalClient();

        public abstract ulong GetCurrentRtt(ulong clientId);

        public abstract void Shutdown();

        protected void InvokeOnTransportEvent(NetworkEvent eventType, ulong clientId, ArraySegment<byte> payload, float receiveTime)
        {
            OnTransportEvent?.Invoke(eventType, clientId, payload, receiveTime);
        }

        protected virtual void OnEarlyUpdate()
        {
        }

        protected void SetDisconnectEvent(DisconnectEvents disconnectEvent, string message = null)
        {
            hasDisconnectEvent = true;
            lastDisconnectEvent = disconnectEvent;
            lastDisconnectMessage = message;
        }

        internal void EarlyUpdate()
        {
            OnEarlyUpdate();
        }

        /// <summary>The last disconnect the transport described (its message, else its kind), read once; null if none.</summary>
        internal string TakeDisconnectText()
        {
            if (!hasDisconnectEvent)
                return null;
            hasDisconnectEvent = false;
            return string.IsNullOrEmpty(lastDisconnectMessage) ? lastDisconnectEvent.ToString() : lastDisconnectMessage;
        }
    }
}
