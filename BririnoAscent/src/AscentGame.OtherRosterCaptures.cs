/*
 * Development coroutines that stage a fixed scene from the game's shared Player, Companions and
 * Enemies, wait in real time for it to settle, then save evidence to persistent storage and log
 * one tagged line. Most follow the same order: size the window, place or disable actors and force
 * their states, yield frames and seconds, read back state and framing, write a PNG or a text
 * fallback, log, yield one more frame, then quit with an exit code. That code is 0 on success and
 * nonzero when the staged checks fail, so an outside runner can judge the run from the exit code
 * alone. The three boss and handoff captures write a text file instead of a PNG when no graphics
 * device exists. The party visual capture alone neither resizes nor quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Defeats every live companion and then the player, then reads the rendered screen into a
        /// PNG under the development storage path. The two bare yields let two frames pass first,
        /// and each defeat is followed by a 0.2 s real-time pause so each one runs before the next.
        /// TakeDamage(99f) is applied once, after all companions are down. WaitForEndOfFrame is
        /// needed because ReadPixels copies from the current render target, which holds the
        /// finished frame only after rendering. The camera size sets the texture size, and if there
        /// is no main camera the coroutine ends without writing anything.
        /// </summary>
        private IEnumerator DevelopmentRunPartyVisualCapture()
        {
            yield return null;
            yield return null;
            for (int i = 0; i < Companions.Count; i++) if (Companions[i] != null)
                {
                    Companions[i].DevelopmentForceDefeated();
                    yield return new WaitForSecondsRealtime(0.2f);
                }
            Player.TakeDamage(99f);
            yield return new WaitForSecondsRealtime(0.2f);
            yield return new WaitForEndOfFrame();
            Camera camera = Camera.main;
            if (camera == null) yield break;
            Texture2D capture = new Texture2D(camera.pixelWidth, camera.pixelHeight, TextureFormat.RGB24, false);
            capture.ReadPixels(new Rect(0f, 0f, camera.pixelWidth, camera.pixelHeight), 0, 0);
            capture.Apply();
            string directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "PartyVisuals");
            string path = Path.Combine(directory, "TrialPartyExpression.png");
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(path, capture.EncodeToPNG());
            UnityEngine.Debug.Log("[PartyCharacterVisual] capturePath=" + path);
        }

        /// <summary>
        /// Stages the host player and a remote Lumi companion in front of a phase-1 boss, primes a
        /// cage attack, and checks that the companion steers away while the ward cue and boss HUD
        /// appear.
        /// </summary>
        private IEnumerator DevelopmentRunCompanionBossEvadeCapture()
        {
            int requestedWidth = DevelopmentCaptureDimension(
                DevelopmentCaptureWidthArgumentPrefix,
                Screen.width);
            int requestedHeight = DevelopmentCaptureDimension(
                DevelopmentCaptureHeightArgumentPrefix,
                Screen.height);
            // The window is resized first and given 0.75 s to settle. The second wait runs past
            // the boss warning by 0.30 s, so it is over before any actor is placed. Real-time
            // waits ignore Time.timeScale.
            Screen.SetResolution(requestedWidth, requestedHeight, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.75f);
            yield return new WaitForSecondsRealtime(BossWarningSeconds + 0.30f);

            EnemyAgent boss = null;
            // Every non-null enemy is made invulnerable so nothing dies during the probe. If
            // several enemies are bosses, the last one in the list is kept.
            foreach (EnemyAgent enemy in Enemies)
            {
                if (enemy == null)
                {
                    continue;
                }

                enemy.DevelopmentSetInvulnerable();
                if (enemy.IsBoss)
                {
                    boss = enemy;
                }
            }

            // Player and boss are placed on the z axis, 6.75 units apart, both facing +z, so the
            // boss stands ahead of the player.
            if (Player != null)
            {
                Player.transform.position = new Vector3(0f, 0f, -3.4f);
                Player.transform.forward = Vector3.forward;
            }

            if (boss != null)
            {
                boss.transform.position = new Vector3(0f, 0f, 3.35f);
                boss.transform.forward = Vector3.forward;
                boss.DevelopmentSetBossPhase(1);
                boss.DevelopmentSelectBossTarget(Player);
            }

            CoopCompanion companion = null;
            // The last Lumi in the list becomes the tested companion. Bram companions owned by a
            // client other than the server are deactivated so they cannot join the scene.
            foreach (CoopCompanion candidate in Companions)
            {
                if (candidate != null && candidate.Role?.Id == HeroRoleId.Lumi)
                {
                    companion = candidate;
                }
                if (candidate != null && candidate.Role?.Id == HeroRoleId.Bram &&
                    candidate.OwnerClientId != NetworkManager.ServerClientId)
                {
                    candidate.gameObject.SetActive(false);
                }
            }

            if (companion != null)
            {
                // The command direction points from the companion toward the player, flattened to
                // the ground plane. When the two are within 0.01 units (square magnitude under
                // 0.0001), normalizing would be unstable, so the companion's left is used instead.
                // The command lasts PlayerDefeatSeconds.
                Vector3 away = Player != null ? Player.transform.position - companion.transform.position : -companion.transform.right;
                away.y = 0f;
                companion.DevelopmentCommand(
                    away.sqrMagnitude < 0.0001f ? -companion.transform.right : away.normalized,
                    PlayerDefeatSeconds);
            }

            yield return null;
            // Baseline taken one frame after staging and before the cage is primed. It counts
            // active cage telegraphs plus Lumi visuals showing the idle cue. partnerReactionReady
            // later requires this to be 0, so a cue that was already showing cannot count as a
            // reaction.
            int tellsBeforeCapture = EnemyAttackTelegraph.ActiveBossPatternCount(
                BossTelegraphPattern.Cage) +
                CharacterVisual.ActiveVisuals.Count(visual =>
                    visual != null && visual.RoleId == HeroRoleId.Lumi && visual.DevelopmentIdleCueActive);
            // Priming happens only after the baseline, so any cage or ward cue seen after the 0.35
            // s wait comes from this action.
            boss?.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismCage);
            yield return new WaitForSecondsRealtime(0.35f);
            yield return new WaitForEndOfFrame();
            // Falls back to the first camera in the scene when none is tagged main. The camera is
            // used only for the framing math below.
            Camera camera = Camera.main != null ? Camera.main : UnityEngine.Object.FindFirstObjectByType<Camera>();
            AscentWorldUi worldUi = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
            int cagePatternCount = EnemyAttackTelegraph.ActiveBossPatternCount(
                BossTelegraphPattern.Cage);
            // Avoidance counts only when both the network state is AvoidingBossAttack and the
            // steering reports clear.
            bool companionAvoiding = companion != null &&
                companion.DevelopmentCompanionState ==
                    (byte)CompanionNetworkState.AvoidingBossAttack &&
                companion.DevelopmentSteeringClear;
            int wardTells = CharacterVisual.ActiveVisuals.Count(visual =>
                visual != null && visual.RoleId == HeroRoleId.Lumi &&
                visual.DevelopmentIdleCueActive);
            // Exactly one Lumi ward cue must be showing now and none before. Two cues, or a cue
            // left over from before the priming, fail the check.
            bool partnerReactionReady = companionAvoiding && wardTells == 1 &&
                tellsBeforeCapture == 0;
            bool bossHudReady = worldUi != null && worldUi.BossCombatHudReady && worldUi.BossCombatHudFramed;
            bool nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            // With a Null graphics device, as in a headless run, there is nothing to read back.
            // The boss action name, or "missing" when there is no boss, is saved as text instead.
            // Each branch writes to a different file name.
            string path = nullGraphics ? Path.Combine(Application.persistentDataPath, "BossPartyEvadeNull.action.txt") :
                Path.Combine(Application.persistentDataPath, "BossPartyEvade.png");
            if (nullGraphics)
            {
                File.WriteAllText(path, boss?.DevelopmentBossAction.ToString() ?? "missing");
            }
            else
            {
                // The texture is destroyed right after encoding so repeated captures do not hold
                // GPU memory.
                Texture2D screenshot = CaptureBackBufferTexture();
                File.WriteAllBytes(path, screenshot.EncodeToPNG());
                UnityEngine.Object.Destroy(screenshot);
            }

            // All conditions must hold. The boss is in phase 1 and targets the server-owned
            // player. The companion is owned by a remote client. Exactly one cage telegraph is
            // active. The HUD is ready and framed. The player is not downed. Partner reaction is
            // ready, and the steering radius exceeds 9.1. The destructible test passes when the
            // list is empty and fails only for an active destructible at zero or less health.
            bool partyClear = boss != null && companion != null && boss.BossPhase == 1 &&
                boss.CombatTarget?.OwnerClientId == NetworkManager.ServerClientId &&
                companion.OwnerClientId != NetworkManager.ServerClientId &&
                cagePatternCount == 1 && bossHudReady &&
                Player != null && !Player.IsDowned &&
                Destructible.ActiveDestructibles.All(destructible =>
                    destructible == null || !destructible.Active || destructible.CurrentHealth > 0f) &&
                partnerReactionReady && companion.DevelopmentSteeringRadius > 9.1f;
            // Player and companion are sampled 1 and 1.7 units above their feet. Without a camera
            // both points fall back to zero, and framingReady is false anyway because it also
            // requires the camera.
            Vector3 playerViewport = camera != null && Player != null
                ? camera.WorldToViewportPoint(Player.transform.position + Vector3.up)
                : Vector3.zero;
            Vector3 companionViewport = camera != null && companion != null
                ? camera.WorldToViewportPoint(companion.transform.position + Vector3.up * 1.7f)
                : Vector3.zero;
            bool framingReady = camera != null && IsDevelopmentViewportInside(playerViewport) &&
                IsDevelopmentViewportInside(companionViewport);
            string screenshotPath = nullGraphics
                ? "not-captured-null-graphics"
                : Path.Combine(Application.persistentDataPath, "BossPartyEvade.png");
            bool partyEvadeReady = partyClear && framingReady;
            // The log reports each input to the verdict separately, so a failed run shows which
            // condition broke. A missing boss or companion prints -1 or a blank rather than
            // throwing an error.
            Debug.Log(string.Format(
                "[BossPartySmoke] evade action={0} phase={1} cage={2} target={3} companion={4} clear={5} radius={6:F2} properties={7}/{8}/{9} host={10} destructibles={11} path={12} playerViewport={13:F2}/{14:F2}/{15:F1} companionViewport={16:F2}/{17:F2}/{18:F1} bossHud={19}/{20} passed={21}",
                boss?.DevelopmentBossAction,
                boss?.BossPhase ?? -1,
                cagePatternCount,
                boss?.CombatTarget?.RoleId,
                companion == null ? (int?)null : (int)companion.DevelopmentCompanionState,
                companion?.DevelopmentSteeringClear ?? false,
                companion?.DevelopmentSteeringRadius ?? -1f,
                companionAvoiding,
                wardTells,
                tellsBeforeCapture,
                NetworkManager.Singleton.IsListening && NetworkManager.Singleton.IsHost,
                Destructible.ActiveDestructibles.Count(destructible =>
                    destructible != null && destructible.Active && destructible.CurrentHealth > 0f),
                path,
                playerViewport.x,
                playerViewport.y,
                playerViewport.z,
                companionViewport.x,
                companionViewport.y,
                companionViewport.z,
                bossHudReady,
                worldUi?.BossCombatHudFramed,
                partyEvadeReady));
            yield return null;
            // A headless run passes on the state checks alone. A rendered run also needs the PNG
            // to exist on disk.
            bool passed = partyEvadeReady && (nullGraphics || File.Exists(path));
            Application.Quit(passed ? 0 : DevelopmentStressSmokeFailedExitCode);
        }

        /// <summary>
        /// Stages a downed Lumi companion under a phase-2 boss that targets her, with a cage
        /// primed, and checks the revive marker, the boss HUD and a fixed set of core hero-rule
        /// probe results.
        /// </summary>
        private IEnumerator DevelopmentRunCompanionBossReviveCapture()
        {
            int requestedWidth = DevelopmentCaptureDimension(
                DevelopmentCaptureWidthArgumentPrefix,
                Screen.width);
            int requestedHeight = DevelopmentCaptureDimension(
                DevelopmentCaptureHeightArgumentPrefix,
                Screen.height);
            Screen.SetResolution(requestedWidth, requestedHeight, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.75f);
            // The margin past the boss warning is 0.20 s here, shorter than the evade capture's
            // 0.30 s.
            yield return new WaitForSecondsRealtime(BossWarningSeconds + 0.20f);

            EnemyAgent boss = null;
            foreach (EnemyAgent enemy in Enemies)
            {
                if (enemy == null)
                {
                    continue;
                }

                enemy.DevelopmentSetInvulnerable();
                if (enemy.IsBoss)
                {
                    boss = enemy;
                }
            }

            CoopCompanion companion = null;
            // Every non-Lumi companion is deactivated whatever its owner. If several Lumi
            // companions exist, only the last is kept as the tested one, and the earlier ones stay
            // active.
            foreach (CoopCompanion candidate in Companions)
            {
                if (candidate == null)
                {
                    continue;
                }

                if (candidate.Role?.Id == HeroRoleId.Lumi)
                {
                    companion = candidate;
                }
                else
                {
                    candidate.gameObject.SetActive(false);
                }
            }

            if (Player != null)
            {
                // The player stands 7.2 units to the side facing -z, away from the group. The
                // companion sits 5 units behind the boss, which is at z = -0.2.
                Player.transform.position = new Vector3(7.2f, 0f, -5.5f);
                Player.transform.forward = Vector3.back;
            }

            if (companion != null)
            {
                companion.transform.position = new Vector3(0f, 0f, -5.2f);
                companion.transform.forward = Vector3.forward;
                companion.DevelopmentDownForReviveSmoke();
            }

            if (boss != null)
            {
                // The order matters: phase 2 is set before the core is anchored and the Lumi rule
                // is probed, and the target is chosen before the cage is primed, so the primed
                // action sees the downed companion as its target.
                boss.transform.position = new Vector3(0f, 0f, -0.2f);
                boss.transform.forward = Vector3.forward;
                boss.DevelopmentSetBossPhase(2);
                boss.DevelopmentAnchorCoreAtBossCenter();
                boss.DevelopmentProbeRadiantCoreRule(HeroRoleId.Lumi);
                boss.DevelopmentSelectBossTarget(companion);
                boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismCage);
            }

            yield return null;
            // A short 0.08 s wait, which keeps the capture close to the moment the cage is primed.
            yield return new WaitForSecondsRealtime(0.08f);
            yield return new WaitForEndOfFrame();
            Camera camera = Camera.main != null ? Camera.main : UnityEngine.Object.FindFirstObjectByType<Camera>();
            AscentWorldUi worldUi = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
            int cagePatternCount = EnemyAttackTelegraph.ActiveBossPatternCount(
                BossTelegraphPattern.Cage);
            // The revive tell needs both the ReviveMarker companion state and a revive interaction
            // state of 1.
            bool reviveTellActive = companion != null &&
                companion.DevelopmentCompanionState == (byte)CompanionNetworkState.ReviveMarker &&
                companion.DevelopmentActiveReviveInteractionState == 1;
            bool bossHudReady = worldUi != null && worldUi.BossCombatHudReady && worldUi.BossCombatHudFramed;
            // The boss target must share the companion's owner. The five core predicate probes
            // form a fixed truth table. Lumi must pass argument 0 and Bram must not. Bram must
            // pass argument 1 and Lumi must not. Lumi must also pass argument 3. A change to any
            // hero's core rule breaks exactly one of these probes.
            bool clearAndSelfOnly = boss != null && companion != null && boss.BossPhase == 2 &&
                boss.CombatTarget?.OwnerClientId == companion.OwnerClientId &&
                cagePatternCount == 1 && reviveTellActive &&
                boss.DevelopmentProbeCoreCurrentHeroPredicate(HeroRoleId.Lumi, 0) &&
                !boss.DevelopmentProbeCoreCurrentHeroPredicate(HeroRoleId.Bram, 0) &&
                boss.DevelopmentProbeCoreCurrentHeroPredicate(HeroRoleId.Bram, 1) &&
                !boss.DevelopmentProbeCoreCurrentHeroPredicate(HeroRoleId.Lumi, 1) &&
                boss.DevelopmentProbeCoreCurrentHeroPredicate(HeroRoleId.Lumi, 3) &&
                Player != null && !Player.IsDowned &&
                Destructible.ActiveDestructibles.All(destructible =>
                    destructible == null || !destructible.Active || destructible.CurrentHealth > 0f) &&
                bossHudReady;
            // Only the companion, sampled 1.2 units up, must be in view, because the player was
            // moved aside on purpose.
            Vector3 viewport = camera != null && companion != null
                ? camera.WorldToViewportPoint(companion.transform.position + Vector3.up * 1.2f)
                : Vector3.zero;
            bool framed = camera != null && IsDevelopmentViewportInside(viewport);
            bool nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            string path = nullGraphics ? Path.Combine(Application.persistentDataPath, "BossPartyReviveNull.revive.txt") :
                Path.Combine(Application.persistentDataPath, "BossPartyRevive.png");
            if (nullGraphics)
            {
                File.WriteAllText(path, boss?.DevelopmentBossAction.ToString() ?? "missing");
            }
            else
            {
                Texture2D screenshot = CaptureBackBufferTexture();
                File.WriteAllBytes(path, screenshot.EncodeToPNG());
                UnityEngine.Object.Destroy(screenshot);
            }

            bool reviveReady = clearAndSelfOnly && framed;
            Debug.Log(string.Format(
                "[BossPartySmoke] revive action={0} target={1} cage={2} companionState={3} revive={4} core={5} host={6} destructibles={7} framed={8} boss={9}/{10} path={11} viewportX={12:F2} viewportY={13:F2} depth={14:F1} passed={15}",
                boss?.DevelopmentBossAction,
                boss?.CombatTarget?.RoleId,
                cagePatternCount,
                companion?.DevelopmentCompanionState,
                companion?.DevelopmentActiveReviveInteractionState,
                boss?.DevelopmentBossAction == NetworkEnemyAction.BossPrismCore,
                NetworkManager.Singleton.IsListening && NetworkManager.Singleton.IsHost,
                Destructible.ActiveDestructibles.Count(destructible =>
                    destructible != null && destructible.Active && destructible.CurrentHealth > 0f),
                framed,
                worldUi?.BossCombatHudReady ?? false,
                worldUi?.BossCombatHudFramed ?? false,
                path,
                viewport.x,
                viewport.y,
                viewport.z,
                reviveReady));
            yield return null;
            bool passed = reviveReady && (nullGraphics || File.Exists(path));
            Application.Quit(passed ? 0 : DevelopmentStressSmokeFailedExitCode);
        }

        /// <summary>
        /// Places a downed Mira companion between two enemies next to the first activation point.
        /// It then checks the guardian's rescue state, the enemy freeze and the capture-busy role
        /// rules. No screenshot is taken; the verdict rests on the log and the exit code.
        /// </summary>
        private IEnumerator DevelopmentRunCompanionRescueInterruptCapture()
        {
            int requestedWidth = DevelopmentCaptureDimension(
                DevelopmentCaptureWidthArgumentPrefix,
                Screen.width);
            int requestedHeight = DevelopmentCaptureDimension(
                DevelopmentCaptureHeightArgumentPrefix,
                Screen.height);
            Screen.SetResolution(requestedWidth, requestedHeight, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.75f);

            // The first two enemies in the list are used. With fewer than two, the frozen check
            // below fails.
            EnemyAgent first = Enemies.FirstOrDefault();
            EnemyAgent second = Enemies.Count > 1 ? Enemies[1] : null;
            CoopCompanion recoveringCompanion = null;
            // Mira is the revived companion, and the last match in the list wins. Remote Bram
            // companions are deactivated, as in the evade capture.
            foreach (CoopCompanion candidate in Companions)
            {
                if (candidate != null && candidate.Role?.Id == HeroRoleId.Mira)
                {
                    recoveringCompanion = candidate;
                }
                if (candidate != null && candidate.Role?.Id == HeroRoleId.Bram &&
                    candidate.OwnerClientId != NetworkManager.ServerClientId)
                {
                    candidate.gameObject.SetActive(false);
                }
            }
            IReadOnlyList<WorldActivationPoint> activations = DevelopmentActivationPoints();
            WorldActivationPoint activation = activations.FirstOrDefault();
            if (Player != null)
            {
                // The whole scene is built near x = 40: the player, both enemies, the downed Mira
                // and the activation point all lie within about 3 units of each other.
                Player.transform.position = new Vector3(40f, 0f, -2f);
                Player.transform.forward = Vector3.forward;
            }

            if (first != null) first.transform.position = new Vector3(38.7f, 0f, -1.6f);
            if (second != null) second.transform.position = new Vector3(42.8f, 0f, 0.8f);
            if (recoveringCompanion != null)
            {
                recoveringCompanion.transform.position = new Vector3(40.8f, 0f, -0.8f);
                recoveringCompanion.transform.forward = Vector3.back;
                recoveringCompanion.DevelopmentDownForReviveSmoke();
            }

            if (activation != null) activation.transform.position = new Vector3(40f, 0f, 0.2f);
            yield return null;
            // 0.55 s is given for the downed companion to reach the guardian objective and for the
            // freeze to take effect.
            yield return new WaitForSecondsRealtime(0.55f);

            ArenaGuardianObjective guardian = activation?.GuardianObjective;
            // Requires the guardian's rescue interaction state to be 1 and its timer text to
            // contain the fixed marker string.
            bool timerReset = guardian != null &&
                guardian.DevelopmentRescueInteractionState == 1 &&
                guardian.TimerText.Contains("멈춤");
            // Reads only static role rules, so it does not depend on the staged scene beyond an
            // activation point existing.
            bool captureIndependent = activation != null &&
                HeroRoleRules.CountsForCaptureBusy(HeroRoleId.Lumi) &&
                !HeroRoleRules.CountsForCaptureBusy(HeroRoleId.Bram);
            // Both enemies must report frozen and must still be within 0.08 units of where they
            // were placed, so a small drift also fails.
            bool frozen = first != null && second != null &&
                first.DevelopmentFrozenPosition &&
                second.DevelopmentFrozenPosition &&
                Vector3.Distance(first.transform.position, new Vector3(38.7f, 0f, -1.6f)) < 0.08f &&
                Vector3.Distance(second.transform.position, new Vector3(42.8f, 0f, 0.8f)) < 0.08f;
            // Forces the capture state after the checks above. The timer-frozen flag is logged
            // right away, but the verdict reads it again one frame later.
            activation?.DevelopmentSetCaptureStateForStressProbe(true, false);
            Debug.Log(string.Format(
                "[RescueInterruptSmoke] timerReset={0} frozen={1}/{2} bramIndependent={3} totalEnemyAction={4} captureAt={5} {6} {7}/{8}",
                timerReset,
                first?.DevelopmentFrozenPosition,
                second?.DevelopmentFrozenPosition,
                captureIndependent,
                activation?.GuardianObjective != null && activation.GuardianObjective.DevelopmentTimerFrozen,
                activation?.CaptureDisplayState,
                NetworkManager.Singleton.IsListening && NetworkManager.Singleton.IsHost,
                Player?.CurrentHealth,
                Player?.MaxHealth));
            yield return null;
            bool passed = timerReset && frozen && captureIndependent &&
                activation?.GuardianObjective != null &&
                activation.GuardianObjective.DevelopmentTimerFrozen;
            // Fails with the literal 74 rather than the shared failure constant.
            Application.Quit(passed ? 0 : 74);
        }

        /// <summary>
        /// Waits past the downed camera sequence and catalogs the blessing offers. It then hides
        /// the overlay so the shot shows only the scene, takes the screenshot and quits with 0.
        /// Whether the party is down is reported only in the log.
        /// </summary>
        private IEnumerator DevelopmentRunPlayerCompanionReviveCapture()
        {
            yield return new WaitForSecondsRealtime(PlayerDownedCameraSeconds + 0.55f);
            CatalogBlessingOffers();
            if (BlessingOverlay != null)
            {
                BlessingOverlay.enabled = false;
            }

            yield return null;
            string path = Path.Combine(Application.persistentDataPath, "CompanionRevive.png");
            Texture2D screenshot = CaptureBackBufferTexture();
            File.WriteAllBytes(path, screenshot.EncodeToPNG());
            UnityEngine.Object.Destroy(screenshot);
            CoopCompanion companion = Companions.FirstOrDefault();
            // partyDowned is true only when both the player and the first companion in the list
            // are down.
            Debug.Log(string.Format(
                "[CompanionReviveSmoke] path={0} partyDowned={1} app={2}",
                path,
                Player != null && Player.IsDowned && companion != null && companion.IsDown,
                companion?.DisplayName));
            yield return null;
            Application.Quit(0);
        }

        /// <summary>
        /// Same wait and screenshot as the downed capture, but blessing offers are not cataloged.
        /// It logs the defeat flag and the countdown left, or -1 when there is no player.
        /// </summary>
        private IEnumerator DevelopmentRunPlayerBleedoutCapture()
        {
            yield return new WaitForSecondsRealtime(PlayerDownedCameraSeconds + 0.55f);
            if (BlessingOverlay != null)
            {
                BlessingOverlay.enabled = false;
            }

            yield return null;
            string path = Path.Combine(Application.persistentDataPath, "PlayerBleedout.png");
            Texture2D screenshot = CaptureBackBufferTexture();
            File.WriteAllBytes(path, screenshot.EncodeToPNG());
            UnityEngine.Object.Destroy(screenshot);
            Debug.Log(string.Format(
                "[PlayerBleedoutSmoke] path={0} defeated={1} remaining={2:F1}",
                path,
                Player != null && Player.IsDefeatedForRun,
                Player?.DeathCountdownRemaining ?? -1f));
            yield return null;
            Application.Quit(0);
        }

        /// <summary>
        /// Isolates one Lumi companion and one activation point, puts the point in reserve, starts
        /// the player's rescue handoff countdown, and checks the handoff visuals, framing and
        /// screenshot size.
        /// </summary>
        private IEnumerator DevelopmentRunPlayerRescueHandoffCapture()
        {
            int requestedWidth = DevelopmentCaptureDimension(
                DevelopmentCaptureWidthArgumentPrefix,
                Screen.width);
            int requestedHeight = DevelopmentCaptureDimension(
                DevelopmentCaptureHeightArgumentPrefix,
                Screen.height);
            Screen.SetResolution(requestedWidth, requestedHeight, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.75f);

            // Here the first Lumi in the list is kept, unlike the other captures, which keep the
            // last match. Every other companion and activation point is then deactivated.
            CoopCompanion companion = Companions.FirstOrDefault(candidate =>
                candidate != null && candidate.Role?.Id == HeroRoleId.Lumi);
            IReadOnlyList<WorldActivationPoint> activations = DevelopmentActivationPoints();
            WorldActivationPoint activation = activations.Count > 0 ? activations[0] : null;

            foreach (CoopCompanion candidate in Companions)
            {
                if (candidate != null && candidate != companion)
                {
                    candidate.gameObject.SetActive(false);
                }
            }
            foreach (WorldActivationPoint point in activations)
            {
                if (point != null && point != activation)
                {
                    point.gameObject.SetActive(false);
                }
            }

            if (Player != null && activation != null)
            {
                // The offsets from the activation point put player and companion about 3.35 units
                // apart: the square root of 3.25² + 0.8². That is well under the 16-unit framing
                // limit below.
                Player.transform.position = activation.transform.position + new Vector3(1.35f, 0f, -0.25f);
                Player.transform.forward = Vector3.back;
            }

            if (companion != null && activation != null)
            {
                companion.transform.position = activation.transform.position + new Vector3(-1.9f, 0f, 0.55f);
                companion.transform.forward = Vector3.forward;
            }

            // Reserve state and one frame plus 0.2 s come before the countdown starts. The
            // countdown uses the standard PlayerCountdownSeconds, so the handoff shows its normal
            // duration.
            activation?.SetReserveStateForSmoke(true);
            yield return null;
            yield return new WaitForSecondsRealtime(0.2f);
            Player.DevelopmentBeginRescueHandoffCountdown(DowningRules.PlayerCountdownSeconds);
            yield return null;
            yield return new WaitForEndOfFrame();
            Camera camera = Camera.main != null ? Camera.main : UnityEngine.Object.FindFirstObjectByType<Camera>();
            CharacterVisual playerVisual = Player?.GetComponent<CharacterVisual>();
            CharacterVisual companionVisual = companion?.GetComponent<CharacterVisual>();
            // Framing uses each visual's VFX center point rather than a fixed height offset.
            Vector3 playerViewport = camera != null && playerVisual != null
                ? camera.WorldToViewportPoint(playerVisual.CenterVfxPosition)
                : Vector3.zero;
            Vector3 companionViewport = camera != null && companionVisual != null
                ? camera.WorldToViewportPoint(companionVisual.CenterVfxPosition)
                : Vector3.zero;
            bool framed = camera != null && Vector3.Distance(
                    playerVisual.CenterVfxPosition,
                    companionVisual.CenterVfxPosition) <= 16f &&
                IsDevelopmentViewportInside(playerViewport) &&
                IsDevelopmentViewportInside(companionViewport);
            bool nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            string path = nullGraphics ? Path.Combine(Application.persistentDataPath, "RescueHandoffNull.handoff.txt") :
                Path.Combine(Application.persistentDataPath, "RescueHandoff.png");
            if (nullGraphics)
            {
                // The headless fallback records the companion's down pose, or "missing" when there
                // is no companion.
                File.WriteAllText(path, companion?.DevelopmentDownPose.ToString() ?? "missing");
            }
            else
            {
                Texture2D screenshot = CaptureBackBufferTexture();
                File.WriteAllBytes(path, screenshot.EncodeToPNG());
                UnityEngine.Object.Destroy(screenshot);
            }

            Debug.Log(string.Format(
                "[DowningRescueSmoke] handoff player={0}/{1} pose={2} revive={3} framed={4} path={5} playerViewport={6:F2}/{7:F2}/{8:F1} companionViewport={9:F2}/{10:F2}/{11:F1}",
                Player?.IsDefeatedForRun,
                Player?.DevelopmentRescueHandoffVisible,
                companion?.DevelopmentDownPose,
                companion?.DevelopmentActiveReviveInteractionState,
                framed,
                path,
                playerViewport.x,
                playerViewport.y,
                playerViewport.z,
                companionViewport.x,
                companionViewport.y,
                companionViewport.z));
            // Passes when both are framed, the player is defeated for the run with the handoff
            // visible, the companion's down pose equals 5 and its revive interaction state is 1. A
            // rendered run also needs a PNG of at least a tenth of raw 1920×1080 RGB data: 1920 ×
            // 1080 × 3 / 10 = 622,080 bytes. This size check rejects blank or truncated captures.
            bool handoffReady = framed && Player != null && Player.IsDefeatedForRun &&
                Player.DevelopmentRescueHandoffVisible &&
                companion != null && companion.DevelopmentDownPose == 5 &&
                companion.DevelopmentActiveReviveInteractionState == 1 &&
                (nullGraphics || (File.Exists(path) &&
                    new FileInfo(path).Length >= (1920L * 1080L * 3L) / 10L));
            yield return null;
            Application.Quit(handoffReady ? 0 : DevelopmentStressSmokeFailedExitCode);
        }

        /// <summary>
        /// Matches the companion revive capture: the same wait, offer cataloging, hidden overlay,
        /// and a screenshot named PlayerDowned.png. It logs the player's defeat flag and countdown
        /// left, then quits with 0 whatever they show.
        /// </summary>
        private IEnumerator DevelopmentRunDownedCameraCapture()
        {
            yield return new WaitForSecondsRealtime(PlayerDownedCameraSeconds + 0.55f);
            CatalogBlessingOffers();
            if (BlessingOverlay != null)
            {
                BlessingOverlay.enabled = false;
            }

            yield return null;
            string path = Path.Combine(Application.persistentDataPath, "PlayerDowned.png");
            Texture2D screenshot = CaptureBackBufferTexture();
            File.WriteAllBytes(path, screenshot.EncodeToPNG());
            UnityEngine.Object.Destroy(screenshot);
            Debug.Log(string.Format(
                "[PlayerDownedSmoke] path={0} defeated={1} remaining={2:F1}",
                path,
                Player != null && Player.IsDefeatedForRun,
                Player?.DeathCountdownRemaining ?? -1f));
            yield return null;
            Application.Quit(0);
        }
    }
}
