using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Byte-backed stages of a host recovery transition, including the Complete and Failed
    /// outcomes.
    /// </summary>
    public enum HostRecoveryTransitionStage : byte
    {
        None, Synchronizing, WaitingForHost, BecomingHost, Reconnecting, Restoring, Complete, Failed
    }
}
