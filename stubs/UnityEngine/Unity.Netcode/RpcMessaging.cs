// Stand-in for Netcode for GameObjects (Unity.Netcode): RPC delivery. The post-compile step (stubs/NetcodePatcher) makes each [Rpc] method hand its call to __SendRpc first; the call then runs here or goes as an RpcMessage to its SendTo target, where it runs with the caller's client id.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>An [Rpc] method: its attribute, its parameters, and where its RpcParams goes (-1: none).</summary>
    internal sealed class RpcMethod
    {
        private static readonly Dictionary<MethodBase, RpcMethod> byMethod = new Dictionary<MethodBase, RpcMethod>();

        internal MethodInfo Method;
        internal RpcAttribute Attribute;
        internal Type[] Parameters;
        internal int ParamsIndex = -1;

        internal static RpcMethod For(MethodBase method)
        {
            lock (byMethod)
            {
                if (byMethod.TryGetValue(method, out RpcMethod rpc))
                    return rpc;
                rpc = new RpcMethod { Method = (MethodInfo)method, Attribute = method.GetCustomAttribute<RpcAttribute>() };
                ParameterInfo[] parameters = method.GetParameters();
                rpc.Parameters = new Type[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    rpc.Parameters[i] = parameters[i].ParameterType;
                    if (parameters[i].ParameterType == typeof(RpcParams))
                        rpc.ParamsIndex = i;
                }
                return byMethod[method] = rpc;
            }
        }

        /// <summary>The [Rpc] method of this name on the type or its bases; null if none.</summary>
        internal static RpcMethod Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type current = type; current != null && current != typeof(NetworkBehaviour); current = current.BaseType)
                foreach (MethodInfo method in current.GetMethods(flags))
                    if (method.Name == name && method.IsDefined(typeof(RpcAttribute)))
                        return For(method);
            return null;
        }

        internal void Write(FastBufferWriter writer, object[] arguments)
        {
            for (int i = 0; i < Parameters.Length; i++)
                if (i != ParamsIndex)
                    NetworkValueCodec.Write(writer, Parameters[i], arguments[i]);
        }

        internal object[] Read(FastBufferReader reader)
        {
            var arguments = new object[Parameters.Length];
            for (int i = 0; i < Parameters.Length; i++)
                if (i != ParamsIndex)
                    arguments[i] = NetworkValueCodec.Read(reader, Parameters[i]);
            return arguments;
        }
    }

    public abstract partial class NetworkBehaviour
    {
        // The call the runtime is running here right now: its method's body runs instead of being handed on.
        [ThreadStatic] private static NetworkBehaviour runningBehaviour;
        [ThreadStatic] private static MethodBase runningMethod;

        /// <summary>
        /// The first call of every rewritten [Rpc] method. True: the method returns at once (the call
        /// was sent, run here through RunRpc, or dropped). False: the body runs now, for RunRpc.
        /// Netcode runs no RPC without a listening session and a spawned object, so such a call is dropped.
        /// </summary>
        protected bool __SendRpc(RuntimeMethodHandle handle, object[] arguments)
        {
            MethodBase method = MethodBase.GetMethodFromHandle(handle);
            if (ReferenceEquals(runningBehaviour, this) && runningMethod == method)
            {
                runningBehaviour = null;
                runningMethod = null;
                return false;
            }
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsListening)
                Debug.LogError($"[Netcode] {method.Name} was called on {name} without a running session; it is dropped.");
            else if (!IsSpawned)
                Debug.LogError($"[Netcode] {method.Name} was called on {name}, which is not spawned; it is dropped.");
            else
                manager.DeliverRpc(this, RpcMethod.For(method), arguments, manager.LocalClientId);
            return true;
        }

        /// <summary>Runs the RPC's body here, its RpcParams telling the caller's client id.</summary>
        internal void RunRpc(RpcMethod rpc, object[] arguments, ulong senderClientId)
        {
            if (rpc.ParamsIndex >= 0)
                arguments[rpc.ParamsIndex] = new RpcParams { Receive = new RpcReceiveParams { SenderClientId = senderClientId } };
            runningBehaviour = this;
            runningMethod = rpc.Method;
            try
            {
                rpc.Method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, arguments, null);
            }
            finally
            {
                runningBehaviour = null;
                runningMethod = null;
            }
        }
    }

    public partial class NetworkManager
    {
        /// <summary>
        /// Takes a call made here, or (on the server) one a client sent, on to its target: run here,
        /// sent to the server, or sent from the server to the target clients with the caller's id.
        /// </summary>
        internal void DeliverRpc(NetworkBehaviour behaviour, RpcMethod rpc, object[] arguments, ulong senderClientId)
        {
            NetworkObject networkObject = behaviour.NetworkObject;
            if (IsServer && rpc.Attribute.InvokePermission == RpcInvokePermission.Owner && senderClientId != networkObject.OwnerClientId)
            {
                Debug.LogWarning($"[Netcode] Dropped {rpc.Method.Name} on {behaviour.name}: client {senderClientId} does not own it.");
                return;
            }
            switch (rpc.Attribute.Target)
            {
                case SendTo.Server:
                    if (IsServer)
                        behaviour.RunRpc(rpc, arguments, senderClientId);
                    else
                        SendRpc(ServerClientId, behaviour, rpc, arguments, senderClientId);
                    break;
                case SendTo.Owner:
                    if (networkObject.OwnerClientId == LocalClientId)
                        behaviour.RunRpc(rpc, arguments, senderClientId);
                    else
                        SendRpc(IsServer ? networkObject.OwnerClientId : ServerClientId, behaviour, rpc, arguments, senderClientId);
                    break;
                case SendTo.NotServer:
                    if (IsServer)
                    {
                        // Every remote client but the one that called (it ran the call itself).
                        foreach (ulong clientId in connectedClientIds.ToArray())
                            if (clientId != LocalClientId && clientId != senderClientId)
                                SendRpc(clientId, behaviour, rpc, arguments, senderClientId);
                    }
                    else
                    {
                        SendRpc(ServerClientId, behaviour, rpc, arguments, senderClientId);
                        behaviour.RunRpc(rpc, arguments, senderClientId);
                    }
                    break;
            }
        }

        private void SendRpc(ulong clientId, NetworkBehaviour behaviour, RpcMethod rpc, object[] arguments, ulong senderClientId)
        {
            SendToPeer(clientId, RpcMessage, writer =>
            {
                writer.WriteValueSafe(senderClientId);
                WriteTarget(writer, behaviour);
                writer.WriteValueSafe(rpc.Method.Name);
                rpc.Write(writer, arguments);
            }, rpc.Attribute.Delivery == RpcDelivery.Unreliable ? NetworkDelivery.Unreliable : NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// A call that arrived: the server takes it on as from the client that sent it (a client cannot
        /// speak for another); a client runs it with the caller's id the server names.
        /// </summary>
        partial void ReceiveRpc(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong callerClientId);
            NetworkBehaviour behaviour = ReadTargetBehaviour(reader);
            reader.ReadValueSafe(out string methodName);
            if (IsServer)
                callerClientId = senderClientId;
            if (behaviour == null)
            {
                Debug.LogWarning($"[Netcode] Dropped {methodName}: its object is not spawned here.");
                return;
            }
            RpcMethod rpc = RpcMethod.Find(behaviour.GetType(), methodName);
            if (rpc == null)
            {
                Debug.LogWarning($"[Netcode] Dropped {methodName}: {behaviour.GetType().Name} has no such RPC.");
                return;
            }
            object[] arguments = rpc.Read(reader);
            try
            {
                if (IsServer)
                    DeliverRpc(behaviour, rpc, arguments, callerClientId);
                else
                    behaviour.RunRpc(rpc, arguments, callerClientId);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }
}
