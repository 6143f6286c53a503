using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Unity.Profiling;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;

namespace Bririno.Ascent
{
    // The state class of a host recovery iterator, moved line for line out of
    // NetworkSessionLauncher.ReconnectAndTransferSequences.cs. Its body (MoveNext, Current) exists nowhere and nothing creates
    // it; the launcher's host recovery runs through RecoverAsMigratedHost. Left out of the build.
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        private sealed partial class HostRecoverySequence : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public NetworkSessionLauncher launcher;
            private LobbyClaimRequest claim;
            private float claimDeadline;
            private PlatformHostMigrationTicket ticket;
            private IAsyncPlatformHostMigrationService migrationService;
            private float waitDeadline;
            private NetworkReconnectState localState;
            private NetworkPartyDefeatMigrationState partyDefeatState;
            private float recoveryStartedAt;
            private float recoveryDeadline;
            private string failureReason;
            private bool claimedHost;
            private bool restoredLocally;
            private Dictionary<string, NetworkReconnectState>.Enumerator rosterEnumerator;
            private KeyValuePair<string, NetworkReconnectState> rosterEntry;
            private float settleDeadline;
            private bool recoveryApplied;

            public HostRecoverySequence(int initialState) => state = initialState;

            void IDisposable.Dispose()
            {
            }
        }
    }
}
