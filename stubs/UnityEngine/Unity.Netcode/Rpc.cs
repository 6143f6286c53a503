// Stand-in for Netcode for GameObjects (Unity.Netcode): RPC attributes and parameters. An RPC method stays a plain method, so it runs where it is called.
using System;

namespace Unity.Netcode
{
    public enum SendTo
    {
        Server,
        Owner,
        NotServer
    }

    public enum RpcDelivery
    {
        Reliable,
        Unreliable
    }

    public enum RpcInvokePermission
    {
        Everyone,
        Owner
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target)
        {
            Target = target;
        }

        public SendTo Target { get; }
        public RpcDelivery Delivery { get; set; }
        public bool RequireOwnership { get; set; }
        public RpcInvokePermission InvokePermission { get; set; }
    }

    public struct RpcReceiveParams
    {
        /// <summary>Who called: a call runs in place, and in this one process that is the local (host) client, id 0.</summary>
        public ulong SenderClientId;
    }

    public struct RpcParams
    {
        public RpcReceiveParams Receive;
    }
}
