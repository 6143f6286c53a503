/*
 * Per-player network component for a co-op session, built on Unity Netcode's NetworkBehaviour. On
 * spawn it registers itself in ActivePlayers, attaches or reuses a CharacterVisual and
 * SpecialistPartyBoonAura, subscribes handlers to its replicated values, and immediately presents
 * the current presentation states. Update branches by role each frame. The server samples position
 * history and calls UpdateServerRevive and UpdateServerSkillRelease. The owner reconciles survival
 * presentation, mirrors downed state and submits its own state, then returns. Every other instance
 * turns the replicated position into smoothed locomotion for its visual and runs the revive
 * presentations. Most public properties read replicated values with clamping or conversion, or
 * forward visual counters with a default when no visual exists.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Bririno.Ascent
{
    [RequireComponent(typeof(NetworkObject))]
    public sealed partial class CoopNetworkPlayer : NetworkBehaviour
    {
        private const double ReviveOwnerLeaseDuration = 0.45;
        /// <summary>
        /// 0.06666667 seconds is one fifteenth of a second.
        /// </summary>
        private const float SendInterval = 0.06666667f;
        private const float VisualTeleportDistance = 2.5f;
        private const float VisualJitterSpeed = 0.35f;
        /// <summary>
        /// Time constant in seconds for the exponential velocity blend. At 60 fps one frame blends
        /// 1 - exp(-0.0167 / 0.08), about 0.19, of the way toward the new raw velocity.
        /// </summary>
        private const float VisualVelocitySmoothing = 0.08f;
        /// <summary>
        /// Set in OnNetworkSpawn. Before spawn it is null, which is why the forwarding properties
        /// below fall back to zero, false or the transform position.
        /// </summary>
        private CharacterVisual visual;
        private SpecialistPartyBoonAura specialistPartyBoonAura;
        private PlayerHero localHero;
        /// <summary>
        /// Filter state for remote locomotion: the position seen last frame and the smoothed ground
        /// velocity. Both are reset in OnNetworkSpawn so the first remote frame measures from the
        /// spawn point.
        /// </summary>
        private Vector3 lastVisualPosition;
        private Vector3 filteredVisualVelocity;
        private float sendRemaining;
        private float remoteReviveApproachReleaseRemaining;
        private float remoteReviveApproachPhase;
        private bool remoteReviveApproachPresented;
        private bool remoteReviveApproachHoldingRelease;
        private int lastAttacks;
        private int lastDashes;
        private int lastSkills;
        private int localActionSequence;
        private int resolvedHostileAttackCount;
        private int nextResolvedHostileAttack;
        private int latestResolvedHostileAttackSequence;
        private int presentedDashSequence;
        private int presentedAttackSequence;
        private bool ownerInitialized;
        private bool buildInitialized;
        private bool restorePending;
        private bool roleInitialized;
        private bool readySubmitted;
        /// <summary>
        /// Server-time bounds of the dash invulnerability window.
        /// ServerDashInvulnerabilityRemaining measures from dashInvulnerableUntil.
        /// </summary>
        private double dashInvulnerableFrom;
        private double dashInvulnerableUntil;
        private int serverLumiComboStep;
        private double serverLumiComboExpires;
        private bool serverNoxPerfectDodgeRune;
        private bool serverPerfectDodgeRewardedThisDash;
        private bool serverTrinityRetaliationRewardedThisDash;
        private int serverSurvivalSequence;
        private int serverDownedPresentationSequence;
        private int presentedDownedPresentationSequence;
        private int presentedSkillPresentationSequence;
        private int publishedSkillReleaseSequence;
        private int presentedSkillReleaseSequence;
        private int serverReviveInterruptionSequence;
        private int presentedReviveInterruptionSequence;
        private double nextServerHistorySample;
        private Vector3 serverDownedHitSource;
        private NetworkSurvivalEvent pendingOwnerSurvivalPresentation;
        /// <summary>
        /// Simulated network conditions in seconds, read from the command line by
        /// ConfigureMotionSimulation. Zero means that simulation is off.
        /// </summary>
        private float simulatedStateDelay;
        private float simulatedDownedMirrorDelay;
        private float simulatedSurvivalPresentationDelay;
        private float nextSurvivalPresentationTime;
        /// <summary>
        /// Drop cadence for simulated state loss, clamped to 0-100. Zero disables dropping.
        /// </summary>
        private int simulatedDropEvery;
        private int simulatedStateSequence;
        private int simulatedStatesDropped;
        private Vector3 developmentCombatPosition;
        private double developmentCombatPositionUntil;
        private double developmentReviveProbeUntil;
        /// <summary>
        /// Diagnostics written only by UpdateRemoteVisualLocomotion on non-owner instances. They
        /// count filter teleport resets and jitter suppressions, and record the highest smoothed
        /// speed reached.
        /// </summary>
        public int DevelopmentVisualJitterSuppressions { get; private set; }
        public int DevelopmentVisualTeleportResets { get; private set; }
        public float DevelopmentMaximumFilteredVisualSpeed { get; private set; }

        /// <summary>
        /// Sends only from a spawned client-side owner that is not also the server. On a host, the
        /// host's own player never reports a result.
        /// </summary>
        public void DevelopmentSubmitFocusedSmokeResult(bool passed)
        {
            // The server-bound RPC is owner-invokable, so this instance must be the owner before
            // calling it.
            if (IsSpawned && IsOwner && !IsServer) SubmitFocusedSmokeResultRpc(passed);
        }

        /// <summary>
        /// Runs only on the server for a player object it does not own, so the request goes to the
        /// remote client that owns this object.
        /// </summary>
        public void DevelopmentRequestFocusedSmokeResult()
        {
            if (IsSpawned && IsServer && !IsOwner) RequestFocusedSmokeResultRpc();
        }

        [Rpc(SendTo.Owner)]
        private void RequestFocusedSmokeResultRpc(RpcParams rpcParams = default)
        {
            // Acts only on a pure client that owns this object, and only when the sender is client
            // id 0, which is the server's client id in Netcode. Anything else is ignored.
            if (!IsOwner || IsServer || rpcParams.Receive.SenderClientId != 0) return;
            FindFirstObjectByType<NetworkSessionLauncher>()?.DevelopmentReceiveFocusedHostReady();
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void SubmitFocusedSmokeResultRpc(bool passed, RpcParams rpcParams = default)
        {
            // Besides the owner-only invoke permission, the sender id must match this object's
            // owner. This way the result is attributed to the client that owns this player.
            if (rpcParams.Receive.SenderClientId != OwnerClientId) return;
            FindFirstObjectByType<NetworkSessionLauncher>()?.DevelopmentReceiveFocusedSmokeResult(this, passed);
        }


        /// <summary>
        /// Clamps a replicated value that is out of range into a valid catalog index. For example,
        /// with three roles a value of 7 reads as role 2 and -1 reads as role 0.
        /// </summary>
        public HeroRoleId RoleId => (HeroRoleId)Mathf.Clamp(roleId.Value, 0, HeroRoleCatalog.All.Count - 1);
        public CharacterVisual PresentationVisual => visual;
        public IxdetraCosmeticId CosmeticId =>
            (IxdetraCosmeticId)Mathf.Clamp(cosmeticId.Value, 0, IxdetraCosmeticCatalog.All.Count - 1);
        public float Health => health.Value;
        public float MaxHealth => MaximumHealth;
        /// <summary>
        /// Returns 0 when maximum health is not positive, which avoids dividing by zero. Otherwise
        /// it clamps to 0-1: 30 of 120 gives 0.25, and overheal reads as 1.
        /// </summary>
        public float HealthFraction => MaximumHealth <= 0f ? 0f : Mathf.Clamp01(health.Value / MaximumHealth);
        /// <summary>
        /// Downed is derived from health, at or below zero, rather than stored as a separate flag.
        /// </summary>
        public bool IsDowned => health.Value <= 0f;
        public bool IsLateResultReturn => resultLobbyOnly.Value;
        public float ReviveProgress => reviveProgress.Value;
        public ulong ReviveOwnerClientId => reviveOwnerClientId.Value;
        public ulong RevivePresentationTargetId => revivePresentationTargetId.Value;
        /// <summary>
        /// Without a visual, revive contact falls back to a point 0.55 m above the player's origin.
        /// </summary>
        public Vector3 ReviveContactPosition =>
            visual != null ? visual.ReviveContactPosition : transform.position + Vector3.up * 0.55f;
        public bool ReviveApproachPresentationActive => visual?.ReviveApproachActive ?? false;
        public float ReviveApproachPresentationPhase => visual?.ReviveApproachPhase ?? 0f;
        public int ReviveApproachFootLocks => visual?.ReviveApproachFootLocks ?? 0;
        public bool DevelopmentReviveApproachAnimationActive =>
            visual?.DevelopmentReviveApproachAnimationActive ?? false;
        public bool DevelopmentOwnerStateInitialized => roleInitialized;
        public int DevelopmentOwnerStateSubmissions { get; private set; }
        public int DevelopmentOwnerStatesReceived { get; private set; }
        public int DevelopmentReviveApproachSubmissions { get; private set; }
        public int DevelopmentReviveApproachStatesReceived { get; private set; }
        public int DevelopmentReviveApproachReleaseHolds { get; private set; }
        public float DevelopmentMaximumReviveApproachPhaseStep { get; private set; }
        public int DevelopmentServerDashAuthorizations { get; private set; }
        public int DevelopmentServerDashCooldownRejections { get; private set; }
        public NetworkReviveInterruptionReason LastReviveInterruptionReason => reviveInterruptionEvent.Value.Reason;
        public int LastReviveInterruptionSequence => reviveInterruptionEvent.Value.Sequence;
        /// <summary>
        /// True only on the owner, for 1.5 s of server time after the event's ServerTime. An
        /// interruption stamped at 10.0 stays visible until 11.5, and a reason of None never shows.
        /// </summary>
        public bool ReviveInterruptionVisible =>
            IsOwner
            && reviveInterruptionEvent.Value.Reason != NetworkReviveInterruptionReason.None
            && CurrentServerTime - reviveInterruptionEvent.Value.ServerTime <= 1.5;
        /// <summary>
        /// None and any reason not listed map to an empty label.
        /// </summary>
        public string ReviveInterruptionLabel => reviveInterruptionEvent.Value.Reason switch
        {
            NetworkReviveInterruptionReason.Moved => "MOVED",
            NetworkReviveInterruptionReason.Action => "ACTION",
            NetworkReviveInterruptionReason.Hit => "HIT",
            _ => string.Empty
        };
        public string ReviveOwnerDisplayName
        {
            get
            {
                // ulong.MaxValue marks that no one is reviving. Otherwise the name comes from the
                // first spawned active player whose owner client id matches. It stays empty if
                // that client's player is gone.
                if (reviveOwnerClientId.Value == ulong.MaxValue) return string.Empty;
                foreach (CoopNetworkPlayer player in ActivePlayers)
                {
                    if (player != null && player.IsSpawned
                        && player.OwnerClientId == reviveOwnerClientId.Value)
                        return player.DisplayName;
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Reports 0 whenever health is above zero, even if downedUntil still lies in the future.
        /// </summary>
        public float DownedTimeRemaining => IsDowned ? ServerRemaining(downedUntil.Value) : 0f;
        public float DownedDuration => downedDuration.Value;
        /// <summary>
        /// Guard and party shield are active exactly while their remaining server time is above
        /// zero.
        /// </summary>
        public bool IsGuarding => ServerRemaining(guardUntil.Value) > 0f;
        public bool IsPartyShielded => ServerRemaining(partyShieldUntil.Value) > 0f;
        public bool IsReviveProtected => ReviveProtectionRemaining > 0f;
        public float ReviveProtectionRemaining => ServerRemaining(reviveProtectionUntil.Value);
        public bool ReviveProtectionAuraActive => visual?.ReviveProtectionAuraActive ?? false;
        public int ReviveProtectionAuraPresentations => visual?.ReviveProtectionAuraPresentations ?? 0;
        public int ReviveProtectionResultAuraPresentations =>
            visual?.ReviveProtectionResultAuraPresentations ?? 0;
        public int ReviveProtectionResultAuraTimelineSeeks =>
            visual?.ReviveProtectionResultAuraTimelineSeeks ?? 0;
        public double ReviveProtectionFromServerTime => reviveProtectionFrom.Value;
        public double ReviveProtectionUntilServerTime => reviveProtectionUntil.Value;
        public int ReviveProtectionResultAuraLateSkipped =>
            visual?.ReviveProtectionResultAuraLateSkipped ?? 0;
        public bool ReviveProtectionEndingWarningActive =>
            visual?.ReviveProtectionEndingWarningActive ?? false;
        public int ReviveProtectionEndingWarnings =>
            visual?.ReviveProtectionEndingWarnings ?? 0;
        public int ReviveProtectionEndingWarningTimelineSeeks =>
            visual?.ReviveProtectionEndingWarningTimelineSeeks ?? 0;
        public float LastReviveProtectionEndingWarningPresentationAge =>
            visual?.LastReviveProtectionEndingWarningPresentationAge ?? 0f;
        public float SkillCooldownRemaining => ServerRemaining(skillReadyAt.Value);
        /// <summary>
        /// Computed from the clamped role and the current build code rather than read from a
        /// replicated value, so a build change alters the duration at once.
        /// </summary>
        public float SkillCooldownDuration =>
            NetworkCombatRules.Cooldown(HeroRoleCatalog.Get(RoleId), BuildCode, NetworkDamageKind.Skill);
        public bool IsSkillReady => SkillCooldownRemaining <= 0f;
        /// <summary>
        /// Only the low 8 bits of the token encode the action. For example, a token of 0x0305 reads
        /// as action 5, and the higher bits are ignored here.
        /// </summary>
        public NetworkCombatAction LastAction => (NetworkCombatAction)(byte)(actionToken.Value & 255);
        public uint BuildCode => buildCode.Value;
        public string UserId => userId.Value.ToString();
        /// <summary>
        /// Keeps the fixed-size network string, avoiding the managed string allocation that UserId
        /// makes on every read.
        /// </summary>
        public FixedString64Bytes StableUserId => userId.Value;
        public string DisplayName => displayName.Value.ToString();
        public int RestoreRevision => restoreRevision.Value;
        public int BlessingSelectionToken => blessingSelectionToken.Value;
        public bool PartyReady => partyReady.Value;
        public bool RematchReady => rematchReady.Value;
        public float ContributionDamage => contributionDamage.Value;
        public float ContributionDefense => contributionDefense.Value;
        public int ContributionControl => contributionControl.Value;
        public int ServerAttackHits { get; private set; }
        public int ServerAttackDodges { get; private set; }
        public int ServerTrinityRetaliationDodges { get; private set; }
        public float ServerTrinityRetaliationHealing { get; private set; }
        public int ServerBramDefenseActivations { get; private set; }
        public int ServerBramTauntTargets { get; private set; }
        public int ApprovedPartyCommands { get; private set; }
        public int RejectedPartyCommands { get; private set; }
        public int ServerReviveHandoffs { get; private set; }
        public int ServerConcurrentRevivesRejected { get; private set; }
        public int ServerReviveInterruptions { get; private set; }
        public int ServerReviveProtectionRejects { get; private set; }
        public int ServerStalePreReviveAttackRejects { get; private set; }

        public ulong ServerReviveTargetNetworkObjectId => reviveTargetNetworkObjectId;
        public int LatestResolvedHostileAttackSequence => latestResolvedHostileAttackSequence;
        /// <summary>
        /// Reads 0 when no NetworkManager is present, so time-based properties still evaluate
        /// instead of throwing.
        /// </summary>
        public double CurrentServerTime =>
            NetworkManager == null ? 0d : NetworkManager.ServerTime.Time;
        /// <summary>
        /// Clamped at zero. With an end time of 12.3 and a server time of 12.0 this reports 0.3,
        /// and after 12.3 it reports 0.
        /// </summary>
        public float ServerDashInvulnerabilityRemaining =>
            Mathf.Max(0f, (float)(dashInvulnerableUntil - CurrentServerTime));
        /// <summary>
        /// Recomputed from the role and build on every read, so HealthFraction follows build
        /// changes without a separate replicated maximum.
        /// </summary>
        private float MaximumHealth => NetworkCombatRules.MaximumHealth(RoleId, buildCode.Value);
        public NetworkSurvivalOutcome LastSurvivalOutcome => survivalEvent.Value.Outcome;
        public NetworkEnemyAction LastSurvivalAction => survivalEvent.Value.AttackAction;
        public int LastSurvivalSequence => survivalEvent.Value.Sequence;
        public int LastPresentedSurvivalSequence { get; private set; }
        public int OwnerSurvivalActionMask { get; private set; }
        public int OwnerSurvivalHitActionMask { get; private set; }
        public int OwnerSurvivalDodgeActionMask { get; private set; }
        public float LastSurvivalPresentationAge { get; private set; }
        public float MaximumSurvivalPresentationAge { get; private set; }
        public int OwnerSurvivalPresentations { get; private set; }
        public int LastOwnerSurvivalFeedbackSequence { get; private set; }
        public NetworkSurvivalOutcome LastOwnerSurvivalFeedbackOutcome { get; private set; }
        public int OwnerSurvivalAudioSignalsPlayed { get; private set; }
        public int OwnerSurvivalAudioLateSignalsSkipped { get; private set; }
        public int OwnerSurvivalHapticsPlayed { get; private set; }
        public int OwnerSurvivalHapticsLateSkipped { get; private set; }
        public int OwnerSurvivalCameraImpulsesPlayed { get; private set; }
        public int OwnerSurvivalCameraImpulsesLateSkipped { get; private set; }
        public int OwnerSurvivalOutcomeMask { get; private set; }
        public int OwnerSynchronizedSurvivalActionMask { get; private set; }
        public int OwnerSynchronizedSurvivalVfxActionMask { get; private set; }
        public int OwnerSynchronizedSurvivalAnimationActionMask { get; private set; }
        public int OwnerSurvivalVfxPresentations { get; private set; }
        public int OwnerSurvivalVfxLateSkipped { get; private set; }
        public int OwnerSurvivalAfterimagesSeeked { get; private set; }
        public int OwnerSurvivalAfterimagesLateSkipped { get; private set; }
        public bool LastOwnerSurvivalVfxSynchronized { get; private set; }
        public int OwnerSurvivalHitReactionPresentations { get; private set; }
        public int OwnerSurvivalHitReactionSeeks { get; private set; }
        public int OwnerSurvivalHitReactionLateSkipped { get; private set; }
        public bool LastOwnerSurvivalAnimationSynchronized { get; private set; }
        public int OwnerReviveProtectionAuraPresentations { get; private set; }
        public int OwnerReviveProtectionAuraTimelineSeeks { get; private set; }
        public int OwnerReviveProtectionAuraLateSkipped { get; private set; }
        public bool LastOwnerReviveProtectionAuraSynchronized { get; private set; }
        public bool LastOwnerSurvivalAudioPlayed { get; private set; }
        public bool LastOwnerSurvivalAudioLateSkipped { get; private set; }
        public bool LastOwnerSurvivalHapticPlayed { get; private set; }
        public bool LastOwnerSurvivalHapticLateSkipped { get; private set; }
        public bool LastOwnerSurvivalCameraPlayed { get; private set; }
        public bool LastOwnerSurvivalCameraLateSkipped { get; private set; }
        public int LastDownedPresentationSequence => downedPresentationState.Value.Sequence;
        public int RemoteSkillWindupPresentations { get; private set; }
        public int RemoteSkillWindupTimelineSeeks { get; private set; }
        public int RemoteSkillWindupLateSkipped { get; private set; }
        public int RemoteSkillWindupCancellations { get; private set; }
        public float MaximumRemoteSkillWindupAge { get; private set; }
        public int RemoteSkillReleasePresentations { get; private set; }
        public int RemoteSkillReleaseTimelineSeeks { get; private set; }
        public int RemoteSkillReleaseLateSkipped { get; private set; }
        public int RemoteSkillReleaseRoleMask { get; private set; }
        public int RemoteNoxProjectilesSpawned { get; private set; }
        public int RemoteDirectionalActionPresentations =>
            visual?.NetworkDirectionalActionPresentations ?? 0;
        public int RemoteActionLocomotionInterruptions =>
            visual?.NetworkActionLocomotionInterruptions ?? 0;
        public float MinimumRemoteActionDirectionAlignment =>
            visual?.MinimumNetworkActionDirectionAlignment ?? 0f;

        public int RemoteDashPresentations { get; private set; }
        public int RemoteDashAfterimages { get; private set; }
        public int RemoteDashCancelPresentations { get; private set; }
        public int RemoteDashLateSkips { get; private set; }
        public float MaximumRemoteDashPresentationAge { get; private set; }
        public int RemoteDashTimelineSeeks => visual?.NetworkDashTimelineSeeks ?? 0;

        public int RemoteAttackPresentations { get; private set; }
        public int RemoteAttackLateSkips { get; private set; }
        public int RemoteAttackTimelineSeeks => visual?.NetworkAttackTimelineSeeks ?? 0;
        public int RemoteAttackComboMask { get; private set; }
        public float MaximumRemoteAttackPresentationAge { get; private set; }

        public int RemoteNoxBasicProjectilesSpawned { get; private set; }
        public int RemoteNoxBasicProjectileLateSkips { get; private set; }
        public float MaximumRemoteSkillReleaseAge { get; private set; }
        public int DownedPresentationsPlayed { get; private set; }
        public int RevivePresentationsPlayed { get; private set; }
        public int StaleDownedPresentationsRejected { get; private set; }

        /// <summary>
        /// Spawn order matters. The visual must exist before ConfigureVisual and before the aura is
        /// configured with it. Handlers are subscribed before the current states are presented, and
        /// remote filter state is seeded from the spawn position.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            // The containment check keeps a player from being listed twice if spawn runs again for
            // the same instance.
            if (!ActivePlayers.Contains(this)) ActivePlayers.Add(this);
            // Reuses a CharacterVisual already on the object and adds one only when none exists.
            visual = GetComponent<CharacterVisual>();
            if (visual == null) visual = gameObject.AddComponent<CharacterVisual>();
            ConfigureVisual(roleId.Value);
            // The aura is found or added the same way, and it receives this player and the visual
            // just resolved.
            specialistPartyBoonAura = GetComponent<SpecialistPartyBoonAura>();
            if (specialistPartyBoonAura == null)
                specialistPartyBoonAura = gameObject.AddComponent<SpecialistPartyBoonAura>();
            specialistPartyBoonAura.Configure(this, visual);
            // Every subscription here has a matching unsubscription in OnNetworkDespawn. Add or
            // remove handlers in both places together.
            roleId.OnValueChanged += OnRoleChanged;
            cosmeticId.OnValueChanged += OnCosmeticChanged;
            health.OnValueChanged += OnHealthChanged;
            survivalEvent.OnValueChanged += OnSurvivalEventChanged;
            downedPresentationState.OnValueChanged += OnDownedPresentationChanged;
            attackPresentationState.OnValueChanged += OnAttackPresentationChanged;
            dashPresentationState.OnValueChanged += OnDashPresentationChanged;
            skillPresentationState.OnValueChanged += OnSkillPresentationChanged;
            skillReleaseState.OnValueChanged += OnSkillReleaseChanged;
            reviveInterruptionEvent.OnValueChanged += OnReviveInterruptionChanged;
            revivePresentationTargetId.OnValueChanged += OnRevivePresentationTargetChanged;
            reviveProtectionUntil.OnValueChanged += OnReviveProtectionChanged;
            actionToken.OnValueChanged += OnActionChanged;
            restoreRevision.OnValueChanged += OnRestoreRevisionChanged;
            lastVisualPosition = transform.position;
            filteredVisualVelocity = Vector3.zero;
            // The server seeds its position history with the spawn sample and schedules the next
            // one 1/30 s later, matching the cadence kept in Update.
            if (IsServer)
            {
                double now = NetworkManager.ServerTime.Time;
                serverPositionHistory.Record(now, transform.position);
                nextServerHistorySample = now + 1d / 30d;
            }
            // Applies the replicated states that already exist at spawn. The subscribed handlers
            // only react to later changes, so a late joiner would otherwise miss an ongoing
            // downed, attack, dash or skill presentation.
            PresentDownedState(downedPresentationState.Value);
            PresentAttackPresentation(attackPresentationState.Value);
            PresentDashPresentation(dashPresentationState.Value);
            PresentSkillPresentation(skillPresentationState.Value);
            PresentSkillRelease(skillReleaseState.Value);
            ConfigureMotionSimulation();
            if (IsOwner)
            {
                // A positive restore revision means this owner is returning with saved state, so a
                // restore is marked as pending.
                restorePending = restoreRevision.Value > 0;
                FindLocalHero();
            }
        }

        /// <summary>
        /// Runs cleanup in reverse. The server captures reconnect state while this player still
        /// holds its replicated values, then the skill presentation is cancelled and the player is
        /// removed from ActivePlayers.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            if (IsServer) FindFirstObjectByType<NetworkSessionLauncher>()?.CaptureReconnectState(this);
            visual?.CancelSkillPresentation();
            ActivePlayers.Remove(this);
            // Mirrors the subscriptions in OnNetworkSpawn one for one, so that replicated value
            // changes after despawn do not call into this instance.
            roleId.OnValueChanged -= OnRoleChanged;
            cosmeticId.OnValueChanged -= OnCosmeticChanged;
            health.OnValueChanged -= OnHealthChanged;
            survivalEvent.OnValueChanged -= OnSurvivalEventChanged;
            downedPresentationState.OnValueChanged -= OnDownedPresentationChanged;
            attackPresentationState.OnValueChanged -= OnAttackPresentationChanged;
            dashPresentationState.OnValueChanged -= OnDashPresentationChanged;
            skillPresentationState.OnValueChanged -= OnSkillPresentationChanged;
            skillReleaseState.OnValueChanged -= OnSkillReleaseChanged;
            reviveInterruptionEvent.OnValueChanged -= OnReviveInterruptionChanged;
            revivePresentationTargetId.OnValueChanged -= OnRevivePresentationTargetChanged;
            reviveProtectionUntil.OnValueChanged -= OnReviveProtectionChanged;
            actionToken.OnValueChanged -= OnActionChanged;
            restoreRevision.OnValueChanged -= OnRestoreRevisionChanged;
        }


        /// <summary>
        /// Returns true only when the visual reports the reaction as played and its
        /// authored-trigger counter rose by exactly one. A reaction played without an authored
        /// trigger, or one that fired several, returns false. A reaction kind not listed also
        /// returns false.
        /// </summary>
        public bool PresentBossRuneReaction(
            BossRuneCharacterReaction reaction,
            Vector3 sourcePosition,
            Vector3 threatDirection,
            float presentationAge = 0f)
        {
            if (visual == null) return false;
            // The counter is read before playing so the result can confirm that this call, and
            // only this call, fired an authored trigger.
            int beforeTriggers = visual.BossRuneAuthoredReactionTriggersPlayed;
            bool played = reaction switch
            {
                BossRuneCharacterReaction.HitStagger =>
                    visual.PlayBossRuneHitStagger(sourcePosition, presentationAge),
                BossRuneCharacterReaction.DodgeRecovery =>
                    visual.PlayBossRuneDodgeRecovery(threatDirection, presentationAge),
                BossRuneCharacterReaction.InterceptGuard =>
                    visual.PlayBossRuneInterceptGuard(sourcePosition, presentationAge),
                _ => false
            };
            return played && visual.BossRuneAuthoredReactionTriggersPlayed == beforeTriggers + 1;
        }

        public int BossRuneSocketAccentPresentations =>
            visual?.BossRuneSocketAccentPresentations ?? 0;
        public int BossRuneSocketTrailPresentations =>
            visual?.BossRuneSocketTrailPresentations ?? 0;
        public int BossRuneContactSocketPresentations =>
            visual?.BossRuneContactSocketPresentations ?? 0;
        public int BossRuneContactSocketMask =>
            visual?.BossRuneContactSocketMask ?? 0;
        public int BossRuneDodgeAfterimagePresentations =>
            visual?.BossRuneDodgeAfterimagePresentations ?? 0;
        /// <summary>
        /// Without a visual, the last contact falls back to the player's current position.
        /// </summary>
        public Vector3 LastBossRuneContactPosition =>
            visual?.LastBossRuneContactPosition ?? transform.position;
        public BossRuneContactSocket LastBossRuneContactSocket =>
            visual?.LastBossRuneContactSocket ?? BossRuneContactSocket.None;
        public int BramGuardImpactPresentations => visual?.BramGuardImpactPresentations ?? 0;
        public int BossRuneImpactHolds => visual?.BossRuneImpactHolds ?? 0;
        public int BossRuneImpactHoldLateSkips => visual?.BossRuneImpactHoldLateSkips ?? 0;
        public float LastBossRuneImpactHoldDuration =>
            visual?.LastBossRuneImpactHoldDuration ?? 0f;
        public int BossRuneRoleGlyphPresentations => visual?.BossRuneRoleGlyphPresentations ?? 0;
        public float LastBossRuneRoleGlyphPresentationAge =>
            visual?.LastBossRuneRoleGlyphPresentationAge ?? 0f;
        public float MaximumBossRuneRoleGlyphScreenDiameter =>
            visual?.MaximumBossRuneRoleGlyphScreenDiameter ?? 0f;
        public float MaximumBossRuneRoleGlyphLineWidth =>
            visual?.MaximumBossRuneRoleGlyphLineWidth ?? 0f;
        public float MaximumBossRuneRoleGlyphLodScale =>
            visual?.MaximumBossRuneRoleGlyphLodScale ?? 0f;
        public float LastBossRunePresentationAge => visual?.LastBossRunePresentationAge ?? 0f;
        public int BossRuneAuthoredReactionSeekApplications =>
            visual?.BossRuneAuthoredReactionSeekApplications ?? 0;
        public float MaximumBossRuneAuthoredReactionSeekError =>
            visual?.MaximumBossRuneAuthoredReactionSeekError ?? 0f;
        public int BossRuneLatePresentationsSkipped => visual?.BossRuneLatePresentationsSkipped ?? 0;

        /// <summary>
        /// Without a visual, the contact position for any reaction falls back to the player's
        /// origin.
        /// </summary>
        public Vector3 GetBossRuneContactPosition(BossRuneCharacterReaction reaction) =>
            visual != null ? visual.GetBossRuneContactPosition(reaction) : transform.position;

        public string DevelopmentRuneContactReadout(BossRuneCharacterReaction reaction) =>
            visual != null ? visual.DevelopmentRuneContactReadout(reaction) : string.Empty;

        public bool PresentBossRuneTargetHandoffPose(bool acquired, Vector3 counterpartPosition) =>
            visual != null && visual.PlayBossRuneTargetHandoffPose(acquired, counterpartPosition);

        public void PresentBossRuneReadabilityOffset(Vector3 worldOffset, float duration) =>
            visual?.ShowBossRuneReadabilityOffset(worldOffset, duration);

        /// <summary>
        /// These aura readouts report zero when no aura component has been resolved.
        /// </summary>
        public int SpecialistPartyBoonAuraMask => specialistPartyBoonAura?.ActiveMask ?? 0;
        public uint SpecialistPartyBoonAuraBuildCode => specialistPartyBoonAura?.ObservedBuildCode ?? 0u;
        public int SpecialistPartyBoonAuraRenderers => specialistPartyBoonAura?.ActiveRendererCount ?? 0;
        /// <summary>
        /// The same contract the aura review checks: anchors independent of the model, the mobile
        /// renderer cap and the active bounds.
        /// </summary>
        public bool SpecialistPartyBoonAuraContractReady =>
            specialistPartyBoonAura != null
            && specialistPartyBoonAura.ModelIndependentAnchorsReady
            && specialistPartyBoonAura.MobileRendererCapReady
            && specialistPartyBoonAura.ActiveBoundsReady;

        /// <summary>
        /// Only a non-owner instance with a visual runs the remote directional action probe. The
        /// owner always returns false.
        /// </summary>
        public bool DevelopmentProbeRemoteDirectionalAction() =>
            !IsOwner && visual != null && visual.DevelopmentProbeNetworkDirectionalAction();

        /// <summary>
        /// Empty when every simulation setting is off. Otherwise it reads as, for example, "SIM
        /// 150MS / DOWN 0MS / SURV 0MS / DROP 1:0 / 0", with DROP 1:0 shown when dropping is off
        /// but a delay is on.
        /// </summary>
        public string MotionSimulationSummary
        {
            get
            {
                if (simulatedStateDelay <= 0f && simulatedDownedMirrorDelay <= 0f
                    && simulatedSurvivalPresentationDelay <= 0f && simulatedDropEvery <= 0)
                    return string.Empty;
                return $"SIM {simulatedStateDelay * 1000f:0}MS / "
                    + $"DOWN {simulatedDownedMirrorDelay * 1000f:0}MS / "
                    + $"SURV {simulatedSurvivalPresentationDelay * 1000f:0}MS / "
                    + $"DROP 1:{simulatedDropEvery} / {simulatedStatesDropped}";
            }
        }

        /// <summary>
        /// Caches the hero once it is found. It prefers AscentGame's Player and falls back to any
        /// PlayerHero in the scene. It returns false while none exists, so callers can try again
        /// later.
        /// </summary>
        private bool FindLocalHero()
        {
            if (localHero != null) return true;
            // Only the owner drives a local hero; every other instance is a remote presentation.
            if (!IsOwner) return false;
            AscentGame game = FindFirstObjectByType<AscentGame>();
            localHero = game != null && game.Player != null ? game.Player : FindFirstObjectByType<PlayerHero>();
            return localHero != null;
        }

        /// <summary>
        /// Scans every command-line argument. The first matching prefix whose value parses sets
        /// that setting, and a repeated argument overwrites the earlier one. For example,
        /// "-ascentNetworkMotionDelayMs=150" gives 0.15 s, and 5000 is clamped to 2.0 s.
        /// </summary>
        private void ConfigureMotionSimulation()
        {
            foreach (string argument in Environment.GetCommandLineArgs())
            {
                // Delays are given in milliseconds and clamped to 0-2000 ms; zero leaves that
                // simulation off.
                if (TryReadSimulationArgument(argument, "-ascentNetworkMotionDelayMs=", out int motionDelay))
                    simulatedStateDelay = Mathf.Clamp(motionDelay, 0, 2000) / 1000f;
                else if (TryReadSimulationArgument(argument, "-ascentNetworkBleedoutMirrorDelayMs=", out int mirrorDelay))
                    simulatedDownedMirrorDelay = Mathf.Clamp(mirrorDelay, 0, 2000) / 1000f;
                else if (TryReadSimulationArgument(argument, "-ascentNetworkSurvivalDelayMs=", out int survivalDelay))
                    simulatedSurvivalPresentationDelay = Mathf.Clamp(survivalDelay, 0, 2000) / 1000f;
                else if (TryReadSimulationArgument(argument, "-ascentNetworkMotionDropEvery=", out int dropEvery))
                    simulatedDropEvery = Mathf.Clamp(dropEvery, 0, 100);
            }
            // Logs only when at least one simulation setting is active.
            if (!string.IsNullOrEmpty(MotionSimulationSummary))
                Debug.Log($"[NetworkMotionSimulation] owner={OwnerClientId} {MotionSimulationSummary}");
        }

        /// <summary>
        /// The prefix match ignores case, so "-ASCENTNETWORKMOTIONDROPEVERY=4" yields 4. A null
        /// argument, another prefix, or a value that does not parse returns false and leaves the
        /// value at 0.
        /// </summary>
        private static bool TryReadSimulationArgument(string argument, string prefix, out int value)
        {
            value = 0;
            return argument != null && argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(argument.Substring(prefix.Length), out value);
        }

        /// <summary>
        /// Nothing runs until the object is spawned with a NetworkManager. On a host, its own
        /// player runs the server block and then the owner block, which returns before the remote
        /// locomotion and revive presentation code.
        /// </summary>
        private void Update()
        {
            if (!IsSpawned || NetworkManager == null) return;
            // The server block runs for every player object the server holds, including players
            // owned by remote clients.
            if (IsServer)
            {
                double now = NetworkManager.ServerTime.Time;
                // The history used for lag-compensated hits keeps one sample every 1/30 s.
                if (now >= nextServerHistorySample)
                {
                    serverPositionHistory.Record(now, transform.position);
                    nextServerHistorySample = now + 1d / 30d;
                }
                UpdateServerRevive();
                UpdateServerSkillRelease();
            }
            // The owner drives its own hero directly, so it skips the remote smoothing and revive
            // presentation below.
            if (IsOwner)
            {
                ReconcileOwnerSurvivalPresentation();
                MirrorOwnerDownedState();
                SubmitOwnerState();
                return;
            }
            // Only non-owner instances reach this point, and they animate from the replicated
            // transform alone.
            UpdateRemoteVisualLocomotion(Time.deltaTime);
            UpdateReviveChannelPresentation();
            UpdateReviveApproachPresentation();
        }

        /// <summary>
        /// Turns the replicated transform's frame-to-frame movement into an animation speed and
        /// facing. Speed is normalized by the role's move speed: 3 m/s against a move speed of 6
        /// gives 0.5, and a move speed of 0 gives 0.
        /// </summary>
        private void UpdateRemoteVisualLocomotion(float deltaTime)
        {
            if (visual == null) return;
            filteredVisualVelocity = FilterVisualVelocity(filteredVisualVelocity, lastVisualPosition,
                transform.position, deltaTime, out bool teleported, out bool jitterSuppressed);
            // Updated every frame, even after a teleport reset, so the next frame measures from
            // the corrected position instead of reporting the jump again.
            lastVisualPosition = transform.position;
            if (teleported) DevelopmentVisualTeleportResets++;
            if (jitterSuppressed) DevelopmentVisualJitterSuppressions++;
            float speed = filteredVisualVelocity.magnitude;
            DevelopmentMaximumFilteredVisualSpeed = Mathf.Max(DevelopmentMaximumFilteredVisualSpeed, speed);
            float moveSpeed = HeroRoleCatalog.Get(RoleId).MoveSpeed;
            // Below 0.01 m/s the current forward direction is passed instead of a near-zero
            // velocity, which keeps the facing from snapping.
            visual.SetMovement(moveSpeed > 0f ? speed / moveSpeed : 0f,
                speed > 0.01f ? filteredVisualVelocity : transform.forward);
        }

        /// <summary>
        /// Smooths the ground velocity a remote hero shows from its replicated position. A step
        /// longer than 2.5 m is a correction and restarts the filter at rest; a step slower than
        /// 0.35 m/s is interpolation wobble and reads as standing still.
        /// </summary>
        private static Vector3 FilterVisualVelocity(Vector3 filtered, Vector3 previous, Vector3 current,
            float deltaTime, out bool teleported, out bool jitterSuppressed)
        {
            teleported = false;
            jitterSuppressed = false;
            // A zero or negative frame time, as on a paused frame, returns the previous filtered
            // velocity unchanged and avoids dividing by zero.
            if (deltaTime <= 0f) return filtered;
            Vector3 step = current - previous;
            // Vertical movement is removed, so jumps and falls do not drive the ground animation
            // speed.
            step.y = 0f;
            // The teleport test uses distance per frame, not speed. Any horizontal step over 2.5 m
            // resets the filter without smoothing.
            if (step.magnitude > VisualTeleportDistance)
            {
                teleported = true;
                return Vector3.zero;
            }
            // Example: 4 mm in 1/60 s is 0.24 m/s, under the 0.35 m/s jitter floor, so it becomes
            // zero.
            Vector3 raw = step / deltaTime;
            if (raw.magnitude < VisualJitterSpeed)
            {
                // Only counts as a suppression when there was some movement. A frame with exactly
                // zero movement is not counted.
                jitterSuppressed = raw.sqrMagnitude > 0f;
                raw = Vector3.zero;
            }
            // Exponential smoothing with a 0.08 s time constant, independent of the frame rate.
            return Vector3.Lerp(filtered, raw, 1f - Mathf.Exp(-deltaTime / VisualVelocitySmoothing));
        }

        /// <summary>
        /// Self-check of the filter that needs no network. It returns true only when steady
        /// walking, wobble and teleport cases all behave as the filter intends, and it logs the
        /// measured speed.
        /// </summary>
        public static bool DevelopmentProbeVisualLocomotionFilter()
        {
            const float delta = 1f / 60f;
            Vector3 filtered = Vector3.zero;
            Vector3 position = Vector3.zero;
            bool teleported, jitterSuppressed;
            // Half a second of steady 5 m/s travel must settle within 0.25 m/s of that speed.
            for (int frame = 0; frame < 30; frame++)
            {
                Vector3 next = position + Vector3.forward * (5f * delta);
                filtered = FilterVisualVelocity(filtered, position, next, delta, out teleported, out jitterSuppressed);
                position = next;
            }
            // Each 1/60 s frame keeps about exp(-0.208) of the old value, so 30 frames leave
            // exp(-6.25), about 0.2% of the gap. The filter reaches about 4.99 m/s, inside the
            // 0.25 tolerance.
            bool walking = Mathf.Abs(filtered.magnitude - 5f) < 0.25f;
            // A 4 mm wobble within one frame is not movement.
            Vector3 wobble = FilterVisualVelocity(Vector3.zero, position, position + Vector3.right * 0.004f,
                delta, out teleported, out jitterSuppressed);
            // 0.004 m over 1/60 s is 0.24 m/s, below 0.35, so the wobble must be flagged as
            // suppressed, must not count as a teleport, and must return exactly zero.
            bool jitter = jitterSuppressed && !teleported && wobble == Vector3.zero;
            // A 6 m correction restarts at rest instead of sprinting across the gap.
            Vector3 reset = FilterVisualVelocity(filtered, position, position + Vector3.forward * 6f,
                delta, out teleported, out jitterSuppressed);
            // A 6 m step exceeds the 2.5 m limit, so the filter must report a teleport and return
            // zero velocity, even though it started from the settled walking speed.
            bool teleport = teleported && reset == Vector3.zero;
            Debug.Log($"[VisualLocomotionFilter] walking={walking}:{filtered.magnitude:F3} jitter={jitter} teleport={teleport}");
            // All three cases must pass for the probe to succeed.
            return walking && jitter && teleport;
        }
    }
}
