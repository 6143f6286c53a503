/*
 * Carries the owner-to-server request paths for one co-op player, plus the server approvals and
 * the presentation states the server publishes back. Each public owner method checks ownership and
 * spawn before calling a server RPC. Each server RPC drops the call unless the sender is this
 * object's owner and the arguments are in range and finite. It then writes networked variables or
 * hands the request to the expedition state or the session launcher, and approvals send an owner
 * RPC that updates the local hero. SubmitOwnerState runs on the owner: it turns the hero's action
 * counters into queued states and flushes the ones that are due. Attack and dash presentation
 * states carry rising sequences, so remote clients replay each one once.
 */
using System;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class CoopNetworkPlayer : NetworkBehaviour
    {
        /// <summary>
        /// Measured in server-time seconds and compared against lastServerPartyCommandTime, which
        /// changes only when a command is approved.
        /// </summary>
        private const double PartyCommandInterval = 0.5;

        /// <summary>
        /// Does nothing on a non-owner or before spawn; the server RPC checks the range and passes
        /// the role to the session launcher's HandleRoleChange.
        /// </summary>
        public void RequestRoleChange(HeroRoleId role)
        {
            if (IsOwner && IsSpawned)
                RequestRoleChangeRpc((int)role);
        }

        /// <summary>
        /// A None command is never sent, and a target counts only while it is spawned, so a
        /// despawned enemy is sent as no target.
        /// </summary>
        public void RequestPartyCommand(NetworkPartyCommandKind kind, Vector3 position,
            Vector3 direction, NetworkEnemyAgent target)
        {
            if (!IsOwner || !IsSpawned || kind == NetworkPartyCommandKind.None)
                return;
            // ulong.MaxValue stands for "no target", as the expedition state reads it.
            RequestPartyCommandRpc((byte)kind, position, direction,
                target != null && target.IsSpawned ? target.NetworkObjectId : ulong.MaxValue);
        }

        /// <summary>
        /// The kind arrives as a raw byte, so any value from 0 to 255 can reach the server; only
        /// Focus through Evade passes. Because || short-circuits, PublishPartyCommand runs only
        /// when every earlier check passed, so the expedition state never sees a command that is
        /// already refused.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void RequestPartyCommandRpc(byte requestedKind, Vector3 position, Vector3 direction,
            ulong targetNetworkObjectId, RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != OwnerClientId || NetworkManager == null)
                return;
            var kind = (NetworkPartyCommandKind)requestedKind;
            // Server time is used so the interval cannot be shortened by the client's clock; for
            // example, an approval at 10.0 refuses a request at 10.3 but allows one at 10.5,
            // because 0.5 is not less than the interval.
            double now = NetworkManager.ServerTime.Time;
            // A command sooner than 0.5 s after this player's last approved one is refused, so a
            // repeated press cannot flood the party with the same call.
            if (kind < NetworkPartyCommandKind.Focus || kind > NetworkPartyCommandKind.Evade ||
                !IsFinite(position) || !IsFinite(direction) || resultLobbyOnly.Value ||
                now - lastServerPartyCommandTime < PartyCommandInterval ||
                NetworkExpeditionState.Active == null ||
                !NetworkExpeditionState.Active.PublishPartyCommand(
                    this, kind, position, direction, targetNetworkObjectId))
            {
                // Every refusal reason lands here, so RejectedPartyCommands counts range, lobby,
                // rate and publish failures together.
                RejectedPartyCommands++;
                return;
            }
            // Set only after a successful publish, so a refused press does not push back the next
            // allowed time.
            lastServerPartyCommandTime = now;
            ApprovedPartyCommands++;
        }

        /// <summary>
        /// These three wrappers send a single action of the named kind through the same server
        /// check as gameplay actions and return its sequence.
        /// </summary>
        public int SendAttackValidationSmokeAction() =>
            SendValidationSmokeAction(NetworkCombatAction.Attack, false);

        public int SendDashValidationSmokeAction(bool cancelledAttack) =>
            SendValidationSmokeAction(NetworkCombatAction.Dash, cancelledAttack);

        public int SendSkillValidationSmokeAction() =>
            SendValidationSmokeAction(NetworkCombatAction.Skill, false);

        /// <summary>
        /// Sends one owner action from the local hero's pose and returns its sequence, or -1 when
        /// this instance cannot send.
        /// </summary>
        private int SendValidationSmokeAction(NetworkCombatAction action, bool cancelledAttack)
        {
            // Returns -1 with no side effects, and localActionSequence does not advance.
            if (!IsOwner || !IsSpawned)
                return -1;
            // Falls back to this object's own transform when no local hero is found.
            Transform source = FindLocalHero() ? localHero.transform : transform;
            // Shares localActionSequence with the actions queued by SubmitOwnerState, so both
            // kinds draw from one rising counter that the server checks.
            int sequence = ++localActionSequence;
            SubmitCombatActionRpc((byte)action, sequence, source.position, source.forward, cancelledAttack);
            return sequence;
        }

        /// <summary>
        /// Runs on the server. The token's upper bits hold the last accepted sequence: accepting
        /// sequence 5 stores 5 &lt;&lt; 8 | action, which is 1280 plus the action byte, and 5 or
        /// lower is then refused.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void SubmitCombatActionRpc(byte requestedAction, int sequence, Vector3 origin,
            Vector3 direction, bool cancelledAttack, RpcParams rpcParams = default)
        {
            // Sequences only move forward. The low byte of the token holds the action and the
            // rest the sequence, so a replayed or reordered action is dropped here.
            if (rpcParams.Receive.SenderClientId != OwnerClientId || sequence <= 0 ||
                sequence <= actionToken.Value >> 8 || !IsFinite(origin) || !IsFinite(direction))
                return;
            // Revive, None and any unknown byte fall to the default arm and are refused; Skill
            // depends only on TryAuthorizeSkillAction, with no downed or lobby check here.
            var action = (NetworkCombatAction)requestedAction;
            bool approved = action switch
            {
                NetworkCombatAction.Attack => !IsDowned && !resultLobbyOnly.Value,
                NetworkCombatAction.Dash => !IsDowned && !resultLobbyOnly.Value && TryAuthorizeDash(),
                NetworkCombatAction.Skill => TryAuthorizeSkillAction(),
                _ => false
            };
            // A refused action returns before the token is written, so its sequence number stays
            // free and a later, higher one still passes.
            if (!approved)
                return;
            // Direction and token change only for approved actions, and together they record the
            // last accepted action.
            actionDirection.Value = direction;
            actionToken.Value = sequence << 8 | requestedAction;
            // An attack returns here, so it never cancels the player's revive channel; only a dash
            // or a skill does.
            if (action == NetworkCombatAction.Attack)
            {
                PublishAttackPresentation(sequence, origin, direction);
                return;
            }
            // A dash or a skill breaks the player's own revive channel, as an action interruption
            // does.
            CancelOwnedReviveChannel(0.40f, NetworkReviveInterruptionReason.Action);
            if (action == NetworkCombatAction.Dash)
            {
                PublishDashPresentation(sequence, origin, direction, cancelledAttack);
                return;
            }
            // The skill presentation takes no origin, and a Bram skill also turns on the defense.
            PublishSkillPresentation(sequence, direction);
            if (RoleId == HeroRoleId.Bram)
                ActivateBramDefense();
        }

        /// <summary>
        /// Queues the local hero's state, due after the simulated motion delay, and sends the due
        /// ones to the server. A new combat action is queued at once; otherwise a state goes out
        /// every SendInterval, and with the drop simulation on every Nth of those is lost.
        /// </summary>
        private void SubmitOwnerState()
        {
            // While no hero or role is found, nothing is queued or flushed, so states already
            // queued wait until the hero is found again.
            if (!FindLocalHero() || localHero.Role == null)
                return;
            if (!ownerInitialized)
            {
                // Actions the hero used before this player spawned are not sent.
                lastAttacks = localHero.AttacksUsed;
                lastDashes = localHero.DashesUsed;
                lastSkills = localHero.SkillsUsed;
                ownerInitialized = true;
            }
            // SetPartyReady sets readySubmitted only when it actually sends, so a call before
            // spawn is retried on the next pass.
            if (!readySubmitted)
                SetPartyReady(true);
            // Runs before the action checks, so a cosmetic change goes out in the same pass as any
            // state.
            SubmitCosmeticIfChanged();
            // A dash is newer than the attack it cancels; a revive channel is sent while no
            // combat action is new.
            NetworkCombatAction action = localHero.DashesUsed != lastDashes ? NetworkCombatAction.Dash
                : localHero.SkillsUsed != lastSkills ? NetworkCombatAction.Skill
                : localHero.AttacksUsed != lastAttacks ? NetworkCombatAction.Attack
                : localHero.IsReviving ? NetworkCombatAction.Revive : NetworkCombatAction.None;
            // Revive is a held state rather than a counted action, so it gets no sequence and does
            // not force an immediate send. If a dash and an attack both moved this pass, only Dash
            // is queued, and the counters below catch up so the attack is not sent later.
            bool combatAction = action != NetworkCombatAction.None && action != NetworkCombatAction.Revive;
            lastAttacks = localHero.AttacksUsed;
            lastDashes = localHero.DashesUsed;
            lastSkills = localHero.SkillsUsed;
            // Unscaled and real-time clocks keep send pacing and due times unaffected by time
            // scale.
            float now = Time.realtimeSinceStartup;
            sendRemaining -= Time.unscaledDeltaTime;
            // A combat action also restarts the SendInterval timer, so the next timed state comes
            // a full interval after it.
            if (combatAction || sendRemaining <= 0f)
            {
                sendRemaining = SendInterval;
                // Only timed states are dropped, and only they advance simulatedStateSequence.
                // With simulatedDropEvery 3, the third, sixth and later timed states are counted
                // and never queued, and a value of zero or less turns dropping off.
                if (!combatAction && simulatedDropEvery > 0 && ++simulatedStateSequence % simulatedDropEvery == 0)
                    simulatedStatesDropped++;
                else
                    delayedOwnerStates.Enqueue(new DelayedOwnerState(localHero.transform.position,
                        localHero.transform.forward, (int)localHero.Role.Id,
                        NetworkHeroBuildCodec.Pack(localHero.BlessingStacks), localHero.IsApproachingRevive,
                        action, combatAction ? ++localActionSequence : 0,
                        action == NetworkCombatAction.Dash && localHero.LastDashCancelledAttack,
                        now + simulatedStateDelay));
            }
            // Only the head is checked, so states leave in the order they were queued even if a
            // later one has an earlier due time.
            while (delayedOwnerStates.Count > 0 && delayedOwnerStates.Peek().DueTime <= now)
            {
                DelayedOwnerState state = delayedOwnerStates.Dequeue();
                DevelopmentOwnerStateSubmissions++;
                if (state.ReviveApproach)
                    DevelopmentReviveApproachSubmissions++;
                // The reviving flag comes from the queued action being Revive, and the combat RPC
                // that follows reuses the same position and facing.
                SubmitOwnerStateRpc(state.Position, state.Forward, state.Role, state.Build,
                    state.ReviveApproach, state.Action == NetworkCombatAction.Revive);
                if (state.ActionSequence > 0)
                    SubmitCombatActionRpc((byte)state.Action, state.ActionSequence, state.Position,
                        state.Forward, state.DashCancelledAttack);
            }
        }

        /// <summary>
        /// Runs on the server. Any invalid field drops the whole state silently; a valid one moves
        /// this object and records its position in the server history at server time.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void SubmitOwnerStateRpc(Vector3 position, Vector3 forward, int role, uint build,
            bool reviveApproach, bool reviving, RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != OwnerClientId || NetworkManager == null ||
                !IsFinite(position) || !IsFinite(forward) || role < 0 || role >= HeroRoleCatalog.All.Count ||
                !NetworkHeroBuildCodec.IsStructurallyValid(build))
                return;
            double now = NetworkManager.ServerTime.Time;
            DevelopmentOwnerStatesReceived++;
            if (reviveApproach)
                DevelopmentReviveApproachStatesReceived++;
            transform.position = position;
            transform.forward = forward;
            serverPositionHistory.Record(now, position);
            // The owner's build and role are taken only until the server holds its own: an
            // approved role or blessing, or a restored reconnect state.
            if (!buildInitialized)
            {
                buildCode.Value = build;
                buildInitialized = true;
            }
            // ServerApproveRole returns false when the role already matches, and this line then
            // sets roleInitialized; on success it sets the flag itself. Either way, the first
            // valid state fixes the role.
            if (!roleInitialized && !ServerApproveRole((HeroRoleId)role))
                roleInitialized = true;
            // Every state refreshes ChannelLockedDownedPlayer while the owner reports reviving.
            reviveApproaching.Value = reviveApproach;
            if (reviving)
                ChannelLockedDownedPlayer(true);
            // Letting go of revive ends this player's channel, unless a development pulse holds it.
            else if (reviveTargetNetworkObjectId != ulong.MaxValue && now > developmentReviveProbeUntil)
                CancelOwnedReviveChannel(0f, NetworkReviveInterruptionReason.None);
        }

        /// <summary>
        /// An unknown role index is dropped. The launcher is found by a scene search on each call,
        /// and without one the request is ignored.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void RequestRoleChangeRpc(int requestedRole, RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != OwnerClientId ||
                requestedRole < 0 || requestedRole >= HeroRoleCatalog.All.Count)
                return;

            NetworkSessionLauncher launcher = FindFirstObjectByType<NetworkSessionLauncher>();
            launcher?.HandleRoleChange(this, (HeroRoleId)requestedRole);
        }

        /// <summary>
        /// Returns false off the server or for the current role, so asking for the same role resets
        /// nothing. Health becomes the role's MaxHealth plus 25 per VitalWeave stack; for example,
        /// 100 with two stacks gives 150. The steps after that clear guard, shield, revive, downed,
        /// dash and skill timing state before the owner is told.
        /// </summary>
        public bool ServerApproveRole(HeroRoleId role)
        {
            if (!IsServer || role == RoleId)
                return false;

            roleId.Value = (int)role;
            roleInitialized = true;
            health.Value = HeroRoleCatalog.Get(role).MaxHealth +
                NetworkHeroBuildCodec.GetStacks(buildCode.Value, BlessingId.VitalWeave) * 25f;
            guardUntil.Value = 0d;
            partyShieldUntil.Value = 0d;
            reviveProtectionFrom.Value = 0d;
            reviveProtectionUntil.Value = 0d;
            skillReadyAt.Value = 0d;
            reviveProgress.Value = 0f;
            reviveOwnerClientId.Value = ulong.MaxValue;
            revivePresentationTargetId.Value = ulong.MaxValue;
            previousReviveOwnerClientId = ulong.MaxValue;
            downedUntil.Value = 0d;
            downedDuration.Value = 0f;
            lastServerDashTime = double.MinValue;
            lastServerSkillTime = double.MinValue;
            dashInvulnerableFrom = 0d;
            dashInvulnerableUntil = 0d;
            serverNoxPerfectDodgeRune = false;
            serverPerfectDodgeRewardedThisDash = false;
            serverTrinityRetaliationRewardedThisDash = false;
            ApplyApprovedRoleRpc((int)role);
            return true;
        }

        /// <summary>
        /// Runs on the owning client; if no local hero is found, the approved role is not applied
        /// locally.
        /// </summary>
        [Rpc(SendTo.Owner)]
        private void ApplyApprovedRoleRpc(int approvedRole)
        {
            if (!IsOwner || !FindLocalHero())
                return;
            localHero.Configure(HeroRoleCatalog.Get((HeroRoleId)approvedRole));
        }

        /// <summary>
        /// readySubmitted stops SubmitOwnerState from sending ready again; later explicit calls can
        /// still send either value.
        /// </summary>
        public void SetPartyReady(bool ready)
        {
            if (!IsOwner || !IsSpawned)
                return;
            readySubmitted = true;
            SetPartyReadyRpc(ready);
        }

        public void SetRematchReady(bool ready)
        {
            if (!IsOwner || !IsSpawned)
                return;
            SetRematchReadyRpc(ready);
        }

        /// <summary>
        /// The rematch flag is accepted only after the run is over or complete, and AscentGame is
        /// found by a scene search.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void SetRematchReadyRpc(bool ready, RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != OwnerClientId)
                return;
            AscentGame game = FindFirstObjectByType<AscentGame>();
            if (game == null || (!game.IsRunOver && !game.IsRunComplete))
                return;
            rematchReady.Value = ready;
        }

        /// <summary>
        /// Keeps the current role and rebuilds from no blessings, so health is the role's base
        /// MaxHealth. Unlike a role change, it also clears contributions and the blessing token,
        /// marks the player party-ready, and lifts the results-lobby lockout; it leaves dash and
        /// skill timing alone.
        /// </summary>
        public void ServerPrepareRematch()
        {
            if (!IsServer)
                return;
            HeroRoleDefinition role = HeroRoleCatalog.Get(RoleId);
            buildCode.Value = 0u;
            health.Value = role.MaxHealth;
            guardUntil.Value = 0d;
            partyShieldUntil.Value = 0d;
            reviveProtectionFrom.Value = 0d;
            reviveProtectionUntil.Value = 0d;
            skillReadyAt.Value = 0d;
            reviveProgress.Value = 0f;
            reviveOwnerClientId.Value = ulong.MaxValue;
            revivePresentationTargetId.Value = ulong.MaxValue;
            previousReviveOwnerClientId = ulong.MaxValue;
            downedUntil.Value = 0d;
            downedDuration.Value = 0f;
            contributionDamage.Value = 0f;
            contributionDefense.Value = 0f;
            contributionControl.Value = 0;
            blessingSelectionToken.Value = 0;
            partyReady.Value = true;
            rematchReady.Value = false;
            resultLobbyOnly.Value = false;
            ApplyRematchRpc((int)RoleId);
        }

        public void ServerClearRematchReady()
        {
            if (IsServer)
                rematchReady.Value = false;
        }

        /// <summary>
        /// Clamping maps an out-of-range role to the nearest valid one before the local run is
        /// reset.
        /// </summary>
        [Rpc(SendTo.Owner)]
        private void ApplyRematchRpc(int retainedRole)
        {
            if (!IsOwner || !FindLocalHero())
                return;
            retainedRole = Mathf.Clamp(retainedRole, 0, HeroRoleCatalog.All.Count - 1);
            localHero.ResetRun(HeroRoleCatalog.Get((HeroRoleId)retainedRole));
        }

        /// <summary>
        /// Any value from the owner is accepted, with no game-state check.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void SetPartyReadyRpc(bool ready, RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId == OwnerClientId)
                partyReady.Value = ready;
        }

        /// <summary>
        /// The server checks the range and passes the choice to the launcher's
        /// HandleBlessingSelection.
        /// </summary>
        public void RequestBlessingSelection(BlessingId blessing)
        {
            if (IsOwner && IsSpawned)
                RequestBlessingSelectionRpc((int)blessing);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void RequestBlessingSelectionRpc(int requestedBlessing, RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != OwnerClientId ||
                requestedBlessing < 0 || requestedBlessing >= BlessingCatalog.All.Count)
                return;

            NetworkSessionLauncher launcher = FindFirstObjectByType<NetworkSessionLauncher>();
            launcher?.HandleBlessingSelection(this, (BlessingId)requestedBlessing);
        }

        /// <summary>
        /// A token equal to the last accepted one is refused, so one selection offer cannot be
        /// applied twice; TryAddStack applies the build rules for this role. VitalWeave also heals
        /// 25, capped at MaximumHealth, so 140 of 150 becomes 150.
        /// </summary>
        public bool ServerApproveBlessing(BlessingId blessing, int selectionToken)
        {
            if (!IsServer ||
                blessingSelectionToken.Value == selectionToken ||
                !NetworkHeroBuildCodec.TryAddStack(
                    buildCode.Value, blessing, RoleId, out uint updatedBuild))
                return false;

            buildCode.Value = updatedBuild;
            if (blessing == BlessingId.VitalWeave)
                health.Value = Mathf.Min(MaximumHealth, health.Value + 25f);
            // Marks the build as server-owned, so later owner states no longer overwrite it.
            buildInitialized = true;
            blessingSelectionToken.Value = selectionToken;
            ApplyApprovedBlessingRpc((int)blessing, updatedBuild);
            return true;
        }

        /// <summary>
        /// Reconciles party Boons by idempotent additions. Invalid codes are
        /// ignored, and additions the build rules reject are skipped.
        /// </summary>
        public int ServerReconcilePartyBoons(uint partyBoonCode)
        {
            if (!IsServer || !NetworkHeroBuildCodec.IsStructurallyValid(partyBoonCode))
                return 0;

            int applied = 0;
            foreach (BlessingId blessing in new[]
            {
                BlessingId.VitalWeave, BlessingId.RiftEdge, BlessingId.Windstep
            })
            {
                int desired = NetworkHeroBuildCodec.GetStacks(partyBoonCode, blessing);
                while (NetworkHeroBuildCodec.GetStacks(buildCode.Value, blessing) < desired)
                {
                    int stack = NetworkHeroBuildCodec.GetStacks(buildCode.Value, blessing) + 1;
                    int token = unchecked(int.MinValue + (int)blessing * 8 + stack);
                    if (!ServerApproveBlessing(blessing, token))
                        break;
                    applied++;
                }
            }
            return applied;
        }

        /// <summary>
        /// Adds local stacks until the local count reaches the approved build's count, so a
        /// repeated or late message adds nothing extra. Stacks are never removed here, and a
        /// missing definition stops the loop.
        /// </summary>
        [Rpc(SendTo.Owner)]
        private void ApplyApprovedBlessingRpc(int approvedBlessing, uint approvedBuild)
        {
            if (!IsOwner || !FindLocalHero())
                return;
            var blessing = (BlessingId)approvedBlessing;
            BlessingDefinition definition = BlessingCatalog.Get(blessing);
            while (definition != null &&
                localHero.GetBlessingStacks(blessing) <
                NetworkHeroBuildCodec.GetStacks(approvedBuild, blessing))
                localHero.ApplyBlessing(definition);
        }

        /// <summary>
        /// Only the owner reacts, and only when the revision rises.
        /// </summary>
        private void OnRestoreRevisionChanged(int previous, int current)
        {
            if (IsOwner && current > previous)
                restorePending = true;
        }

        /// <summary>
        /// A blank ID, or one whose UTF-8 form exceeds the fixed string's capacity, refuses the
        /// whole assignment, leaving both values unchanged; the display name is truncated instead
        /// of refused.
        /// </summary>
        public bool ServerAssignIdentity(string stableUserId, string name)
        {
            if (!IsServer || !TryEncodeStableUserId(stableUserId, out FixedString64Bytes encoded))
                return false;
            userId.Value = encoded;
            displayName.Value = TruncateDisplayName(name);
            return true;
        }

        /// <summary>
        /// Puts a reconnecting player back as the server saved it. A late return to the results
        /// lobby comes back standing and locked out of combat.
        /// </summary>
        public void ServerRestoreState(NetworkReconnectState saved, bool lateResult)
        {
            if (!IsServer || saved == null || NetworkManager == null)
                return;
            double now = NetworkManager.ServerTime.Time;
            roleId.Value = (int)saved.Role;
            roleInitialized = true;
            // An invalid saved build leaves the current build and its initialized flag untouched.
            if (NetworkHeroBuildCodec.IsStructurallyValid(saved.BuildCode))
            {
                buildCode.Value = saved.BuildCode;
                buildInitialized = true;
            }
            transform.SetPositionAndRotation(saved.Position, saved.Rotation);
            serverPositionHistory.Record(now, saved.Position);
            blessingSelectionToken.Value = saved.BlessingSelectionToken;
            partyReady.Value = saved.PartyReady;
            rematchReady.Value = saved.RematchReady;
            resultLobbyOnly.Value = lateResult;
            contributionDamage.Value = saved.ContributionDamage;
            contributionDefense.Value = saved.ContributionDefense;
            contributionControl.Value = saved.ContributionControl;
            ServerAttackDodges = saved.ServerAttackDodges;
            // Taking the larger value means a restore never moves the resolved-attack sequence
            // backwards.
            latestResolvedHostileAttackSequence = Mathf.Max(
                latestResolvedHostileAttackSequence, saved.ResolvedHostileAttackSequence);
            float restoredHealth = Mathf.Clamp(saved.Health, 0f, MaximumHealth);
            // A late return stands up with the revive share of health, 55%, if it left downed.
            if (lateResult && restoredHealth <= 0f)
                restoredHealth = MaximumHealth * 0.55f;
            health.Value = restoredHealth;
            // Example: with 10 s of bleedout left and 4 s away, the player is downed until now
            // plus 6 s. With 12 s away, the 0.05 s floor applies. Saved revive progress is capped
            // at 0.95, so a restore never finishes a revive by itself.
            if (!lateResult && saved.WasDowned && restoredHealth <= 0f)
            {
                // The bleedout clock kept running while the player was away.
                float away = Mathf.Max(0f, Time.realtimeSinceStartup - saved.DownedCapturedAt);
                downedDuration.Value = saved.DownedDuration;
                downedUntil.Value = now + Mathf.Max(0.05f, saved.DownedTimeRemaining - away);
                reviveProgress.Value = Mathf.Clamp(saved.DownedReviveProgress, 0f, 0.95f);
            }
            restoreRevision.Value++;
        }

        /// <summary>
        /// Length is checked in UTF-8 bytes, since that is what the fixed string stores.
        /// </summary>
        private static bool TryEncodeStableUserId(string value, out FixedString64Bytes encoded)
        {
            encoded = default;
            if (string.IsNullOrWhiteSpace(value) ||
                EncodingUtf8Length(value) > FixedString64Bytes.UTF8MaxLengthInBytes)
                return false;
            encoded = new FixedString64Bytes(value);
            return true;
        }

        /// <summary>
        /// Drops one UTF-16 character at a time from the end until the UTF-8 size fits, and a blank
        /// name becomes an empty fixed string.
        /// </summary>
        private static FixedString64Bytes TruncateDisplayName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return default;
            while (EncodingUtf8Length(value) > FixedString64Bytes.UTF8MaxLengthInBytes)
                value = value.Substring(0, value.Length - 1);
            return new FixedString64Bytes(value);
        }

        private static int EncodingUtf8Length(string value) =>
            System.Text.Encoding.UTF8.GetByteCount(value);

        /// <summary>
        /// A NaN or infinite value on any axis fails, which keeps such values out of transforms and
        /// networked state.
        /// </summary>
        private static bool IsFinite(Vector3 value) =>
            !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
            !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
            !float.IsNaN(value.z) && !float.IsInfinity(value.z);

        /// <summary>
        /// A role change and a cosmetic change both rebuild the visual from the current role and
        /// cosmetic values.
        /// </summary>
        private void OnRoleChanged(int previous, int current) => ConfigureVisual(current);

        private void OnCosmeticChanged(int previous, int current) =>
            ConfigureVisual(roleId.Value);

        /// <summary>
        /// Both indexes are clamped into their catalogs, so out-of-range networked values still
        /// pick a valid entry. The owner keeps this visual hidden.
        /// </summary>
        private void ConfigureVisual(int value)
        {
            var role = (HeroRoleId)Mathf.Clamp(
                value, 0, HeroRoleCatalog.All.Count - 1);
            var cosmetic = (IxdetraCosmeticId)Mathf.Clamp(
                cosmeticId.Value, 0, IxdetraCosmeticCatalog.All.Count - 1);
            visual?.Configure(HeroRoleCatalog.Get(role), cosmetic);
            if (IsOwner)
                SetOwnerVisualVisible(false);
        }

        /// <summary>
        /// Sends the equipped cosmetic for the local role to the server when it
        /// differs from the last submitted one.
        /// </summary>
        private void SubmitCosmeticIfChanged()
        {
            if (!IsOwner || localHero?.Role == null)
                return;
            HeroRoleId localRole = localHero.Role.Id;
            IxdetraCosmeticId selected = MetaProgression.GetEquippedCosmetic(localRole);
            foreach (string argument in Environment.GetCommandLineArgs())
            {
                const string cosmeticSwitch = "-ascentNetworkClientCosmetic=";
                if (argument != null &&
                    argument.StartsWith(cosmeticSwitch, StringComparison.OrdinalIgnoreCase) &&
                    Enum.TryParse(
                        argument.Substring(cosmeticSwitch.Length),
                        true,
                        out IxdetraCosmeticId validationCosmetic))
                {
                    selected = validationCosmetic;
                    break;
                }
            }
            if (localRole == lastSubmittedCosmeticRole && selected == lastSubmittedCosmetic)
                return;

            lastSubmittedCosmeticRole = localRole;

            lastSubmittedCosmetic = selected;
            RequestCosmeticRpc((int)selected);
        }

        /// <summary>
        /// Out-of-range indexes are dropped; nothing else limits which cosmetic an owner may pick.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void RequestCosmeticRpc(int requestedCosmetic, RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != OwnerClientId ||
                requestedCosmetic < 0 ||
                requestedCosmetic >= IxdetraCosmeticCatalog.All.Count)
                return;

            cosmeticId.Value = requestedCosmetic;
        }

        /// <summary>
        /// Runs on every instance for every change. The server publishes a downed presentation only
        /// when health crosses zero: 10 to 0 publishes, but 0 to 0 does not. Any health of 0 or
        /// below cancels skills, and any positive value clears the downed timers and the revive
        /// owner. The owner then mirrors the value onto its local hero.
        /// </summary>
        private void OnHealthChanged(float previous, float current)
        {
            if (IsOwner && NetworkEnemyAgent.DevelopmentRuneDeliveryTraceEnabled)
                NetworkEnemyAgent.DevelopmentTraceRuneDelivery(
                    "health-before", localHero,
                    string.Format(
                        "networkActor={0} previous={1:R} current={2:R} serverTime={3:R}",
                        NetworkObjectId, previous, current, NetworkManager?.ServerTime.Time));
            if (IsServer && NetworkManager != null)
            {
                if ((previous <= 0f) != (current <= 0f))
                    PublishDownedPresentation(current <= 0f);
                if (current <= 0f)
                    PublishSkillCancellation();
                // A nonlethal authoritative health value ends the downed state.
                if (current > 0f)
                {
                    downedUntil.Value = 0d;
                    downedDuration.Value = 0f;
                    reviveOwnerClientId.Value = ulong.MaxValue;
                    previousReviveOwnerClientId = ulong.MaxValue;
                }
            }
            if (IsOwner && FindLocalHero())
                localHero.ApplyAuthoritativeHealth(current, false);
            if (IsOwner && NetworkEnemyAgent.DevelopmentRuneDeliveryTraceEnabled)
                NetworkEnemyAgent.DevelopmentTraceRuneDelivery(
                    "health-after", localHero,
                    string.Format(
                        "networkActor={0} previous={1:R} current={2:R}",
                        NetworkObjectId, previous, current));
        }

        /// <summary>
        /// Standing up uses a point one unit behind the player as its hit source. The sequence
        /// rises on every publish, so two equal downed flags in a row still count as a change.
        /// </summary>
        private void PublishDownedPresentation(bool isDowned)
        {
            if (!IsServer || NetworkManager == null)
                return;
            downedPresentationState.Value = new NetworkDownedPresentationState
            {
                IsDowned = isDowned,
                HitSource = isDowned
                    ? serverDownedHitSource
                    : transform.position - transform.forward,
                ServerTime = NetworkManager.ServerTime.Time,
                Sequence = ++serverDownedPresentationSequence,
            };
        }

        private void OnDownedPresentationChanged(
            NetworkDownedPresentationState previous,
            NetworkDownedPresentationState current)
        {
            PresentDownedState(current);
        }

        /// <summary>
        /// Only Lumi combos: within the expiry window, steps 0, 1, 2 and 3 give 1, 2, 3 and 1. This
        /// only reads the step and never advances it.
        /// </summary>
        private int PreviewServerAttackCombo(double now)
        {
            if (RoleId != HeroRoleId.Lumi)
                return 1;
            return now <= serverLumiComboExpires
                ? serverLumiComboStep % 3 + 1
                : 1;
        }

        /// <summary>
        /// Direction is flattened, and a length under 0.1 falls back to the player's facing. The
        /// contact point sits the role's visual contact distance ahead of the origin and 0.8 up.
        /// </summary>
        private void PublishAttackPresentation(
            int sequence, Vector3 origin, Vector3 direction)
        {
            if (!IsServer || NetworkManager == null)
                return;
            direction.y = 0f;
            if (direction.sqrMagnitude < .01f)
                direction = transform.forward;
            else
                direction.Normalize();
            double serverTime = NetworkManager.ServerTime.Time;
            int comboStep = PreviewServerAttackCombo(serverTime);
            Vector3 contactPoint = origin +
                direction * RoleAttackTiming.VisualContactDistance(RoleId) + Vector3.up * .8f;
            attackPresentationState.Value = new NetworkAttackPresentationState
            {
                Origin = origin,
                Direction = direction,
                ContactPoint = contactPoint,
                ServerTime = serverTime,
                Sequence = sequence,
                ComboStep = (byte)comboStep,
            };
        }

        private void OnAttackPresentationChanged(
            NetworkAttackPresentationState previous,
            NetworkAttackPresentationState current)
        {
            PresentAttackPresentation(current);
        }

        /// <summary>
        /// Sequences that are not newer are ignored, so each attack plays once. The owner records
        /// the sequence but plays nothing here.
        /// </summary>
        private void PresentAttackPresentation(NetworkAttackPresentationState state)
        {
            if (state.Sequence <= 0 || state.Sequence <= presentedAttackSequence)
                return;
            presentedAttackSequence = state.Sequence;
            if (IsOwner)
                return;
            // Age is the server time since publishing, never negative, and 0 when there is no
            // manager or no publish time.
            float presentationAge = NetworkManager == null || state.ServerTime == 0d
                ? 0f
                : Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - state.ServerTime));
            MaximumRemoteAttackPresentationAge = Mathf.Max(
                MaximumRemoteAttackPresentationAge, presentationAge);
            // Clamped to 1..3 so the mask bit below stays within three bits.
            int comboStep = Mathf.Clamp((int)state.ComboStep, 1, 3);
            bool performed = visual?.PlayNetworkAttack(
                comboStep, state.Direction, state.ContactPoint, presentationAge) ?? false;
            if (RoleId == HeroRoleId.Nox)
            {
                Vector3 direction = state.Direction.sqrMagnitude > .01f
                    ? state.Direction.normalized
                    : transform.forward;
                Vector3 sleeve = visual != null
                    ? visual.GetHandVfxPosition(right: true)
                    : state.Origin + Vector3.up * 1f;
                Vector3 position = sleeve + direction * .55f;
                // The projectile starts 0.55 ahead of the right hand, or 1 up from the origin
                // without a visual. A failed spawn counts as a late skip only when the age is 1.45
                // s or more.
                if (RuneProjectile.SpawnReplicatedBasicVisual(
                        OwnerClientId, state.Sequence, position, direction,
                        15.5f,
                        HeroRoleCatalog.Get(HeroRoleId.Nox).AccentColor, presentationAge))
                {
                    RemoteNoxBasicProjectilesSpawned++;
                    NoxStaffConduit.Fire(visual, position, direction,
                        HeroRoleCatalog.Get(HeroRoleId.Nox).AccentColor, false, presentationAge);
                }
                else if (presentationAge >= 1.45f)
                    RemoteNoxBasicProjectileLateSkips++;
            }
            RemoteAttackPresentations++;
            // Subtraction binds tighter than the shift, so step 1 sets bit 0 and step 3 sets bit
            // 2, a value of 4.
            RemoteAttackComboMask |= 1 << comboStep - 1;
            if (!performed)
                RemoteAttackLateSkips++;
        }

        /// <summary>
        /// Flattens the direction and falls back to the player's facing the same way attacks do,
        /// but carries no combo or contact point.
        /// </summary>
        private void PublishDashPresentation(
            int sequence, Vector3 origin, Vector3 direction, bool cancelledAttack)
        {
            if (!IsServer || NetworkManager == null)
                return;
            direction.y = 0f;
            if (direction.sqrMagnitude < .01f)
                direction = transform.forward;
            else
                direction.Normalize();
            dashPresentationState.Value = new NetworkDashPresentationState
            {
                Origin = origin,
                Direction = direction,
                ServerTime = NetworkManager.ServerTime.Time,
                Sequence = sequence,
                CancelledAttack = cancelledAttack,
            };
        }

        /// <summary>
        /// Hands every replicated dash state to PresentDashPresentation.
        /// </summary>
        private void OnDashPresentationChanged(
            NetworkDashPresentationState previous,
            NetworkDashPresentationState current)
        {
            PresentDashPresentation(current);
        }
    }
}
