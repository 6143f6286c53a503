/*
 * Names three checkpoint stages of an expedition: room start, route selection and blessing
 * selection.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace Bririno.Ascent
{
    public enum ExpeditionCheckpointStage { RoomStart, RouteSelection, BlessingSelection }
}
