/*
 * Picks the network transport for a session and sets up Unity Transport for hosting or joining. A
 * static registry holds one current provider; Resolve loads the config and, when its
 * PreferSteamWhenBridgeAvailable flag is set, tries to build the configured provider type by
 * reflection. It falls back to the Unity Transport singleton unless the current provider reports
 * itself available. For that provider, Attach must run first, because ConfigureHost and
 * ConfigureClient cast the transport it returns and fail with a mismatch error on any other
 * component.
 */
namespace Bririno.Ascent
{
    using System;
    using UnityEngine;

    public static class NetworkTransportProviderRegistry
    {
        public static IAscentNetworkTransportProvider Current { get; private set; }

        public static void Install(IAscentNetworkTransportProvider provider)
        {
            Current = provider;
        }

        /// <summary>
        /// The provider is removed only while it is still current, so a caller whose provider was
        /// already replaced cannot clear its successor.
        /// </summary>
        public static void Clear(IAscentNetworkTransportProvider provider)
        {
            if (ReferenceEquals(Current, provider))
                Current = null;
        }

        public static bool TryInstallConfigured(SteamPlatformConfig config)
        {
            // Any installed provider counts as success here, even one that reports itself
            // unavailable.
            if (Current != null)
                return true;
            if (config == null || string.IsNullOrWhiteSpace(config.TransportProviderTypeName))
                return false;
            // With false, an unknown name yields null instead of throwing; the type must also be
            // concrete and implement the provider interface.
            Type type = Type.GetType(config.TransportProviderTypeName, false);
            if (type == null || type.IsAbstract || !typeof(IAscentNetworkTransportProvider).IsAssignableFrom(type))
                return false;

            try
            {
                // This needs a public parameterless constructor. A throw is logged and leaves
                // Current null, so the method returns false. An instance that reports unavailable
                // stays installed, but this call still returns false.
                Current = Activator.CreateInstance(type) as IAscentNetworkTransportProvider;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Network transport provider creation failed: " + exception.Message);
            }

            return Current?.IsAvailable == true;
        }

        public static IAscentNetworkTransportProvider Resolve()
        {
            SteamPlatformConfig config = SteamPlatformConfig.Load();
            if (config?.PreferSteamWhenBridgeAvailable == true)
                TryInstallConfigured(config);
            // An installed but unavailable provider is skipped in favour of Unity Transport.
            return Current?.IsAvailable == true ? Current : UnityTransportProvider.Instance;
        }
    }

    public sealed class UnityTransportProvider : IAscentNetworkTransportProvider
    {
        public const int InactivityDisconnectTimeoutMs = 6000;

        public static UnityTransportProvider Instance { get; } = new UnityTransportProvider();

        public string ProviderName
        {
            get { return "UNITY TRANSPORT"; }
        }

        public bool IsAvailable
        {
            get { return true; }
        }

        public bool SupportsInternetRelay
        {
            get { return false; }
        }

        public string AdvertisedAddress { get; private set; } = "127.0.0.1:7777";
        public Unity.Netcode.NetworkTransport Attach(GameObject sessionObject)
        {
            Unity.Netcode.Transports.UTP.UnityTransport transport = sessionObject.GetComponent<Unity.Netcode.Transports.UTP.UnityTransport>();
            if (transport == null)
                transport = sessionObject.AddComponent<Unity.Netcode.Transports.UTP.UnityTransport>();
            // A connection idle for 6000 ms, six seconds, is dropped.
            transport.DisconnectTimeoutMS = InactivityDisconnectTimeoutMs;
            return transport;
        }
        public bool ConfigureHost(Unity.Netcode.NetworkTransport transport, ushort port, out string error)
        {
            Unity.Netcode.Transports.UTP.UnityTransport unityTransport = transport as Unity.Netcode.Transports.UTP.UnityTransport;
            if (unityTransport == null)
            {
                error = "UNITY_TRANSPORT_COMPONENT_MISMATCH";
                return false;
            }

            // With the loopback flag on the command line, the server listens only on the local
            // machine; otherwise it listens on all interfaces.
            string serverBindAddress = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentNetworkLoopbackOnly") >= 0
                ? "127.0.0.1"
                : "0.0.0.0";
            unityTransport.SetConnectionData("127.0.0.1", port, serverBindAddress);
            AdvertisedAddress = string.Format("127.0.0.1:{0}", port);
            error = string.Empty;
            return true;
        }

        public bool ConfigureClient(Unity.Netcode.NetworkTransport transport, string endpoint, out string error)
        {
            Unity.Netcode.Transports.UTP.UnityTransport unityTransport = transport as Unity.Netcode.Transports.UTP.UnityTransport;
            if (unityTransport == null)
            {
                error = "UNITY_TRANSPORT_COMPONENT_MISMATCH";
                return false;
            }

            string host;
            ushort port;
            ParseEndpoint(endpoint, out host, out port);
            unityTransport.SetConnectionData(host, port);
            error = string.Empty;
            return true;
        }

        private static void ParseEndpoint(string endpoint, out string host, out ushort port)
        {
            host = string.IsNullOrWhiteSpace(endpoint) ? "127.0.0.1" : endpoint.Trim();
            port = 7777;
            int separatorIndex = host.LastIndexOf(':');
            if (separatorIndex <= 0 || separatorIndex >= host.Length - 1)
                return;

            ushort parsedPort;
            if (!ushort.TryParse(host.Substring(separatorIndex + 1), out parsedPort))
                return;

            port = parsedPort;
            host = host.Substring(0, separatorIndex);
        }
    }
}
