/*
 * Checks that objective progress received as a network replica only drives visuals. The probe runs
 * only when its command-line flag is present. It puts the game into replica mode, opens a Recovery
 * room and then an Elite room, and pushes a fixed progress value into each. It checks that the
 * matching 3D object appears and keeps turning over eight frames while progress stays at the
 * pushed value. At the end it confirms no shards were awarded and resets the objective.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Bririno.Ascent {
internal static class ObjectiveReplicaPresentationProbe {
    public static IEnumerator Run(AscentGame game, Action<bool,string> check) {
        // Without the flag, yield break ends the coroutine at once, so normal runs never reach any
        // of the steps below.
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentObjectiveReplicaPresentation")<0) yield break;
        var objective=UnityEngine.Object.FindFirstObjectByType<EncounterObjectiveController>();
        check(objective!=null,"replica objective controller exists");
        if (objective==null) yield break;
        // The shard count is read before replica mode starts, so the final check catches any award
        // made during either room.
        int shards=game.Shards; game.EnterNetworkExpeditionReplica();
        // The single yielded frame lets the controller build its scene object before
        // GameObject.Find looks it up by name.
        objective.BeginRoom(ExpeditionRoomType.Recovery,2,0); objective.ApplyReplicatedObjectiveProgress(.45f); yield return null;
        GameObject moonwell=GameObject.Find("Moonwell Attunement Zone");
        check(moonwell!=null && Mathf.Abs(objective.Progress-.45f)<.001f,"moonwell replica receives progress and builds the 3D ring");
        if (moonwell!=null) {
            Quaternion rotation=moonwell.transform.rotation;
            for (int frame=0; frame<8; frame++) yield return null;
            // Passes only if the ring turned more than 0.1 degrees while progress stayed within
            // 0.001 of 0.45, meaning between 0.449 and 0.451.
            check(Quaternion.Angle(rotation,moonwell.transform.rotation)>.1f && Mathf.Abs(objective.Progress-.45f)<.001f,
                "moonwell ring animates without running host-only attunement");
        }
        objective.BeginRoom(ExpeditionRoomType.Elite,3,0); objective.ApplyReplicatedObjectiveProgress(.35f); yield return null;
        GameObject ward=GameObject.Find("Aegis Ward Objective");
        check(ward!=null && Mathf.Abs(objective.Progress-.35f)<.001f,"defense replica receives progress and builds the 3D ward");
        if (ward!=null) {
            Quaternion rotation=ward.transform.rotation;
            for (int frame=0; frame<8; frame++) yield return null;
            check(Quaternion.Angle(rotation,ward.transform.rotation)>.1f && Mathf.Abs(objective.Progress-.35f)<.001f,
                "ward animates without advancing the host-only defense timer");
        }
        check(game.Shards==shards,"replica presentation awards no shards");
        objective.ResetObjective();
    }
}
}
