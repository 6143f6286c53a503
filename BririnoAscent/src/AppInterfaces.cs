/*
 * Declares two contracts: one attaches a network transport to a session object and configures it
 * either to host on a port or to join an endpoint. The other runs host migration asynchronously,
 * first preparing a ticket for a successor and later completing that ticket into a lobby, with
 * each result delivered through a callback.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public interface IAscentNetworkTransportProvider
    {
        string ProviderName { get; }
        bool IsAvailable { get; }
        bool SupportsInternetRelay { get; }
        string AdvertisedAddress { get; }

        NetworkTransport Attach(GameObject sessionObject);
        bool ConfigureHost(NetworkTransport transport, ushort port, out string error);
        bool ConfigureClient(NetworkTransport transport, string endpoint, out string error);
    }

    public interface IAsyncPlatformHostMigrationService
    {
        void PrepareHostMigrationAsync(string successorUserId, string successorConnectAddress, Action<bool, PlatformHostMigrationTicket, string> completed);
        void CancelHostMigrationPreparation();
        void CompleteHostMigrationAsync(PlatformHostMigrationTicket ticket, Action<bool, PlatformLobby, string> completed);
    }
}
