/*
 * Server-side validation and publishing of combat hits against one networked enemy. Clients send
 * damage, skill-smoke, rift-mark and knockback requests as server RPCs. Each request first goes
 * through ValidateCombatRequest, which checks state, timestamp, lag-compensated origin and range,
 * and optionally a rate limit. It then goes through role-specific checks and the player's own
 * event authorization before damage is applied. Accepted hits are written to network variables
 * through the Publish helpers so every peer can present them. Skill hits also feed
 * RegisterServerRoleSkill, which tracks recent skill times per role and fires a synergy burst when
 * every role slot is fresh.
 */
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class NetworkEnemyAgent : NetworkBehaviour
    {
        /// <summary>
        /// Drives the Lumi rift-mark consume path on the server without a client request. It
        /// returns true only if the mark was cleared, the enemy's health fraction dropped and a
        /// positive bonus was applied, so a caller can check the whole consume-and-publish chain.
        /// </summary>
        public bool DevelopmentConsumeLumiBasicRiftMark()
        {
            if (!IsSpawned || !IsServer || agent == null || !agent.AuthoritativeRiftMarked || NetworkManager == null)
            {
                return false;
            }

            CoopNetworkPlayer lumi = null;
            // Picks the first active Lumi player whose IsServer flag is set; any later Lumi
            // players are ignored.
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
            {
                if (player != null && player.IsServer && player.RoleId == HeroRoleId.Lumi)
                {
                    lumi = player;
                    break;
                }
            }

            if (lumi == null)
            {
                return false;
            }

            // Health and hit position are captured before consuming, because the consume may
            // already change health and the check at the end compares against this value.
            var healthBeforeHit = agent.AuthoritativeHealthFraction;
            var hitEffectOrigin = agent.GetHitVfxPosition(lumi.transform.position);
            var consumedRiftMark = TryConsumeApprovedLumiBasicRiftMark(
                lumi,
                out var bonusDamage);
            // Synchronizes whether or not the consume succeeded, so replicated mark state matches
            // the agent either way.
            SynchronizeAuthoritativeRiftMark();
            if (!consumedRiftMark)
            {
                return false;
            }

            // Published as a first-step melee hit from Lumi's position toward the enemy, carrying
            // the bonus that was actually applied.
            PublishBasicAttackHit(
                HeroRoleId.Lumi,
                NetworkBasicAttackHitResult.Melee,
                hitEffectOrigin,
                transform.position - lumi.transform.position,
                lumi.transform.position,
                1,
                lumi.OwnerClientId,
                90001,
                riftMarkConsumed: true,
                riftMarkBonusDamage: bonusDamage);
            return !agent.AuthoritativeRiftMarked &&
                   agent.AuthoritativeHealthFraction < healthBeforeHit &&
                   bonusDamage > 0f;
        }

        /// <summary>
        /// Main entry for client-claimed damage. Checks run from cheap to costly: kind range,
        /// shared validation, role and origin rules, hit index, claim bound, then the player's
        /// event authorization. Only after all of them is the event de-duplicated and the damage
        /// applied.
        /// </summary>
        [Rpc(SendTo.Server)]
        private void RequestDamageRpc(
            float requestedDamage,
            byte requestedKind,
            int sequence,
            byte hitIndex,
            Vector3 attackOrigin,
            Vector3 effectOrigin,
            double claimedServerTime,
            RpcParams rpcParams = default)
        {
            // Values above 4 are rejected before the cast, so only 0 through 4 ever reach
            // NetworkDamageKind.
            if (requestedKind > 4)
            {
                RejectCombatRequest("INVALID_DAMAGE_KIND");
                return;
            }

            var kind = (NetworkDamageKind)requestedKind;
            var sender = rpcParams.Receive.SenderClientId;
            // Rate limiting is off for this path; the per-player authorization and the duplicate
            // set below guard against repeats instead.
            if (!ValidateCombatRequest(
                    sender,
                    requestedDamage,
                    attackOrigin,
                    claimedServerTime,
                    NetworkCombatRules.IsSkill(kind),
                    false,
                    out var currentMaximumClaim))
            {
                return;
            }

            // Indexing ConnectedClients cannot fail here because ValidateCombatRequest already
            // confirmed the sender has a player object.
            var player = NetworkManager.ConnectedClients[sender].PlayerObject
                .GetComponent<CoopNetworkPlayer>();
            if (player == null)
            {
                RejectCombatRequest("PLAYER_COMPONENT_MISSING");
                return;
            }

            if ((kind == NetworkDamageKind.BasicProjectile ||
                 kind == NetworkDamageKind.SkillProjectile) &&
                player.RoleId != HeroRoleId.Nox)
            {
                DevelopmentInvalidProjectileRoleRejections++;
                RejectCombatRequest("INVALID_PROJECTILE_ROLE");
                return;
            }

            if (kind == NetworkDamageKind.Secondary && player.RoleId != HeroRoleId.Bram)
            {
                RejectCombatRequest("INVALID_SECONDARY_ROLE");
                return;
            }

            if (!IsFinite(effectOrigin))
            {
                RejectCombatRequest("INVALID_EFFECT_ORIGIN");
                return;
            }

            // Secondary hits carry their own impact point. It must lie within 2.05 units of the
            // enemy and within Bram's attack range plus 0.75 of the attack origin.
            if (kind == NetworkDamageKind.Secondary &&
                (Vector3.Distance(effectOrigin, transform.position) > 2.05f ||
                 Vector3.Distance(effectOrigin, attackOrigin) >
                 HeroRoleCatalog.Get(HeroRoleId.Bram).AttackRange + 0.75f))
            {
                RejectCombatRequest("INVALID_SECONDARY_ORIGIN");
                return;
            }

            if (hitIndex > NetworkCombatRules.MaximumHitIndex(
                    player.RoleId,
                    player.BuildCode,
                    kind))
            {
                RejectCombatRequest("INVALID_HIT_INDEX");
                return;
            }

            // The claim bound uses hit index 3 and scales it by the perfect-dodge multiplier
            // without consuming it. Claims above 125 % are rejected; for example, a computed 20
            // with multiplier 1 allows claims up to 25. The claimed amount is never applied.
            var maximumClaim = NetworkCombatRules.Damage(
                player.RoleId,
                player.BuildCode,
                kind,
                3);
            maximumClaim *= player.PerfectDodgeDamageClaimMultiplier(kind);
            if (requestedDamage > maximumClaim * 1.25f)
            {
                RejectCombatRequest("CLAIMED_DAMAGE_OUT_OF_BOUNDS");
                return;
            }

            // Authorization supplies the hit index used for damage, so the applied amount follows
            // the server's view of the combo rather than the client's hitIndex.
            if (!player.TryAuthorizeCombatEvent(
                    kind,
                    sequence,
                    claimedServerTime,
                    out var authoritativeHitIndex,
                    out var rejectionReason))
            {
                RejectCombatRequest(rejectionReason);
                return;
            }

            var damage = NetworkCombatRules.Damage(
                player.RoleId,
                player.BuildCode,
                kind,
                authoritativeHitIndex);
            // The key is sender, skill flag, sequence and the client-sent hit index. The same
            // sequence may land several hit indices, but each one only once.
            var damageEvent = new CombatDamageEvent(
                sender,
                NetworkCombatRules.IsSkill(kind),
                sequence,
                hitIndex);
            // De-duplication runs before the perfect-dodge multiplier is consumed, so a rejected
            // duplicate leaves that multiplier in place.
            if (!acceptedDamageEvents.Add(damageEvent))
            {
                RejectCombatRequest("DUPLICATE_DAMAGE_EVENT");
                return;
            }

            damage *= player.ConsumePerfectDodgeDamageMultiplier(kind);
            LastApprovedRemoteDamage = damage;
            AcceptedRewoundHits++;
            if (NetworkCombatRules.IsSkill(kind))
            {
                RegisterServerRoleSkill(player.RoleId);
            }

            // Secondary hits are placed at the validated effect origin; every other kind uses the
            // attack origin.
            var impactOrigin = kind == NetworkDamageKind.Secondary
                ? effectOrigin
                : attackOrigin;
            var lumiRiftMarkBonus = 0f;
            // Only Basic kind can consume Lumi's mark here; the helper rejects non-Lumi players
            // itself.
            var consumedLumiRiftMark =
                kind == NetworkDamageKind.Basic &&
                TryConsumeApprovedLumiBasicRiftMark(player, out lumiRiftMarkBonus);
            // While this flag is true, RegisterLocalAuthoritativeSkillHit and
            // PublishLocalAuthoritativeRoleSkillHit return early, so damage applied on a remote
            // client's behalf is not also credited to the host's player. The finally block clears
            // it even if TakeDamage throws.
            applyingApprovedRemoteDamage = true;
            try
            {
                agent.TakeDamage(damage, kind, hitIndex, impactOrigin);
            }
            finally
            {
                applyingApprovedRemoteDamage = false;
            }

            // Checked after damage: a living enemy that is marked after a Nox skill projectile
            // counts as a Nox mark application with a 5 second duration.
            var appliedRiftMark =
                kind == NetworkDamageKind.SkillProjectile &&
                player.RoleId == HeroRoleId.Nox &&
                !agent.IsDying &&
                agent.AuthoritativeRiftMarked;
            if (appliedRiftMark)
            {
                SynchronizeAuthoritativeRiftMark();
                ServerNoxRiftMarkApplications++;
                LastServerNoxRiftMarkDuration = 5f;
            }

            // Skill kinds publish only a role skill hit and stop here; the basic-hit publish below
            // covers Basic, BasicProjectile and Secondary.
            if (NetworkCombatRules.IsSkill(kind))
            {
                PublishRoleSkillHit(
                    player.RoleId,
                    NetworkRoleSkillHitResult.Impact,
                    agent.GetHitVfxPosition(attackOrigin),
                    transform.position - attackOrigin,
                    hitIndex,
                    sender,
                    appliedRiftMark,
                    appliedRiftMark ? 5f : 0f);
                return;
            }

            // Result maps BasicProjectile to Projectile and Secondary to Secondary, with every
            // other kind treated as Melee. The authoritative hit index becomes the combo step.
            PublishBasicAttackHit(
                player.RoleId,
                kind == NetworkDamageKind.BasicProjectile
                    ? NetworkBasicAttackHitResult.Projectile
                    : kind == NetworkDamageKind.Secondary
                        ? NetworkBasicAttackHitResult.Secondary
                        : NetworkBasicAttackHitResult.Melee,
                agent.GetHitVfxPosition(impactOrigin),
                transform.position - impactOrigin,
                effectOrigin,
                authoritativeHitIndex,
                sender,
                sequence,
                consumedLumiRiftMark,
                lumiRiftMarkBonus);
        }

        /// <summary>
        /// Consumes the enemy's rift mark for a Lumi player and reports the build-based bonus. On
        /// any failure bonusDamage is reset to 0, so callers can pass it on unconditionally.
        /// </summary>
        private bool TryConsumeApprovedLumiBasicRiftMark(
            CoopNetworkPlayer player,
            out float bonusDamage)
        {
            bonusDamage = 0f;
            if (!IsServer ||
                player == null ||
                player.RoleId != HeroRoleId.Lumi ||
                !agent.AuthoritativeRiftMarked)
            {
                return false;
            }

            bonusDamage = NetworkCombatRules.RiftMarkBonusDamage(player.BuildCode);
            if (!agent.ConsumeRiftMarkAuthoritative(bonusDamage))
            {
                bonusDamage = 0f;
                return false;
            }

            SynchronizeAuthoritativeRiftMark();
            return true;
        }

        /// <summary>
        /// Credits a skill hit dealt directly on the server to the player owned by the local
        /// client. It acts only on the first such player and does nothing while remote damage is
        /// being applied.
        /// </summary>
        public void RegisterLocalAuthoritativeSkillHit(NetworkDamageKind kind)
        {
            if (!IsServer || applyingApprovedRemoteDamage ||
                !NetworkCombatRules.IsSkill(kind) ||
                NetworkManager == null)
            {
                return;
            }

            foreach (var player in CoopNetworkPlayer.ActivePlayers)
            {
                if (player != null &&
                    player.IsServer &&
                    player.IsOwner &&
                    player.OwnerClientId == NetworkManager.LocalClientId)
                {
                    RegisterServerRoleSkill(player.RoleId);
                    return;
                }
            }
        }

        /// <summary>
        /// Publishes a server-local skill hit for the locally owned player. It applies the same Nox
        /// rift-mark accounting as remote skill projectiles, except there is no dying check here.
        /// </summary>
        public void PublishLocalAuthoritativeRoleSkillHit(
            NetworkDamageKind kind,
            Vector3 position,
            Vector3 direction,
            int hitIndex)
        {
            if (!IsServer || applyingApprovedRemoteDamage ||
                !NetworkCombatRules.IsSkill(kind) ||
                NetworkManager == null)
            {
                return;
            }

            foreach (var player in CoopNetworkPlayer.ActivePlayers)
            {
                if (player == null ||
                    !player.IsServer ||
                    !player.IsOwner ||
                    player.OwnerClientId != NetworkManager.LocalClientId)
                {
                    continue;
                }

                var appliedRiftMark =
                    kind == NetworkDamageKind.SkillProjectile &&
                    player.RoleId == HeroRoleId.Nox &&
                    agent.AuthoritativeRiftMarked;
                if (appliedRiftMark)
                {
                    SynchronizeAuthoritativeRiftMark();
                    ServerNoxRiftMarkApplications++;
                    LastServerNoxRiftMarkDuration = 5f;
                }

                PublishRoleSkillHit(
                    player.RoleId,
                    NetworkRoleSkillHitResult.Impact,
                    position,
                    direction,
                    hitIndex,
                    player.OwnerClientId,
                    appliedRiftMark,
                    appliedRiftMark ? 5f : 0f);
                return;
            }
        }

        /// <summary>
        /// Builds and replicates one role-skill hit state, then presents it on the server too.
        /// Roles outside the catalog range are dropped silently.
        /// </summary>
        private void PublishRoleSkillHit(
            HeroRoleId role,
            NetworkRoleSkillHitResult result,
            Vector3 position,
            Vector3 direction,
            int hitIndex,
            ulong sourceClientId,
            bool riftMarkApplied = false,
            float riftMarkDuration = 0f)
        {
            if (!IsSpawned || !IsServer || NetworkManager == null ||
                (int)role < 0 || (int)role >= HeroRoleCatalog.All.Count)
            {
                return;
            }

            // Direction is flattened to the ground plane. If its length is 0.1 or less (squared
            // 0.01), the enemy's backward vector is used instead of normalizing near-zero input.
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.01f
                ? direction.normalized
                : -transform.forward;
            var state = new NetworkRoleSkillHitState
            {
                SourceRole = (byte)role,
                Result = result,
                Position = position,
                Direction = direction,
                ServerTime = NetworkManager.ServerTime.Time,
                Sequence = ++serverRoleSkillHitSequence,
                HitIndex = (byte)Mathf.Clamp(hitIndex, 0, byte.MaxValue),
                RiftMarkApplied = riftMarkApplied,
                RiftMarkDuration = Mathf.Max(0f, riftMarkDuration),
                SourceClientId = sourceClientId
            };
            roleSkillHit.Value = state;
            PresentRoleSkillHit(state);
        }

        /// <summary>
        /// Same flattening and sequencing as role-skill hits. The state is stored in the network
        /// variable, sent through an RPC and presented locally on the server.
        /// </summary>
        private void PublishBasicAttackHit(
            HeroRoleId role,
            NetworkBasicAttackHitResult result,
            Vector3 position,
            Vector3 direction,
            Vector3 effectOrigin,
            int comboStep,
            ulong sourceClientId,
            int sourceActionSequence,
            bool riftMarkConsumed = false,
            float riftMarkBonusDamage = 0f)
        {
            if (!IsSpawned || !IsServer || NetworkManager == null ||
                (int)role < 0 || (int)role >= HeroRoleCatalog.All.Count)
            {
                return;
            }

            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.01f
                ? direction.normalized
                : -transform.forward;
            var state = new NetworkBasicAttackHitState
            {
                SourceRole = (byte)role,
                ComboStep = (byte)Mathf.Clamp(comboStep, 1, 3),
                Result = result,
                Position = position,
                Direction = direction,
                EffectOrigin = effectOrigin,
                ServerTime = NetworkManager.ServerTime.Time,
                Sequence = ++serverBasicAttackHitSequence,
                SourceActionSequence = sourceActionSequence,
                RiftMarkConsumed = riftMarkConsumed,
                RiftMarkBonusDamage = Mathf.Max(0f, riftMarkBonusDamage),
                TargetNetworkObjectId = NetworkObjectId,
                SourceClientId = sourceClientId
            };
            basicAttackHit.Value = state;
            PresentBasicAttackHitRpc(state);
            PresentBasicAttackHit(state);
        }

        /// <summary>
        /// Records a skill use for one of role slots 0..2 and fires the synergy burst when every
        /// slot is within 4 seconds and the 2.5 second cooldown has passed.
        /// </summary>
        private void RegisterServerRoleSkill(HeroRoleId role)
        {
            if (!IsServer || agent == null || agent.IsDying ||
                (int)role < 0 || (int)role > 2)
            {
                return;
            }

            var now = NetworkManager.ServerTime.Time;
            recentRoleSkillTimes[(int)role] = now;
            // The charge is published on every recorded skill, even when the cooldown prevents a
            // burst.
            PublishRoleSynergyCharge(now);
            if (now < nextRoleSynergyTime)
            {
                return;
            }

            for (var index = 0; index < recentRoleSkillTimes.Length; index++)
            {
                // Any slot older than 4 seconds blocks the burst; a slot reset to double.MinValue
                // is always that old.
                if (now - recentRoleSkillTimes[index] > 4.0)
                {
                    return;
                }
            }

            // Resetting every slot means a new burst needs fresh skills from every role again, not
            // only the cooldown to expire.
            nextRoleSynergyTime = now + 2.5;
            for (var index = 0; index < recentRoleSkillTimes.Length; index++)
            {
                recentRoleSkillTimes[index] = double.MinValue;
            }

            // Burst damage is 18 times difficulty, kept between 12 and 45. For example, difficulty
            // 1 gives 18, 0.5 gives 9 raised to 12, and 3 gives 54 lowered to 45.
            var damage = Mathf.Clamp(18f * difficulty.Value, 12f, 45f);
            // Burst effect and damage origin sit one unit behind the enemy.
            var effectOrigin = agent.GetHitVfxPosition(transform.position - transform.forward);
            roleSynergy.Value = new NetworkRoleSynergyState
            {
                Position = effectOrigin,
                Damage = damage,
                ServerTime = now,
                Sequence = ++serverRoleSynergySequence
            };
            agent.Game?.RecordSynergyBurst();
            agent.TakeDamage(
                damage,
                NetworkDamageKind.Secondary,
                0,
                transform.position - transform.forward);
            Debug.Log(
                $"[ServerRoleSynergy] enemy={NetworkObjectId} sequence={serverRoleSynergySequence} " +
                $"damage={damage:0.0} roles=LUMI+BRAM+NOX");
        }

        /// <summary>
        /// Builds a bitmask of role slots used within the last 4 seconds and the earliest time one
        /// of them lapses. For example, with slot 0 at 10 s, slot 2 at 11.5 s and now at 12 s, the
        /// mask is 5 and the charge expires at 14 s.
        /// </summary>
        private void PublishRoleSynergyCharge(double now)
        {
            byte roleMask = 0;
            double expiresAt = double.MaxValue;
            for (var index = 0; index < recentRoleSkillTimes.Length; index++)
            {
                if (now - recentRoleSkillTimes[index] > 4.0)
                {
                    continue;
                }

                roleMask |= (byte)(1 << index);
                expiresAt = System.Math.Min(expiresAt, recentRoleSkillTimes[index] + 4.0);
            }

            roleSynergyCharge.Value = new NetworkRoleSynergyChargeState
            {
                RoleMask = roleMask,
                ExpiresAt = roleMask == 0 ? now : expiresAt,
                Sequence = ++serverRoleSynergyChargeSequence
            };
            Debug.Log(
                $"[ServerRoleSynergyCharge] enemy={NetworkObjectId} sequence={serverRoleSynergyChargeSequence} " +
                $"mask={roleMask} remaining={System.Math.Max(0d, expiresAt - now):0.00}s");
        }

        /// <summary>
        /// Client-side sender for a skill event that only feeds synergy. It uses the estimated
        /// server time as the claimed hit time.
        /// </summary>
        public void SendRoleSynergyValidationSmokeRequest(int sequence)
        {
            if (!IsSpawned || sequence < 0)
            {
                return;
            }

            RequestRoleSynergySmokeRpc(
                sequence,
                ClientAttackOrigin(),
                ClientHitTime());
        }

        /// <summary>
        /// Server handler for synergy smoke requests. It validates as a special request with
        /// nominal damage 1 and no rate limit, requires the player's last action to be a skill,
        /// then authorizes the event with the kind matching the role.
        /// </summary>
        [Rpc(SendTo.Server)]
        private void RequestRoleSynergySmokeRpc(
            int sequence,
            Vector3 attackOrigin,
            double claimedServerTime,
            RpcParams rpcParams = default)
        {
            var sender = rpcParams.Receive.SenderClientId;
            if (!ValidateCombatRequest(
                    sender,
                    1f,
                    attackOrigin,
                    claimedServerTime,
                    true,
                    false,
                    out _))
            {
                return;
            }

            var player = NetworkManager.ConnectedClients[sender].PlayerObject
                .GetComponent<CoopNetworkPlayer>();
            if (player == null || player.LastAction != NetworkCombatAction.Skill)
            {
                RejectCombatRequest("SKILL_ACTION_NOT_APPROVED");
                return;
            }

            if (!player.TryAuthorizeCombatEvent(
                    player.RoleId == HeroRoleId.Nox
                        ? NetworkDamageKind.SkillProjectile
                        : NetworkDamageKind.Skill,
                    sequence,
                    claimedServerTime,
                    out _,
                    out var rejectionReason))
            {
                RejectCombatRequest(rejectionReason);
                return;
            }

            // The key puts the sender id in the high 32 bits and the sequence in the low 32, so
            // sender 3 with sequence 7 gives 3·2³² + 7. Each sender may use a sequence only once.
            var smokeEventKey = sender << 32 | (uint)sequence;
            if (!acceptedRoleSynergySmokeEvents.Add(smokeEventKey))
            {
                RejectCombatRequest("DUPLICATE_SYNERGY_SKILL");
                return;
            }

            // No damage is dealt; the enemy only gets a skill time for synergy and a visible
            // impact with hit index 0.
            RegisterServerRoleSkill(player.RoleId);
            PublishRoleSkillHit(
                player.RoleId,
                NetworkRoleSkillHitResult.Impact,
                agent.GetHitVfxPosition(attackOrigin),
                transform.position - attackOrigin,
                0,
                sender);
            Debug.Log(
                $"[ServerRoleSkillSmoke] player={player.UserId} role={player.RoleId} " +
                $"sequence={sequence} accepted=True");
        }

        /// <summary>
        /// Lets a Lumi client request a rift-mark consume. The client's bonusDamage is only checked
        /// for being finite and non-negative; it is not used as the amount.
        /// </summary>
        [Rpc(SendTo.Server)]
        private void RequestConsumeRiftMarkRpc(
            float bonusDamage,
            Vector3 attackOrigin,
            double claimedServerTime,
            RpcParams rpcParams = default)
        {
            var sender = rpcParams.Receive.SenderClientId;
            if (!ValidateCombatRequest(
                    sender,
                    bonusDamage,
                    attackOrigin,
                    claimedServerTime,
                    true,
                    true,
                    out var currentMaximumClaim))
            {
                return;
            }

            var player = NetworkManager.ConnectedClients[sender].PlayerObject
                .GetComponent<CoopNetworkPlayer>();
            if (player == null || player.RoleId != HeroRoleId.Lumi)
            {
                RejectCombatRequest("INVALID_RIFT_CONSUMER_ROLE");
                return;
            }

            // The applied bonus is the build bonus capped by the validated maximum, which is six
            // times base damage. For example, a bonus of 30 with base damage 4 becomes 24.
            var authoritativeBonus = Mathf.Min(
                NetworkCombatRules.RiftMarkBonusDamage(player.BuildCode),
                currentMaximumClaim);
            // A failed consume is ignored silently; nothing is rejected or published.
            if (agent.ConsumeRiftMarkAuthoritative(authoritativeBonus))
            {
                SynchronizeAuthoritativeRiftMark();
                PublishRoleSkillHit(
                    player.RoleId,
                    NetworkRoleSkillHitResult.RiftMarkConsumed,
                    agent.GetHitVfxPosition(attackOrigin),
                    transform.position - attackOrigin,
                    0,
                    sender);
            }
        }

        /// <summary>
        /// Unreliable delivery means lost knockback requests are never resent. Force is clamped to
        /// 0..8 before it reaches the agent.
        /// </summary>
        [Rpc(SendTo.Server, Delivery = RpcDelivery.Unreliable)]
        private void RequestKnockbackRpc(
            Vector3 origin,
            float force,
            double claimedServerTime,
            RpcParams rpcParams = default)
        {
            var sender = rpcParams.Receive.SenderClientId;
            if (!ValidateCombatRequest(sender, 1f, origin, claimedServerTime, true, true, out _))
            {
                return;
            }

            var player = NetworkManager.ConnectedClients[sender].PlayerObject
                .GetComponent<CoopNetworkPlayer>();
            player?.RecordServerControl(1);
            agent.ApplyKnockback(origin, Mathf.Clamp(force, 0f, 8f));
            if (player != null)
            {
                PublishRoleSkillHit(
                    player.RoleId,
                    NetworkRoleSkillHitResult.Knockback,
                    agent.GetHitVfxPosition(origin),
                    transform.position - origin,
                    0,
                    sender);
            }
        }

        /// <summary>
        /// Shared gate for every combat RPC here. Callers treat a false result as rejection, and
        /// maximumDamage stays 0 unless every check passes.
        /// </summary>
        private bool ValidateCombatRequest(
            ulong sender,
            float requestedDamage,
            Vector3 attackOrigin,
            double claimedServerTime,
            bool special,
            bool applyRateLimit,
            out float maximumDamage)
        {
            maximumDamage = 0f;
            if (!IsServer || agent == null || agent.IsDying ||
                float.IsNaN(requestedDamage) || float.IsInfinity(requestedDamage) ||
                requestedDamage < 0f)
            {
                return RejectCombatRequest("INVALID_DAMAGE_OR_STATE");
            }

            if (!IsFinite(attackOrigin) || double.IsNaN(claimedServerTime) ||
                double.IsInfinity(claimedServerTime))
            {
                return RejectCombatRequest("INVALID_ORIGIN_OR_TIME");
            }

            if (!NetworkManager.ConnectedClients.TryGetValue(sender, out var client) ||
                client.PlayerObject == null)
            {
                return RejectCombatRequest("UNKNOWN_SENDER");
            }

            var player = client.PlayerObject.GetComponent<CoopNetworkPlayer>();
            if (player == null || player.Health <= 0f)
            {
                return RejectCombatRequest("PLAYER_UNAVAILABLE");
            }

            var now = NetworkManager.ServerTime.Time;
            // Claims may be up to 0.1 s ahead of server time or up to 0.5 s behind it.
            var historicalTimeDelta = now - claimedServerTime;
            if (historicalTimeDelta < -0.1d || historicalTimeDelta > 0.5d)
            {
                return RejectCombatRequest("TIMESTAMP_OUT_OF_WINDOW");
            }

            // A claim slightly in the future is sampled at the current time, since history only
            // covers the past.
            var sampleTime = System.Math.Min(now, claimedServerTime);
            if (!player.TrySampleServerCombatPosition(sampleTime, out var historicalPlayer) ||
                !serverPositionHistory.TrySample(sampleTime, out var historicalEnemy))
            {
                return RejectCombatRequest("HISTORY_UNAVAILABLE");
            }

            var role = HeroRoleCatalog.Get(player.RoleId);
            // The origin must lie within 2.5 units of the player's sampled position, plus movement
            // over the elapsed lag capped at 0.5 s. For example, move speed 6 with 0.2 s of lag
            // gives 3.7.
            var originTolerance = 2.5f + role.MoveSpeed *
                                  Mathf.Clamp((float)historicalTimeDelta, 0f, 0.5f);
            var originDistance = Vector3.Distance(attackOrigin, historicalPlayer);
            if (originDistance > originTolerance)
            {
                return RejectCombatRequest(
                    $"ORIGIN_MISMATCH_{originDistance:0.0}_{originTolerance:0.0}");
            }

            // Each ManaVeil stack adds 1.5 units of reach, but only for Nox.
            var noxProjectileRange = player.RoleId == HeroRoleId.Nox
                ? NetworkHeroBuildCodec.GetStacks(player.BuildCode, BlessingId.ManaVeil) * 1.5f
                : 0f;
            // Special requests get 3 units of slack beyond the role range and others get 2. For
            // example, a Nox with range 2 and two stacks gets 2 + 3 + 2 = 7 for a basic hit.
            var maximumRange = role.AttackRange + noxProjectileRange + (special ? 3f : 2f);
            var targetDistance = Vector3.Distance(attackOrigin, historicalEnemy);
            if (targetDistance > maximumRange)
            {
                return RejectCombatRequest(
                    $"TARGET_OUT_OF_RANGE_{targetDistance:0.0}_{maximumRange:0.0}");
            }

            if (applyRateLimit)
            {
                // Timestamps are kept per sender in separate tables for special and ordinary
                // requests. They are updated only when a request passes, so rejected requests do
                // not extend the wait.
                var realtime = Time.realtimeSinceStartup;
                var timestamps = special ? lastSpecialRequest : lastDamageRequest;
                var cooldown = special ? 0.08f : 0.035f;
                if (timestamps.TryGetValue(sender, out var lastRequest) &&
                    realtime - lastRequest < cooldown)
                {
                    return RejectCombatRequest("RATE_LIMITED");
                }

                timestamps[sender] = realtime;
            }

            maximumDamage = role.BaseDamage * 6f;
            return true;
        }

        /// <summary>
        /// Estimated server time used as the claimed hit time; it is 0 when no network manager
        /// exists.
        /// </summary>
        private double ClientHitTime() =>
            NetworkManager == null ? 0 : NetworkManager.ServerTime.Time;
    }
}
