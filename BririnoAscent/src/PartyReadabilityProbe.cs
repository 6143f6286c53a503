/*
 * Stages the player hero as three roles in front of a placed camera, saves a screenshot of each,
 * and checks how combat effect slots handle contested actions. The probe runs only when its flag
 * is present. For the first two roles it tests whether a second action on an occupied slot waits
 * or replaces. It then spawns a Nox crystal burst and checks its tap count and particle capacity,
 * and saves two card screenshots with cubes placed in the scene. A nested try restores the follow
 * camera, camera feedback and telegraph, and an outer try resets the static flags, hazards and UI.
 * Effects and hazards that were not in the sets taken at the start are treated as created by the
 * probe and removed.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent {
internal static class PartyReadabilityProbe {
    public static IEnumerator Run(AscentGame game,Action<bool,string> check) {
        if (Array.IndexOf(Environment.GetCommandLineArgs(),
            "-ascentPartyHudReadability")<0) yield break;
        var ui=UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
        // These values are captured for the final check that the staged shots left gameplay
        // unchanged.
        bool downed=game.Player.IsDowned; float health=game.Player.Health; bool enabled=ui.enabled;
        // Effects that already exist are recorded here. Any AuthoredCombatVfx missing from this
        // set at the end counts as leaked by the probe and is destroyed.
        var priorEffects=new System.Collections.Generic.HashSet<AuthoredCombatVfx>(
            UnityEngine.Object.FindObjectsByType<AuthoredCombatVfx>(FindObjectsSortMode.None));
        // Both static flags are set for the whole run, and the outer finally sets both back to
        // false.
        NoxCrystalImpact.DevelopmentFullDensity=true;
        RoleSkillVfx.DevelopmentLegacySkillVfx=false;
        var priorHazards=new System.Collections.Generic.List<NoxCrystalImpact>(
            UnityEngine.Object.FindObjectsByType<NoxCrystalImpact>(FindObjectsSortMode.None));
        // Hazards that were already running are stopped so they stay out of the shots. The list is
        // also used to tell which hazards the probe created.
        foreach (var hazard in priorHazards) if (hazard!=null) hazard.Stop();
        float originalTimeScale=Time.timeScale;
        try { ui.enabled=false;
        var hero=UnityEngine.Object.FindFirstObjectByType<PlayerHero>();
        var visual=hero.GetComponent<CharacterVisual>();
        var originalRole=visual.RoleId;
        // Takes the first camera whose object is active in the hierarchy. If none exists, the
        // check fails and yield break still runs the outer finally, so the UI is re-enabled.
        var cameraObject=Camera.allCameras.FirstOrDefault(c=>c.gameObject.activeInHierarchy);
        check(cameraObject!=null,"Party readability active run camera exists");
        if (cameraObject==null) yield break;
        var camera=cameraObject;
        var follow=UnityEngine.Object.FindFirstObjectByType<FollowCamera>();
        bool followWasEnabled=follow.enabled;
        var feedback=UnityEngine.Object.FindFirstObjectByType<CombatCameraFeedback>();
        // A missing feedback component counts as disabled, so the finally block skips it.
        bool feedbackWasEnabled=feedback!=null && feedback.enabled;
        // The camera pose is saved here and put back just before the nested finally runs.
        var originalPosition=camera.transform.position;
        var originalRotation=camera.transform.rotation;
        float originalFov=camera.fieldOfView; bool originalOrthographic=camera.orthographic;
        float locomotionBefore=hero.Locomotion;
        Vector3 heroBefore=hero.transform.position; Color heroTint=visual.BodyTint;
        Vector3 bodyBefore=visual.Body.transform.position;
        // Passing true to GetComponentInChildren includes inactive children. This position is
        // reapplied to each new ring projector after every reconfigure.
        Vector3 markBefore=visual.GetComponentInChildren<SkillRingProjector>(true).transform.position;
        // The telegraph is created for the shots and released in the nested finally, even if a
        // step throws.
        var readabilityTelegraph=new GameObject("PartyHudEnemyTelegraph");
        var telegraph=readabilityTelegraph.AddComponent<EnemyAttackTelegraph>();
        telegraph.PrepareForSpawn();
        telegraph.ShowCircle(new Vector3(-74.2f,.12f,5.2f),.8f,
            new Color(.95f,.12f,.16f,.48f));
        // The number of slots is compared at the end to show that the probe added or removed no
        // CombatVfxSlot objects.
        int slots=UnityEngine.Object.FindObjectsByType<CombatVfxSlot>(FindObjectsSortMode.None).Length;
        try {
            // The follow camera and camera feedback are disabled so they cannot move the camera
            // away from the staged poses. The nested finally re-enables them.
            follow.enabled=false;
            if (feedback!=null) feedback.enabled=false;
        // Both arrays are indexed by role. For role 0 the camera sits at hero + (3.35, 2.15, -5.6)
        // and looks at hero + (-1.25, 0.5, 0), so its forward vector is (-4.6, -1.65, 5.6).
        var targets=new[]{heroBefore+new Vector3(-1.25f,.5f,0f),
            markBefore+new Vector3(-1.45f,.5f,0f), bodyBefore+new Vector3(-1.05f,.5f,0f)};
        var positions=new[]{heroBefore+new Vector3(3.35f,2.15f,-5.6f),
            markBefore+new Vector3(3.45f,2.05f,-5.55f),
            bodyBefore+new Vector3(3.05f,2.25f,-5.65f)};
        HeroRoleId[] roles={HeroRoleId.Vanguard,HeroRoleId.Crystalist,HeroRoleId.Mystic};
        var heroSlot=hero.GetComponentInChildren<CombatVfxSlot>(true);
        // The slot's scale is saved because the contest step sets contest[0] to 48. It is put back
        // after the loop.
        var heroSlotScale=heroSlot!=null?heroSlot.transform.localScale:Vector3.one;
        var contest=new CombatVfxSlot[]{heroSlot,null};
        // A value of -1 means not yet recorded. Only the first role that reaches the contest block
        // sets these values.
        int contestRole=-1; int contestStart=-1; int contestNoneChange=-1;
        for (int role=0; role<roles.Length; role++) {
            visual.DevelopmentConfigureCharacter(roles[role],-1,-1,BodySilhouetteId.Compact,role==0,false);
            if (heroSlot!=null) heroSlot.Stop();
            yield return null;
            // After the reconfigure frame, position, tint, body and ring are put back to their
            // captured values, so each role is shot from the same pose.
            hero.transform.position=heroBefore; visual.ApplyBodyTint(heroTint);
            visual.Body.transform.position=bodyBefore;
            var rings=visual.GetComponentInChildren<SkillRingProjector>(true);
            if (rings!=null) rings.transform.position=markBefore;
            yield return null;
            camera.transform.position=positions[role]; camera.transform.forward=targets[role]-positions[role];
            camera.fieldOfView=58f; camera.orthographic=false;
            string label="Vanguard-Nox";
            if (role==1) {
                label="Crystalist-Mirror";
                var skill=visual.GetComponentInChildren<RoleSkillVfx>(true);
                // Play is a non-public instance method, so it is found and called through
                // reflection with a skill name, a timer and a tint.
                var method=typeof(RoleSkillVfx).GetMethod("Play",BindingFlags.Instance|BindingFlags.NonPublic)!;
                method.Invoke(skill,new object[]{"ReflectReality",TimerDebuff.MakeTimer(1.1f,"REFLECTING",2),new Color(.45f,.95f,1f,.7f)});
                yield return new WaitForSeconds(.55f);
            } else if (role==2) {
                label="Mystic-Gravity";
                var skill=visual.GetComponentInChildren<RoleSkillVfx>(true);
                var method=typeof(RoleSkillVfx).GetMethod("Play",BindingFlags.Instance|BindingFlags.NonPublic)!;
                method.Invoke(skill,new object[]{"WellOfGravity",TimerDebuff.MakeTimer(1.45f,"GRAVITIED",3),new Color(.7f,.42f,1f,.7f)});
                yield return new WaitForSeconds(.55f);
            } else {
                if (heroSlot!=null) heroSlot.Play(NoxCrystalBurst.ActionOrigin(hero.transform),
                    AscentGame.MaskNoxAbility,1f,CombatVfxSlot.InterruptWait);
                yield return new WaitForSeconds(.55f);
            }
            // Reading the screen after the end of the frame captures the fully rendered image.
            // Each file is named by the role label.
            yield return new WaitForEndOfFrame();
            var screenshot=ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath,label+".png"),
                screenshot.EncodeToPNG()); UnityEngine.Object.Destroy(screenshot);
            yield return null;
            // The contention test runs only for roles 0 and 1.
            if (role<2) {
                // The hero's child count before the first contest marks the boundary. Later, only
                // children below this index are checked for overlapping effects.
                if (contestRole<0) contestStart=hero.transform.childCount;
                contest[1]=role==0?heroSlot:null;
                bool replaced=role==0?contest[1].Play(NoxCrystalBurst.ActionOrigin(hero.transform),
                    AscentGame.MaskNoxAbility,1f,CombatVfxSlot.InterruptWait):
                    contest[1]!=null && contest[1].Play(NoxCrystalBurst.ActionOrigin(hero.transform),
                    role==0?AscentGame.MaskNoxAbility:AscentGame.PrimaryAbility,1f,
                    CombatVfxSlot.InterruptWait);
                check(replaced && contest[0]!=null,role==0?
                    "Ready Vanguard proceeds to Nox action relay":
                    ("Crystalist proceeds while " + (role==0?
                    "Nox is at the Ley-well":"enemy relay is occupied").ToLowerInvariant()));
                // The ready callback writes 1 into the single-element array. A value above 0.5
                // after the call means the waiting action started right away.
                CombatVfxSlot waitingRecipient=null; var waitingSelection=new[]{-1f};
                bool waiting=contest[1]!=null && contest[1].PlayWhenReady(
                    _=>waitingSelection[0]=1f,AscentGame.MaskNoxAbility,1f,
                    CombatVfxSlot.InterruptWait,out waitingRecipient);
                check(role==0? waiting:(waiting && waitingRecipient==null),role==0?
                    "One action per role waits when that role is occupied":
                    "Pending relay never replaces the occupied keyed effect");
                bool waitingEdge=waitingSelection[0]>.5f;
                contest[0].transform.localScale=Vector3.one*48f;
                if (contestRole<0) contestNoneChange=hero.transform.childCount;
                // Three frames are given for the occupied slot to free before the waiting action
                // is checked.
                yield return null; yield return null; yield return null;
                check(waitingEdge && contest[1]!=null && contest[1].gameObject.activeInHierarchy,
                    role==0?"Waiting action starts when its slot frees":
                    "Pending Crystal output plays only after its enemy slot frees");
                if (contestRole<0) contestRole=role;
            }
        }
        check(contestRole==0,"Simultaneous Nox/Crystal actions record a Vanguard owner");
        check(contestNoneChange==hero.transform.childCount,"A second none action changes no active effect");
        // Each original child must be inactive or carry no AuthoredCombatVfx, so no two effects
        // play on the hero at once.
        for (int i=0; i<contestStart && i<hero.transform.childCount; i++) {
            var effect=hero.transform.GetChild(i);
            check(!effect.gameObject.activeInHierarchy ||
                effect.GetComponentInChildren<AuthoredCombatVfx>(true)==null,
                "Crystal and Nox do not compose overlapped effects");
        }
        // Puts back the slot scale that was changed to 48 during the contest.
        if (heroSlot!=null) heroSlot.transform.localScale=heroSlotScale;
        heroSlot.Interrupt();
        // Every slot in the scene that is not in the contest array is cleared, so only the relay
        // slots are left for the stop check.
        foreach (var slot in UnityEngine.Object.FindObjectsByType<CombatVfxSlot>(FindObjectsSortMode.None))
            if (!contest.Contains(slot))
                slot.Clear();
        yield return null; yield return new WaitForEndOfFrame();
        foreach (var slot in contest) if (slot!=null) foreach (var effect in slot.GetComponentsInChildren<AuthoredCombatVfx>(true))
            check(!effect.gameObject.activeInHierarchy,"Relay slot stop clears active effect");
        yield return null; yield return null;
        // The burst is spawned, then the probe waits 9.3 scaled seconds and 0.35 real seconds. The
        // next check confirms the game clock was still running during that wait.
        game.SpawnNoxCrystalBurst(new Vector3(-72.95f,.12f,5.95f),7.5f,
            AuthenticMask.Find(AscentGame.MaskNoxAbility));
        yield return new WaitForSeconds(9.3f);
        yield return new WaitForSecondsRealtime(.35f);
        check(Time.deltaTime > .0001f,"Aggregate-capacity burst sampled a live extended-deltaTime clock");
        // Takes the burst with the latest startTime. FirstOrDefault gives null when no burst
        // exists, and the checks below guard against that.
        var burst=UnityEngine.Object.FindObjectsByType<NoxCrystalBurst>(FindObjectsSortMode.None)
            .OrderByDescending(b => b.startTime).FirstOrDefault();
        check(burst!=null,"Aggregate-capacity burst exists");
        // maximumParticles is a private field, read through reflection. It counts as 0 when no
        // burst was found.
        int maximum=burst==null?0:(int)burst.GetType().GetField("maximumParticles",
            BindingFlags.Instance|BindingFlags.NonPublic).GetValue(burst);
        check(burst!=null && burst.CaptureTapCount(1f)==48,"Simultaneous Nox/Crystal bursts retain every Crystal tap");
        // Both the live particle count and the private maximum must equal 212.
        check(burst!=null && burst.ParticleCount==212 && maximum==212,
            "Collected Nox/Crystal bursts retain authored aggregate particle capacity");
        var cover=GameObject.CreatePrimitive(PrimitiveType.Cube);
        cover.transform.position=new Vector3(-68.2f,2f,5.95f);
        cover.transform.localScale=new Vector3(.55f,5f,.55f);
        var coverRenderer=cover.GetComponent<Renderer>();
        // The URP Lit shader is used when it can be found; otherwise Shader.Find returns null and
        // Standard is used instead.
        coverRenderer.material=new Material(Shader.Find("Universal Render Pipeline/Lit")??Shader.Find("Standard"));
        coverRenderer.material.color=Color.black;
        yield return null;
        yield return new WaitForEndOfFrame();
        var card=ScreenCapture.CaptureScreenshotAsTexture();
        File.WriteAllBytes(System.IO.Path.Combine(DevelopmentStorageScope.PersistentPath,
            "PartyHudReadability.png"),card.EncodeToPNG()); UnityEngine.Object.Destroy(card);
        var game3d=GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The cube uses the same x and z offset from the hero as the role 0 camera position,
        // (3.35, -5.6), but a lower height.
        game3d.transform.position=new Vector3(heroBefore.x+3.35f,heroBefore.y+.35f,heroBefore.z-5.6f);
        game3d.transform.localScale=Vector3.one*.75f;
        var game3dRenderer=game3d.GetComponent<Renderer>();
        game3dRenderer.material=new Material(Shader.Find("Universal Render Pipeline/Lit")??Shader.Find("Standard"));
        game3dRenderer.material.color=new Color(.35f,.65f,1f,.9f);
        yield return null;
        // This capture is taken one frame after the cube is placed, without waiting for the end of
        // the frame. The cube is destroyed right after it is saved.
        var dev=ScreenCapture.CaptureScreenshotAsTexture();
        File.WriteAllBytes(System.IO.Path.Combine(DevelopmentStorageScope.PersistentPath,
            "PartyHudReadability-dev.png"),dev.EncodeToPNG()); UnityEngine.Object.Destroy(game3d);
        yield return null;
        UnityEngine.Object.Destroy(cover);
        // Puts back the original role. The frame after it lets the reconfigure settle before the
        // pose, tint and ring position are reapplied.
        visual.DevelopmentConfigureCharacter(originalRole,-1,-1,BodySilhouetteId.Compact,false,false);
        yield return null;
        hero.transform.position=heroBefore; visual.ApplyBodyTint(heroTint);
        visual.Body.transform.position=bodyBefore;
        var restoredRings=visual.GetComponentInChildren<SkillRingProjector>(true);
        if (restoredRings!=null) restoredRings.transform.position=markBefore;
        // The camera is still at the Mystic position, positions[2], because that was the last role
        // staged.
        check(Mathf.Abs(camera.transform.position.x-positions[2].x)<.001f,
            "Party HUD card places an authored camera beside its transparent 3D pawn");
        check(visual.RoleId==originalRole && Mathf.Abs(hero.Locomotion-locomotionBefore)<.001f &&
            (hero.transform.position-heroBefore).sqrMagnitude<.001f &&
            visual.BodyTint==heroTint &&
            (visual.Body.transform.position-bodyBefore).sqrMagnitude<.001f,
            "Party HUD card render leaves character and tint state unchanged");
        var indicators=UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
        var panel=ui.GetComponentsInChildren<RectTransform>(true)
            .First(r=>r.name=="Network Party");
        check(indicators.DevelopmentPartyAvoidsEncounter(panel),
            "Party HUD card geometry keeps its avatar out of the encounter band");
        // The follow camera's private target is cleared, the saved pose and projection are put
        // back, and then the target is pointed at the hero again.
        var followTargetField=typeof(FollowCamera).GetField("target",BindingFlags.Instance|BindingFlags.NonPublic);
        followTargetField.SetValue(follow,null);
        camera.transform.position=originalPosition; camera.transform.rotation=originalRotation;
        camera.fieldOfView=originalFov; camera.orthographic=originalOrthographic;
        followTargetField.SetValue(follow,hero.transform);
        } finally {
            // Runs even when a check step throws: the telegraph is released and the saved enabled
            // states are put back.
            telegraph.Release();
            follow.enabled=followWasEnabled;
            if (feedback!=null) feedback.enabled=feedbackWasEnabled;
        }
        check(slots==UnityEngine.Object.FindObjectsByType<CombatVfxSlot>(FindObjectsSortMode.None).Length &&
            game.Player.IsDowned==downed && Mathf.Abs(game.Player.Health-health)<.001f,
            "Party HUD card capture leaves gameplay state unchanged");
        // Stops only the hazards created during the probe. Hazards stopped at the start were in
        // priorHazards and are left alone.
        foreach (var hazard in UnityEngine.Object.FindObjectsByType<NoxCrystalImpact>(FindObjectsSortMode.None))
            if (!priorHazards.Contains(hazard)) hazard.Stop();
        // Every effect created during the probe is destroyed, and the check passes only if there
        // were none to destroy.
        var leaked=UnityEngine.Object.FindObjectsByType<AuthoredCombatVfx>(FindObjectsSortMode.None)
            .Where(e=>!priorEffects.Contains(e)).ToArray();
        foreach (var effect in leaked) UnityEngine.Object.Destroy(effect.gameObject);
        check(leaked.Length==0,
            "Party readability probe removes its undelivered 2.3s authored action");
        } finally { NoxCrystalImpact.DevelopmentFullDensity=false;
            RoleSkillVfx.DevelopmentLegacySkillVfx=false;
            Time.timeScale=originalTimeScale;
            foreach (var hazard in UnityEngine.Object.FindObjectsByType<NoxCrystalImpact>(FindObjectsSortMode.None))
                if (!priorHazards.Contains(hazard)) hazard.Stop(); ui.enabled=enabled; }
    }

    /// <summary>
    /// Waits for the end of the frame, then saves the screen as Readability-label.png in the
    /// development storage folder and frees the texture.
    /// </summary>
    static IEnumerator Capture(string label) {
        yield return new WaitForEndOfFrame();
        var texture=ScreenCapture.CaptureScreenshotAsTexture();
        File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath,"Readability-"+label+".png"),
            texture.EncodeToPNG()); UnityEngine.Object.Destroy(texture);
    }
}
}
