#if ASCENT_USE_NETCODE
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class CoopNetworkPlayer : NetworkBehaviour
    {
        public static readonly List<CoopNetworkPlayer> ActivePlayers = new List<CoopNetworkPlayer>();

        private readonly NetworkVariable<int> roleId = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> cosmeticId = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<float> health = new NetworkVariable<float>(100f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<double> guardUntil = new NetworkVariable<double>(0d, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<double> partyShieldUntil = new NetworkVariable<double>(0d, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<double> reviveProtectionFrom = new NetworkVariable<double>(0d, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<double> reviveProtectionUntil = new NetworkVariable<double>(0d, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<double> skillReadyAt = new NetworkVariable<double>(0d, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<float> reviveProgress = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<ulong> reviveOwnerClientId = new NetworkVariable<ulong>(ulong.MaxValue, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<ulong> revivePresentationTargetId = new NetworkVariable<ulong>(ulong.MaxValue, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<bool> reviveApproaching = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<NetworkReviveInterruptionEvent> reviveInterruptionEvent = new NetworkVariable<NetworkReviveInterruptionEvent>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<double> downedUntil = new NetworkVariable<double>(0d, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<float> downedDuration = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<NetworkSurvivalEvent> survivalEvent = new NetworkVariable<NetworkSurvivalEvent>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<NetworkDownedPresentationState> downedPresentationState = new NetworkVariable<NetworkDownedPresentationState>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<NetworkAttackPresentationState> attackPresentationState = new NetworkVariable<NetworkAttackPresentationState>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<NetworkDashPresentationState> dashPresentationState = new NetworkVariable<NetworkDashPresentationState>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<NetworkSkillPresentationState> skillPresentationState = new NetworkVariable<NetworkSkillPresentationState>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<NetworkSkillReleaseState> skillReleaseState = new NetworkVariable<NetworkSkillReleaseState>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<Vector3> actionDirection = new NetworkVariable<Vector3>(Vector3.forward, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> actionToken = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<uint> buildCode = new NetworkVariable<uint>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<FixedString64Bytes> userId = new NetworkVariable<FixedString64Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<FixedString64Bytes> displayName = new NetworkVariable<FixedString64Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> restoreRevision = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> blessingSelectionToken = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<bool> partyReady = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<bool> rematchReady = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<bool> resultLobbyOnly = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<float> contributionDamage = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<float> contributionDefense = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> contributionControl = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private readonly NetworkPositionHistory serverPositionHistory = new NetworkPositionHistory();
        private readonly int[] resolvedHostileAttacks = new int[32];
        private float lastRemotePerfectDodgeTime = -10f;
        private HeroRoleId lastSubmittedCosmeticRole = (HeroRoleId)(-1);
        private IxdetraCosmeticId lastSubmittedCosmetic = (IxdetraCosmeticId)(-1);
        private readonly Dictionary<int, AuthorizedCombatEvent> basicCombatEvents = new Dictionary<int, AuthorizedCombatEvent>();
        private readonly Dictionary<int, AuthorizedCombatEvent> skillCombatEvents = new Dictionary<int, AuthorizedCombatEvent>();
        private int highestBasicCombatSequence = -1;
        private int highestSkillCombatSequence = -1;
        private double latestBasicCombatTime = double.MinValue;
        private double lastServerDashTime = double.MinValue;
        private double lastServerSkillTime = double.MinValue;
        private double lastReviveChannelTime = double.MinValue;
        private double lastRevivePacketTime = double.MinValue;
        private double reviveOwnerLeaseUntil = double.MinValue;
        private ulong previousReviveOwnerClientId = ulong.MaxValue;
        private ulong reviveTargetNetworkObjectId = ulong.MaxValue;
        private double reviveChannelBlockedUntil = double.MinValue;
        private double lastServerPartyCommandTime = double.MinValue;
        private readonly Queue<DelayedOwnerState> delayedOwnerStates = new Queue<DelayedOwnerState>();
        private readonly Queue<DelayedDownedMirror> delayedDownedMirrors = new Queue<DelayedDownedMirror>();
        private readonly Queue<DelayedSurvivalPresentation> delayedSurvivalPresentations = new Queue<DelayedSurvivalPresentation>();
        private int delayedSurvivalSequence = -1;

		private void UpdateServerRevive()
        {
            if (!IsDowned)
            {
                if (reviveProgress.Value > 0f)
                    reviveProgress.Value = 0f;
                reviveOwnerClientId.Value = ulong.MaxValue;
                previousReviveOwnerClientId = ulong.MaxValue;
            }
            else
            {
                double now = NetworkManager.ServerTime.Time;
                if (reviveOwnerClientId.Value != ulong.MaxValue && !IsReviveOwnerValid(now))
                {
                    previousReviveOwnerClientId = reviveOwnerClientId.Value;
                    reviveOwnerClientId.Value = ulong.MaxValue;
                }

                // Server authority on bleedout: once the countdown expires
                // the game releases the downed player.
                if (downedUntil.Value > 0.0 && now >= downedUntil.Value)
                {
                    downedUntil.Value = 0.0;
                    reviveProgress.Value = 0f;
                    reviveOwnerClientId.Value = ulong.MaxValue;
                    previousReviveOwnerClientId = ulong.MaxValue;
                    AscentGame game = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
                    game?.NetworkPlayerBleedoutExpired(this);
                }
                else if (now - lastReviveChannelTime > 0.15 && reviveProgress.Value > 0f)
                {
                    reviveProgress.Value = UnityEngine.Mathf.MoveTowards(reviveProgress.Value, 0f, Time.deltaTime * 0.06f);
                }
            }
        }
        private void MirrorOwnerDownedState()
        {
            if (!FindLocalHero())
                return;
            float now = Time.realtimeSinceStartup;
            delayedDownedMirrors.Enqueue(new DelayedDownedMirror(reviveProgress.Value, downedUntil.Value,
                downedDuration.Value, now + simulatedDownedMirrorDelay));
            while (delayedDownedMirrors.Count > 0 && delayedDownedMirrors.Peek().DueTime <= now)
            {
                DelayedDownedMirror mirror = delayedDownedMirrors.Dequeue();
                localHero.ApplyAuthoritativeDownedState(mirror.ReviveProgress, ServerRemaining(mirror.DownedUntil),
                    mirror.Duration);
            }
        }
        private void BeginServerDownedState()
        {
            if (!IsServer || NetworkManager == null || health.Value > 0f)
                return;
            AscentGame game = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
            float duration = PlayerHero.DownedDurationFor(game != null ? game.DifficultyId : ExpeditionDifficultyId.Standard);
            reviveProtectionFrom.Value = 0d;
            reviveProtectionUntil.Value = 0d;
            // Seed the authoritative bleedout window the instant health reaches zero.
            downedDuration.Value = duration;
            downedUntil.Value = NetworkManager.ServerTime.Time + duration;
            reviveProgress.Value = 0f;
            reviveOwnerClientId.Value = ulong.MaxValue;
            previousReviveOwnerClientId = ulong.MaxValue;
        }
		public void DevelopmentSetResultLobbyOnly(bool value) { if (IsServer) resultLobbyOnly.Value = value; }
		public void DevelopmentForceServerDowned()
        {
            if (!IsServer)
                return;
            serverDownedHitSource = transform.position - transform.forward;
            health.Value = 0f;
            if (IsOwner && FindLocalHero())
                localHero.ApplyAuthoritativeHealth(0f, false);
            BeginServerDownedState();
        }
        public void DevelopmentForceServerRevived()
        {
            if (!IsServer || !IsDowned)
                return;
            health.Value = MaximumHealth * 0.55f;
            reviveProgress.Value = 0f;
            reviveOwnerClientId.Value = ulong.MaxValue;
            previousReviveOwnerClientId = ulong.MaxValue;
            // Clearing the bleedout window keeps the release from downing the revived player.
            downedUntil.Value = 0.0;
            downedDuration.Value = 0f;
        }
        public void DevelopmentReplayCurrentDownedPresentation()
        {
            PresentDownedState(downedPresentationState.Value);
        }
        public void DevelopmentSetServerBleedoutRemaining(float seconds)
        {
            if (!IsServer || !IsDowned || NetworkManager == null)
                return;
            downedUntil.Value = NetworkManager.ServerTime.Time + Mathf.Max(0.05f, seconds);
        }
        public void DevelopmentSetServerReviveProtection(float seconds)
        {
            if (!IsServer || NetworkManager == null)
                return;
            double now = NetworkManager.ServerTime.Time;
            reviveProtectionFrom.Value = seconds > 0f ? now : 0d;
            reviveProtectionUntil.Value = seconds > 0f ? now + seconds : 0d;
        }

        /// <summary>
        /// Places the player for server combat: the transform moves and the position history gets
        /// a sample at the current server time.
        /// </summary>
        public void DevelopmentSetServerCombatPosition(Vector3 position)
        {
            if (!IsServer || NetworkManager == null)
                return;
            transform.position = position;
            serverPositionHistory.Record(NetworkManager.ServerTime.Time, position);
        }

        /// <summary>
        /// Like DevelopmentSetServerCombatPosition, and hostile attacks keep resolving against this
        /// position until DevelopmentClearServerCombatPosition.
        /// </summary>
        public void DevelopmentLockServerCombatPosition(Vector3 position)
        {
            if (!IsServer || NetworkManager == null)
                return;
            DevelopmentSetServerCombatPosition(position);
            developmentCombatPosition = position;
            developmentCombatPositionUntil = double.MaxValue;
        }

        public void DevelopmentClearServerCombatPosition()
        {
            developmentCombatPositionUntil = 0d;
        }

        public void DevelopmentGrantServerDodgeWindow(float seconds)
        {
            if (!IsServer || NetworkManager == null)
                return;
            double now = NetworkManager.ServerTime.Time;
            // The window counts as a fresh dash, so its dodge rewards can be earned again.
            dashInvulnerableFrom = now;
            dashInvulnerableUntil = now + Mathf.Max(0f, seconds);
            serverPerfectDodgeRewardedThisDash = false;
            serverTrinityRetaliationRewardedThisDash = false;
        }

        public void DevelopmentGrantServerGuardWindow(float seconds)
        {
            if (IsServer && NetworkManager != null)
                guardUntil.Value = Math.Max(guardUntil.Value, NetworkManager.ServerTime.Time + Mathf.Max(0f, seconds));
        }

        public void DevelopmentGrantServerShieldWindow(float seconds)
        {
            if (IsServer && NetworkManager != null)
                partyShieldUntil.Value = Math.Max(partyShieldUntil.Value, NetworkManager.ServerTime.Time + Mathf.Max(0f, seconds));
        }

        public void DevelopmentSetServerReviveProgress(float progress)
        {
            if (IsServer && IsDowned)
                reviveProgress.Value = Mathf.Clamp(progress, 0f, 0.95f);
        }
        public void DevelopmentPulseServerRevive()
        {
            if (IsServer && NetworkManager != null)
            {
                developmentReviveProbeUntil = NetworkManager.ServerTime.Time + 0.15d;
                ChannelLockedDownedPlayer(false);
            }
        }
        public void DevelopmentCancelServerRevive()
        {
            if (IsServer)
                CancelOwnedReviveChannel(0f, NetworkReviveInterruptionReason.None);
        }
        public bool DevelopmentReviveChannelPresentationActive => revivePresentationTargetId.Value != ulong.MaxValue;

        public CharacterVisual DevelopmentCharacterVisual => visual;

        public bool DevelopmentProbeSkillPresentationLifecycle()
        {
            if (IsOwner || NetworkManager == null)
                return false;

            int startWindups = RemoteSkillWindupPresentations;
            int startSeeks = RemoteSkillWindupTimelineSeeks;
            int startLateSkips = RemoteSkillWindupLateSkipped;
            int startCancels = RemoteSkillWindupCancellations;
            int sequenceBase = presentedSkillPresentationSequence + 1000;
            int role = (int)RoleId;
            double now = NetworkManager.ServerTime.Time;

            PresentSkillPresentation(new NetworkSkillPresentationState
            {
                Role = role,
                Direction = transform.forward,
                ServerTime = now - 0.12d,
                Sequence = sequenceBase,
                Cancelled = false
            });
            PresentSkillPresentation(new NetworkSkillPresentationState
            {
                Role = role,
                Direction = transform.forward,
                ServerTime = now,
                Sequence = sequenceBase,
                Cancelled = true
            });
            PresentSkillPresentation(new NetworkSkillPresentationState
            {
                Role = role,
                Direction = transform.forward,
                ServerTime = now - 2d,
                Sequence = sequenceBase + 1,
                Cancelled = false
            });

            return RemoteSkillWindupPresentations == startWindups + 1
                && RemoteSkillWindupTimelineSeeks == startSeeks + 1
                && RemoteSkillWindupLateSkipped == startLateSkips + 1
                && RemoteSkillWindupCancellations == startCancels + 1;
        }
        public bool DevelopmentProbeDashPresentationLifecycle()
        {
            if (IsOwner || NetworkManager == null)
                return false;
            int beforePresentations = RemoteDashPresentations;
            int beforeAfterimages = RemoteDashAfterimages;
            int beforeCancels = RemoteDashCancelPresentations;
            int beforeLateSkips = RemoteDashLateSkips;
            int beforeTimelineSeeks = RemoteDashTimelineSeeks;
            int beforeSequence = presentedDashSequence;
            int lifecycleSequence = beforeSequence + 1000;
            double now = NetworkManager.ServerTime.Time;
            Vector3 cancelDirection = (transform.forward + transform.right * 0.35f).normalized;
            PresentDashPresentation(new NetworkDashPresentationState
            {
                Origin = transform.position,
                Direction = cancelDirection,
                ServerTime = now - 0.08d,
                Sequence = lifecycleSequence,
                CancelledAttack = true
            });
            PresentDashPresentation(new NetworkDashPresentationState
            {
                Origin = transform.position,
                Direction = cancelDirection,
                ServerTime = now - 0.08d,
                Sequence = lifecycleSequence,
                CancelledAttack = true
            });
            PresentDashPresentation(new NetworkDashPresentationState
            {
                Origin = transform.position,
                Direction = cancelDirection,
                ServerTime = now - 2d,
                Sequence = lifecycleSequence + 1,
                CancelledAttack = false
            });
            presentedDashSequence = beforeSequence;
            return RemoteDashPresentations == beforePresentations + 2
                && RemoteDashAfterimages == beforeAfterimages + 1
                && RemoteDashCancelPresentations == beforeCancels + 1
                && RemoteDashLateSkips == beforeLateSkips + 1
                && RemoteDashTimelineSeeks == beforeTimelineSeeks + 1;
        }
        public bool DevelopmentProbeAttackPresentationLifecycle()
        {
            if (IsOwner || NetworkManager == null)
                return false;
            int beforePresentations = RemoteAttackPresentations;
            int beforeLateSkips = RemoteAttackLateSkips;
            int beforeTimelineSeeks = RemoteAttackTimelineSeeks;
            int beforeComboMask = RemoteAttackComboMask;
            int beforeSequence = presentedAttackSequence;
            int probeSequence = beforeSequence + 1000;
            double now = NetworkManager.ServerTime.Time;
            for (int step = 1; step <= 3; step++)
                PresentAttackPresentation(new NetworkAttackPresentationState
                {
                    Origin = transform.position,
                    Direction = transform.forward,
                    ContactPoint = transform.position + transform.forward * 1.2f + Vector3.up * 0.8f,
                    ServerTime = now - 0.08d,
                    Sequence = probeSequence++,
                    ComboStep = (byte)step
                });
            NetworkAttackPresentationState finisher = new NetworkAttackPresentationState
            {
                Origin = transform.position,
                Direction = transform.forward,
                ContactPoint = transform.position,
                ServerTime = now,
                Sequence = probeSequence - 1,
                ComboStep = 3
            };
            PresentAttackPresentation(finisher);
            PresentAttackPresentation(new NetworkAttackPresentationState
            {
                Origin = transform.position,
                Direction = transform.forward,
                ContactPoint = transform.position,
                ServerTime = now - 2d,
                Sequence = probeSequence,
                ComboStep = 1
            });
            presentedAttackSequence = beforeSequence;
            return RemoteAttackPresentations == beforePresentations + 4
                && RemoteAttackLateSkips == beforeLateSkips + 1
                && RemoteAttackTimelineSeeks >= beforeTimelineSeeks + 3
                && (RemoteAttackComboMask | beforeComboMask) == (beforeComboMask | 7);
        }
        public bool DevelopmentProbeSkillReleaseLifecycle()
        {
            if (IsOwner || NetworkManager == null)
                return false;
            int beforePresentations = RemoteSkillReleasePresentations;
            int beforeTimelineSeeks = RemoteSkillReleaseTimelineSeeks;
            int beforeLateSkipped = RemoteSkillReleaseLateSkipped;
            int beforeProjectiles = RemoteNoxProjectilesSpawned;
            int sequence = presentedSkillReleaseSequence + 2000;
            HeroRoleId role = RoleId;
            double now = NetworkManager.ServerTime.Time;
            int projectileCount = role == HeroRoleId.Nox ? 1 : 0;
            PresentSkillRelease(new NetworkSkillReleaseState
            {
                Role = (int)role,
                Direction = transform.forward,
                ServerTime = now - 0.12d,
                Sequence = sequence,
                ProjectileCount = projectileCount
            });
            PresentSkillRelease(new NetworkSkillReleaseState
            {
                Role = (int)role,
                Direction = transform.forward,
                ServerTime = now - 3d,
                Sequence = sequence + 1,
                ProjectileCount = projectileCount
            });
            bool projectileAccepted = role != HeroRoleId.Nox || RemoteNoxProjectilesSpawned == beforeProjectiles + 1;
            return RemoteSkillReleasePresentations == beforePresentations + 1
                && RemoteSkillReleaseTimelineSeeks == beforeTimelineSeeks + 1
                && RemoteSkillReleaseLateSkipped == beforeLateSkipped + 1
                && projectileAccepted;
        }

        public void DevelopmentInterruptServerRevive(NetworkReviveInterruptionReason reason)
        {
            if (!IsServer)
                return;
            float rebind = reason == NetworkReviveInterruptionReason.Action ? 0.40f
                : reason == NetworkReviveInterruptionReason.Hit ? 0.65f : 0.18f;
            CancelOwnedReviveChannel(rebind, reason);
        }

        private float ServerRemaining(double expiry)
        {
            if (NetworkManager == null)
                return 0f;
            return Mathf.Max(0f, (float)(expiry - NetworkManager.ServerTime.Time));
        }
        private void OnActionChanged(int previous, int current)
        {
            NetworkCombatAction action = (NetworkCombatAction)(byte)(current & 255);
            switch (action)
            {
                case NetworkCombatAction.Attack:
                    break;
                case NetworkCombatAction.Dash:
                    break;
                case NetworkCombatAction.Skill:
                    break;
            }
        }
        private void SetOwnerVisualVisible(bool visible)
        {
            visual?.SetVisibilityMarkerAllowed(visible);
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                renderer.enabled = visible;
        }

        internal static bool PresentationOutcomeMatches(bool expired, bool played, bool skipped) => expired ? skipped && !played : played && !skipped;
    }
}
#endif
