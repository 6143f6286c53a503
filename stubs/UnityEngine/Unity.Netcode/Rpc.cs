// Stand-in for Netcode for GameObjects (Unity.Netcode): RPC attributes and parameters. After compile an [Rpc] method is rewritten to go through the runtime (RpcMessaging.cs), which delivers it to its SendTo target.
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
        /// <summary>The client id of the caller, set where the call runs.</summary>
        public ulong SenderClientId;
    }

    public struct RpcParams
    {
        public RpcReceiveParams Receive;
    }
}
