// Stand-in for Netcode for GameObjects (Unity.Netcode): named messages carried through the session's transport.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            handlers.Remove(name);
        }

        /// <summary>
        /// Sends the writer's bytes to one client (or, from a client, to the server). A message a
        /// host sends to its own client id is handled at once, without the transport.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] body = messageStream.ToArray();
            if (manager.IsServer && manager.IsClient && clientId == manager.LocalClientId)
            {
                Deliver(messageName, manager.LocalClientId, new ArraySegment<byte>(body));
                return;
            }
            manager.SendNamedMessage(messageName, clientId, body, networkDelivery);
        }

        internal void Deliver(string messageName, ulong senderClientId, ArraySegment<byte> body)
        {
            if (!handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler))
                return;
            using (var reader = new FastBufferReader(body))
            {
                try
                {
                    handler(senderClientId, reader);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }
    }
}
