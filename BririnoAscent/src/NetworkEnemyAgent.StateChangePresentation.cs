/*
 * Presents replicated enemy combat and boss state on the local machine. Network-variable change
 * callbacks and an RPC filter out the server, non-positive sequences and sequences that did not
 * advance, then pass the state to presenter methods that drive the agent, visuals, audio and
 * diagnostic counters. The server writes defeat, boss recovery pacing and rune-adapt states itself
 * and calls the same presenters at once, because most callbacks return early on the server.
 * Presenters derive an age as current server time minus the event's stamped server time, and use
 * it to seek, shorten or skip late effects. Per-kind last-presented sequence fields are shared by
 * the RPC and variable paths, so each hit is shown once.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class NetworkEnemyAgent : NetworkBehaviour
    {
        /// <summary>
        /// Returns the local player's skill count for skill damage kinds and attack count
        /// otherwise, or 0 when no game object or player is found.
        /// </summary>
        static int ClientDamageSequence(NetworkDamageKind kind)
        {
            // The null-conditional chain turns a missing AscentGame into a null hero, so both
            // lookups fall through to the default instead of throwing.
            PlayerHero hero = Object.FindFirstObjectByType<AscentGame>()?.Player;
            if (hero == null) return 0;
            return NetworkCombatRules.IsSkill(kind) ? hero.SkillsUsed : hero.AttacksUsed;
        }
        /// <summary>
        /// Returns the local player's position as the attack origin, or the world origin when no
        /// player exists.
        /// </summary>
        static Vector3 ClientAttackOrigin()
        {
            PlayerHero hero = Object.FindFirstObjectByType<AscentGame>()?.Player;
            return hero == null ? Vector3.zero : hero.transform.position;
        }
        /// <summary>
        /// Records a rejected combat request and always returns false, so a caller can return its
        /// result directly. Only four known reasons also bump a per-reason counter; any other
        /// reason counts only toward the total. Logging is throttled to the first three rejections
        /// and then every 25th: rejections 1, 2, 3, 25 and 50 log, while 4 to 24 stay silent.
        /// </summary>
        bool RejectCombatRequest(string reason)
        {
            RejectedCombatRequests++;
            LastCombatRejection = reason;
            if (reason == "DUPLICATE_DAMAGE_EVENT") DevelopmentDuplicateDamageRejections++;
            else if (reason == "ATTACK_COOLDOWN") DevelopmentReorderedCooldownRejections++;
            else if (reason == "STALE_COMBAT_SEQUENCE") DevelopmentStaleSequenceRejections++;
            else if (reason == "TIMESTAMP_OUT_OF_WINDOW") DevelopmentTimestampRejections++;
            // RejectedCombatRequests is already incremented here, so the first rejection is
            // compared as 1, not 0.
            if (RejectedCombatRequests <= 3 || RejectedCombatRequests % 25 == 0)
                Debug.LogWarning($"[CombatValidation] enemy={NetworkObjectId} rejected={RejectedCombatRequests} reason={reason}");
            return false;
        }
        /// <summary>
        /// True only when no component is NaN or infinite.
        /// </summary>
        static bool IsFinite(Vector3 value) => float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
        /// <summary>
        /// Server-only start of a defeat. A second call while already dying is ignored, so the
        /// replicated death state and despawn timer are set once. Sequence is fixed at 1 because
        /// clients only need a positive value to present it.
        /// </summary>
        public void BeginServerDefeat(float delay, Vector3 direction, Vector3 contactPoint, EnemySurfaceType surface)
        {
            if (!IsServer || death.Value.IsDying) return;
            // The direction is flattened before normalizing. For example, (0, 1, 0.05) becomes (0,
            // 0, 0.05) with squared length 0.0025, which is under 0.01, so the enemy's backward
            // vector is used instead.
            direction.y = 0f;
            if (direction.sqrMagnitude > 0.01f) direction.Normalize();
            else direction = -transform.forward;
            // A delay of 0 or a negative value becomes 0.1 seconds, and that same duration is sent
            // to clients and used for the despawn wait.
            float clampedDelay = Mathf.Max(0.1f, delay);
            death.Value = new NetworkEnemyDeathState
            {
                IsDying = true,
                Direction = direction,
                ContactPoint = contactPoint,
                Surface = surface,
                Duration = clampedDelay,
                Sequence = 1
            };
            StartCoroutine(DespawnAfter(clampedDelay));
        }
        IEnumerator DespawnAfter(float delay)
        {
            yield return new WaitForSeconds(delay);
            // The spawn check skips the despawn if the object is no longer spawned when the wait
            // ends; passing true also destroys the GameObject.
            if (NetworkObject != null && NetworkObject.IsSpawned) NetworkObject.Despawn(true);
        }
        void OnDeathChanged(NetworkEnemyDeathState previous, NetworkEnemyDeathState current)
        {
            // Only clients present remote deaths, and only for a dying state with a positive
            // sequence.
            if (!IsServer && current.IsDying && current.Sequence > 0)
            {
                RemoteDeathsReceived++;
                StartCoroutine(PresentRemoteDeath(current));
            }
        }
        /// <summary>
        /// After waiting one frame, bosses play the finisher if the final execution completed and
        /// the victory presentation otherwise. Room specialists play purification instead. Every
        /// agent then runs its defeat with the replicated direction, contact point, surface and
        /// duration.
        /// </summary>
        IEnumerator PresentRemoteDeath(NetworkEnemyDeathState current)
        {
            // A position/revolution in the same snapshot can arrive after the
            // value-change callback. Present after that batch rather than
            // locally simulating a second defeat.
            yield return null;
            if (agent != null && agent.IsBoss)
            {
                var game = Object.FindFirstObjectByType<AscentGame>();
                // The finisher plays at the enemy's position, while the victory presentation is
                // raised 1.2 units.
                if (finalExecution.Value.Completed) game?.PlayBossFinisherPresentation(transform.position, agent.Archetype);
                else game?.PlayBossVictoryPresentation(transform.position + Vector3.up * 1.2f, agent.Archetype);
            }
            else if (agent != null && agent.IsRoomSpecialist) Object.FindFirstObjectByType<AscentGame>()?.PlaySpecialistPurification(agent.Archetype, transform.position);
            agent?.BeginNetworkDefeat(current.Direction, current.ContactPoint, current.Surface, current.Duration);
        }
        /// <summary>
        /// Clients only. When a development delay or duplicate interval is set, each hit is queued
        /// with a due time of now plus the delay. Every Nth received hit also queues a copy 0.01
        /// seconds later; with N = 3, the 3rd and 6th hits get copies. Otherwise the hit is
        /// presented immediately.
        /// </summary>
        void OnHitChanged(NetworkEnemyHitState previous, NetworkEnemyHitState current)
        {
            if (IsServer || current.Sequence <= 0) return;
            if (developmentHitDelay > 0f || developmentHitDuplicateEvery > 0)
            {
                float due = Time.realtimeSinceStartup + developmentHitDelay;
                developmentDelayedHitStates.Add(new DevelopmentDelayedHitState(current, due));
                developmentReceivedHits++;
                if (developmentHitDuplicateEvery > 0 && developmentReceivedHits % developmentHitDuplicateEvery == 0)
                    developmentDelayedHitStates.Add(new DevelopmentDelayedHitState(current, due + 0.01f));
            }
            else PresentRemoteHit(current);
        }
        /// <summary>
        /// Accepts only strictly increasing sequences. If the last presented sequence is 7, another
        /// 7 or a late 6 is counted as a duplicate and dropped. This is the check the queued
        /// development copies rely on.
        /// </summary>
        void PresentRemoteHit(NetworkEnemyHitState current)
        {
            if (current.Sequence <= lastPresentedHitSequence)
            {
                RemoteDuplicateHitsDiscarded++;
                return;
            }
            lastPresentedHitSequence = current.Sequence;
            if (current.PoiseBroken) RemotePoiseBreakPresentations++;
            agent?.PlayNetworkHit(current.Direction, current.Strength, current.PoiseBroken, current.ContactPoint, current.Surface);
        }
        /// <summary>
        /// Clients only; the server's own writes never reach presentation through this callback.
        /// </summary>
        void OnRoleSkillHitChanged(NetworkRoleSkillHitState previous, NetworkRoleSkillHitState current)
        {
            if (IsServer || current.Sequence <= 0) return;
            PresentRoleSkillHit(current);
        }
        void PresentRoleSkillHit(NetworkRoleSkillHitState current)
        {
            // The guard is repeated so the presenter also rejects empty states when called
            // directly.
            if (current.Sequence <= 0) return;
            if (current.Sequence <= lastPresentedRoleSkillHitSequence)
            {
                RemoteDuplicateRoleSkillHitsDiscarded++;
                return;
            }
            lastPresentedRoleSkillHitSequence = current.Sequence;
            // The replicated role is clamped into the catalog's index range, so an out-of-range
            // value becomes the last role instead of indexing past the catalog.
            var role = (HeroRoleId)Mathf.Clamp((int)current.SourceRole, 0, HeroRoleCatalog.All.Count - 1);
            // A Nox rift mark is counted only when its duration is 5 seconds within a 0.001
            // tolerance.
            if (current.RiftMarkApplied && role == HeroRoleId.Nox && Mathf.Abs(current.RiftMarkDuration - 5f) < 0.001f)
            {
                RemoteNoxRiftMarkApplications++;
                LastRemoteNoxRiftMarkDuration = current.RiftMarkDuration;
            }
            // The counters above also run for hits this client caused, but their visuals are
            // skipped here.
            if (NetworkManager != null && current.SourceClientId == NetworkManager.LocalClientId) return;
            // Age is server-time now minus the event's server time, floored at 0; for example,
            // 100.30 − 100.25 gives 0.05 seconds. It is 0 when there is no NetworkManager.
            float age = NetworkManager != null ? Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - current.ServerTime)) : 0f;
            MaximumRemoteRoleSkillHitAge = Mathf.Max(MaximumRemoteRoleSkillHitAge, age);
            bool presented = RoleSkillVfx.PlayNetworkHitResult(
                role,
                current.Result,
                current.Position,
                current.Direction,
                HeroRoleCatalog.Get(role).AccentColor,
                age);
            // A false result from the VFX call is counted as a late skip, and the remaining
            // bookkeeping is skipped.
            if (!presented)
            {
                RemoteRoleSkillHitLateSkipped++;
                return;
            }
            RemoteRoleSkillHitPresentations++;
            // Hits older than 25 ms are counted as timeline seeks.
            if (age > 0.025f) RemoteRoleSkillHitTimelineSeeks++;
            // These masks keep one bit per role and per result value seen; role index 2 sets bit
            // 4.
            RemoteRoleSkillHitRoleMask |= 1 << (int)role;
            RemoteRoleSkillHitResultMask |= 1 << (byte)current.Result;
            LastRemoteRoleSkillHitPoint = current.Position;
        }
        /// <summary>
        /// Sent to every client except the server, and shares the presenter and sequence field with
        /// the variable callback below.
        /// </summary>
        [Rpc(SendTo.NotServer)]
        void PresentBasicAttackHitRpc(NetworkBasicAttackHitState current)
        {
            // The replicated variable carries the same hit; the sequence check presents it once.
            if (IsServer || current.Sequence <= 0) return;
            PresentBasicAttackHit(current);
        }
        /// <summary>
        /// Clients only; this is the variable path for the same basic-attack hit the RPC above may
        /// already have delivered.
        /// </summary>
        void OnBasicAttackHitChanged(NetworkBasicAttackHitState previous, NetworkBasicAttackHitState current)
        {
            if (IsServer || current.Sequence <= 0) return;
            PresentBasicAttackHit(current);
        }
        /// <summary>
        /// Dedupes against the sequence shared by both delivery paths. For hits from this client,
        /// only the rift-mark consume is shown. For other sources, the steps run in order: audio,
        /// source hit stop and projectile resolution, then a late cutoff, then the secondary queue,
        /// contact trails and impact VFX.
        /// </summary>
        void PresentBasicAttackHit(NetworkBasicAttackHitState current)
        {
            if (current.Sequence <= 0) return;
            if (current.Sequence <= lastPresentedBasicAttackHitSequence)
            {
                RemoteDuplicateBasicAttackHitsDiscarded++;
                return;
            }
            lastPresentedBasicAttackHitSequence = current.Sequence;

            float age = NetworkManager != null ? Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - current.ServerTime)) : 0f;
            // This client's own hits return after the rift-mark consume, so the age maximum,
            // audio, hit stop and impact below are skipped for them.
            if (NetworkManager != null && current.SourceClientId == NetworkManager.LocalClientId)
            {
                PresentNetworkBasicRiftMarkConsume(current, age);
                return;
            }
            MaximumRemoteBasicAttackHitAge = Mathf.Max(MaximumRemoteBasicAttackHitAge, age);
            var role = (HeroRoleId)Mathf.Clamp((int)current.SourceRole, 0, HeroRoleCatalog.All.Count - 1);
            PresentNetworkBasicRiftMarkConsume(current, age);
            // The combo step is clamped to 1–3; 0 becomes 1 and 5 becomes 3.
            int comboStep = Mathf.Clamp((int)current.ComboStep, 1, 3);
            // A false result is counted as a late audio skip only when age is at least 0.45
            // seconds; other failures go uncounted.
            if (CombatFeedback.PlayRemoteRoleAttackLayer(role, current.Position, comboStep, age))
                RemoteBasicAttackAudioPresentations++;
            else if (age >= 0.45f)
                RemoteBasicAttackAudioLateSkipped++;
            CharacterVisual sourceVisual = null;
            // Takes the first active player whose owner matches the source client and points its
            // attack contact at the hit position. If no player matches, sourceVisual stays null
            // and the hit stop and trails below are skipped.
            foreach (CoopNetworkPlayer candidate in CoopNetworkPlayer.ActivePlayers)
                if (candidate != null && candidate.OwnerClientId == current.SourceClientId)
                {
                    sourceVisual = candidate.PresentationVisual;
                    sourceVisual?.SetAttackContactTarget(current.Position);
                    break;
                }
            if (sourceVisual != null && current.Result != NetworkBasicAttackHitResult.Projectile)
            {
                // The hit-stop length is 0.045 seconds for Bram, 0.035 seconds for other roles on
                // combo step 3, and 0.018 seconds otherwise.
                float stopboth = role == HeroRoleId.Bram ? 0.045f : comboStep >= 3 ? 0.035f : 0.018f;
                if (sourceVisual.PlayNetworkAttackHitStop(age, stopboth)) RemoteBasicAttackHitStops++;
                else RemoteBasicAttackHitStopLateSkipped++;
            }
            // Projectile resolution runs before the late cutoff, so replicated projectile state
            // still resolves even when impact visuals are skipped.
            if (current.Result == NetworkBasicAttackHitResult.Projectile)
                RuneProjectile.ResolveReplicatedBasicVisual(
                    current.SourceClientId,
                    current.SourceActionSequence,
                    current.Position);

            // A late snapshot may still resolve replicated state, but it must
            // not reveal impact visuals outside the readable contact window.
            if (age >= 0.72f)
            {
                RemoteBasicAttackHitLateSkipped++;
                return;
            }

            Color accent = HeroRoleCatalog.Get(role).AccentColor;
            // The && short-circuits, so only Secondary results are offered to the coordinator.
            // consumedSecondary is true only when the coordinator accepts one.
            bool consumedSecondary = current.Result == NetworkBasicAttackHitResult.Secondary &&
                BramSecondaryImpactCoordinator.Enqueue(
                    current.SourceClientId,
                    current.SourceActionSequence,
                    current.TargetNetworkObjectId,
                    current.EffectOrigin,
                    current.Position,
                    current.Direction,
                    accent,
                    age);
            // Contact trails are drawn only for non-projectile hits younger than 0.2 seconds.
            if (sourceVisual != null && current.Result != NetworkBasicAttackHitResult.Projectile && age < 0.2f)
            {
                // Bram's trail starts from the release weapon point on combo steps 1 and 3, and
                // from the other point on step 2.
                bool release = role == HeroRoleId.Bram && comboStep != 2;
                // The trail length is 0.2 for Bram. Other roles use 0.1 + step × 0.018, which
                // gives 0.118 on step 1 and 0.154 on step 3.
                float length = role == HeroRoleId.Bram ? 0.2f : 0.1f + comboStep * 0.018f;
                CombatVfx.WeaponTrail(
                    sourceVisual.GetWeaponVfxPosition(release),
                    current.Position,
                    accent,
                    length,
                    0.2f,
                    age);
                RemoteBasicAttackContactTrails++;
                // Bram's third combo step adds a second, shorter trail from the non-release weapon
                // point.
                if (role == HeroRoleId.Bram && comboStep == 3)
                {
                    CombatVfx.WeaponTrail(
                        sourceVisual.GetWeaponVfxPosition(false),
                        current.Position,
                        accent,
                        0.11f,
                        0.2f,
                        age);
                    RemoteBasicAttackContactTrails++;
                }
            }
            // RPC hits bypass the local player's attack coordinator. Reapply the
            // already-replicated combo impact class without another damage event.
            float strength = current.Result == NetworkBasicAttackHitResult.Secondary ? 1.18f :
                current.Result == NetworkBasicAttackHitResult.Projectile ? 0.82f :
                Mathf.Lerp(0.82f, 1.08f, (comboStep - 1) * 0.5f);
            // The strength computed above is 1.18 for Secondary and 0.82 for Projectile. Other
            // results interpolate by step: 0.82 on step 1, 0.95 on step 2 and 1.08 on step 3. The
            // impact is skipped only for a Secondary result the coordinator consumed. The Nox
            // impact does not use strength.
            if (current.Result != NetworkBasicAttackHitResult.Secondary || !consumedSecondary)
            {
                if (role == HeroRoleId.Nox)
                    CombatVfx.NoxImpact(current.Position, current.Direction, accent, false, age);
                else CombatVfx.RoleImpact(role, current.Position, transform.position, current.Direction, accent, strength, true);
            }
            RemoteBasicAttackHitPresentations++;
            if (age > 0.025f) RemoteBasicAttackHitTimelineSeeks++;
            // The combo mask stores step 1 as bit 0, up through step 3 as bit 2.
            RemoteBasicAttackHitRoleMask |= 1 << (int)role;
            RemoteBasicAttackHitResultMask |= 1 << (byte)current.Result;
            RemoteBasicAttackHitComboMask |= 1 << (comboStep - 1);
            LastRemoteBasicAttackHitPoint = current.Position;
        }
        /// <summary>
        /// Does nothing unless the hit consumed a rift mark. It records the bonus damage floored at
        /// 0, always plays the consume effect with Lumi's role and accent regardless of the source
        /// role, and returns whether that effect was shown.
        /// </summary>
        bool PresentNetworkBasicRiftMarkConsume(NetworkBasicAttackHitState current, float age)
        {
            if (!current.RiftMarkConsumed) return false;
            LastNetworkRiftMarkBonusDamage = Mathf.Max(0f, current.RiftMarkBonusDamage);
            bool presented = RoleSkillVfx.PlayNetworkHitResult(
                HeroRoleId.Lumi,
                NetworkRoleSkillHitResult.RiftMarkConsumed,
                current.Position,
                current.Direction,
                HeroRoleCatalog.Get(HeroRoleId.Lumi).AccentColor,
                age);
            if (presented) NetworkBasicRiftMarkConsumePresentations++;
            else NetworkBasicRiftMarkConsumeLateSkipped++;
            return presented;
        }

        /// <summary>
        /// Clients only. A strictly increasing sequence is required, and the sequence is stored
        /// before any branch, so a clear also advances it. An inactive mark, or a missing
        /// NetworkManager, clears the mark. Otherwise the agent receives the full duration plus the
        /// age since the server start, so it can show the remaining part.
        /// </summary>
        void OnRiftMarkChanged(NetworkRiftMarkState previous, NetworkRiftMarkState current)
        {
            if (IsServer || agent == null || current.Sequence <= 0) return;
            if (current.Sequence <= lastPresentedRiftMarkSequence) return;
            lastPresentedRiftMarkSequence = current.Sequence;
            if (!current.Active || NetworkManager == null)
            {
                agent.ClearReplicatedRiftMark();
                return;
            }
            float age = Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - current.ServerStartTime));
            agent.PresentReplicatedRiftMark(current.Duration, age);
        }
        /// <summary>
        /// Only forward phase changes are presented, so a replay of the same or an earlier phase is
        /// ignored. The visual is fetched lazily.
        /// </summary>
        void OnBossPhaseChanged(int previous, int current)
        {
            if (IsServer || current <= previous) return;
            RemoteBossPhaseTransitions++;
            if (visual is null) visual = GetComponent<EnemyVisual>();
            // Room specialists use the specialist phase visual and the game's transition, then
            // return before the boss phase visual.
            if (agent != null && agent.IsRoomSpecialist)
            {
                visual?.SetSpecialistPhase(current, true);
                agent.Game?.PlaySpecialistPhaseTransition(agent); return;
            }
            visual?.SetBossPhase(current, true);
        }
        /// <summary>
        /// A changed Sequence opens or closes a weak-point window; a closed window passes 0 as its
        /// remaining time. HitSequence is cumulative, so going from 4 to 7 adds 3 hits but plays
        /// only one hit effect, at the last hit point.
        /// </summary>
        void OnWeakPointChanged(NetworkBossWeakPointState previous, NetworkBossWeakPointState current)
        {
            if (IsServer) return;
            if (visual is null) visual = GetComponent<EnemyVisual>();
            if (current.Sequence != previous.Sequence)
            {
                if (current.Active) RemoteWeakPointWindows++;
                visual?.SetBossWeakPoint(current.Active, current.Active ? ReplicatedWeakPointRemaining : 0f);
            }
            if (current.HitSequence > previous.HitSequence)
            {
                RemoteWeakPointHits += current.HitSequence - previous.HitSequence;
                visual?.PlayBossWeakPointHit(current.LastHitPoint);
            }
        }
        /// <summary>
        /// Runs on the server as well, but only clients count remote bursts. The announcement lasts
        /// TrinityClearWeakPointBonus seconds, and the burst is scaled to 1.35 on bosses.
        /// </summary>
        void OnRoleSynergyChanged(NetworkRoleSynergyState previous, NetworkRoleSynergyState current)
        {
            if (current.Sequence <= previous.Sequence || current.Sequence <= 0) return;
            if (!IsServer) RemoteRoleSynergyBursts++;
            roleSynergyAnnouncementUntil = Time.realtimeSinceStartup + TrinityClearWeakPointBonus;
            RoleSkillVfx.PlayTriadSynergy(current.Position, agent != null && agent.IsBoss ? 1.35f : 1f);
        }
        /// <summary>
        /// Server expiry time is turned into a local real-time deadline. With expiry at 50.0 and
        /// server time 48.5, the charge lasts 1.5 more seconds. The result is 0 without a
        /// NetworkManager or once expired.
        /// </summary>
        void OnRoleSynergyChargeChanged(NetworkRoleSynergyChargeState previous, NetworkRoleSynergyChargeState current)
        {
            if (current.Sequence <= previous.Sequence || current.Sequence <= 0) return;
            if (!IsServer) RemoteRoleSynergyChargeUpdates++;
            roleSynergyChargeMask = current.RoleMask;
            float remaining = NetworkManager == null ? 0f : Mathf.Max(0f, (float)(current.ExpiresAt - NetworkManager.ServerTime.Time));
            roleSynergyChargeUntil = Time.realtimeSinceStartup + remaining;
            roleSynergyIndicator?.Present(current.RoleMask, remaining);
        }
        void OnTrinityClearChanged(NetworkTrinityClearState previous, NetworkTrinityClearState current)
        {
            if (current.Sequence <= previous.Sequence || current.Sequence <= 0) return;
            if (IsServer) return;
            RemoteTrinityClears++;
            PresentTrinityClear(current);
        }
        void PresentTrinityClear(NetworkTrinityClearState state)
        {
            // A join/enable can compare snapshots containing an old event after
            // a late spawn. Only fresh source states may announce success.
            if (NetworkManager != null && NetworkManager.ServerTime.Time - state.ServerTime > 2.5) return;
            // The announcement lasts 2.8 seconds, and the ring is raised 1.2 units above the
            // agent, or sits at this transform when there is no agent.
            trinityClearAnnouncementUntil = Time.realtimeSinceStartup + 2.8f;
            CombatFeedback.PlayTrinityClear();
            Vector3 point = agent != null ? agent.transform.position + Vector3.up * 1.2f : transform.position;
            CombatVfx.Ring(point, new Color(0.45f, 1f, 0.9f), 5.4f, 0.42f, 0f, false, 1f, 1f, 1f);
        }
        void OnTrinityBreakChanged(NetworkTrinityBreakState previous, NetworkTrinityBreakState current)
        {
            if (current.Sequence <= previous.Sequence || current.Sequence <= 0) return;
            if (IsServer) return;
            RemoteTrinityBreaks++;
            PresentTrinityBreak(current);
        }
        /// <summary>
        /// Uses the same 2.5-second freshness limit as the clear, so an old break in a late
        /// snapshot is not announced.
        /// </summary>
        void PresentTrinityBreak(NetworkTrinityBreakState state)
        {
            if (NetworkManager != null && NetworkManager.ServerTime.Time - state.ServerTime > 2.5) return;
            trinityBreakAnnouncementUntil = Time.realtimeSinceStartup + 2.8f;
            CombatFeedback.PlayTrinityBreak();
            Vector3 point = agent != null ? agent.transform.position + Vector3.up * 1.1f : transform.position;
            CombatVfx.Ring(point, new Color(1f, 0.16f, 0.34f), 6.1f, 0.48f, 0f, false, 1f, 1f, 1f);
            CombatVfx.Burst(point, new Color(1f, 0.24f, 0.12f), 8, 2.8f, 0.22f, 0f, false, 1f, 1f, 1f);
        }
        /// <summary>
        /// Clients only. Each reason and follow-up value seen sets its bit in the diagnostic masks
        /// before the presentation runs.
        /// </summary>
        void OnBossRuneAdaptChanged(NetworkBossRuneAdaptState previous, NetworkBossRuneAdaptState current)
        {
            if (current.Sequence <= previous.Sequence || current.Sequence <= 0 || IsServer) return;
            RemoteBossRuneAdapts++;
            RemoteBossRuneAdaptReasonMask |= 1 << (byte)current.Reason;
            RemoteBossRuneAdaptActionMask |= 1 << (byte)current.FollowUp;
            PresentBossRuneAdapt(current);
        }
        /// <summary>
        /// Also called directly on the server when priming, so the announced fields are written on
        /// both sides. Events more than 3.5 seconds old are dropped before any field changes.
        /// </summary>
        void PresentBossRuneAdapt(NetworkBossRuneAdaptState state)
        {
            if (NetworkManager != null && NetworkManager.ServerTime.Time - state.ServerTime > 3.5) return;
            announcedBossRuneFollowUp = state.FollowUp;
            announcedBossRuneAdaptReason = state.Reason;
            announcedBossRuneRequiredRoleMask = state.RequiredRoleMask;
            announcedBossRuneAdaptSequence = state.Sequence;
            bossRuneAdaptAnnouncementUntil = Time.realtimeSinceStartup + 4f;
            if (!IsServer)
            {
                remoteBossRuneAdaptExpectedFollowUp = state.FollowUp;
                remoteBossRuneAdaptRequiredRoleMask = state.RequiredRoleMask;
                remoteBossRuneAdaptSawRetaliation = false;
                // Requirement and effect are server gameplay facts. Retaliation
                // is local presentation: this flag holds the authoritative
                // three-role objective until this client has spent its own hit.
                remoteBossRuneAdaptRequiresRetaliation =
                    state.Reason == BossRuneAdaptReason.Hit && state.RequiredRoleMask == 7;
            }
            // The world indicator is given the required roles, the follow-up and
            // TrinityClearWeakPointBonus.
            Vector3 point = agent != null ? agent.transform.position + Vector3.up * 1.25f : transform.position;
            announcedBossRuneAdaptPosition = point;
            CombatVfx.Ring(point, BossRuneAdaptColor(state.FollowUp), 4.6f, 0.34f, 0f, false, 1f, 1f, 1f);
            bossRuneAdaptWorldIndicator?.Present(state.RequiredRoleMask, state.FollowUp, TrinityClearWeakPointBonus);
        }

        /// <summary>
        /// Server-only and only for a RiftWarden boss. The pre-incremented sequence always exceeds
        /// the previous one, which the client callback requires. The value is presented on the
        /// server immediately, since the change callback skips the server.
        /// </summary>
        public void PublishBossRecoveryPacing(bool active, bool queuedFollowUpPreserved)
        {
            if (!IsServer || NetworkManager == null || agent == null || agent.Archetype != EnemyArchetype.RiftWarden) return;
            bossRecoveryPacing.Value = new NetworkBossRecoveryPacingState
            {
                Sequence = ++serverBossRecoveryPacingSequence,
                ServerTime = NetworkManager.ServerTime.Time,
                Duration = 2.6f,
                // A boss should not resume until every connected client has had
                // time to show the already-completed pause.
                ResumeGraceDuration = active ? 0f : 1.1f,
                Active = active,
                QueuedFollowUpPreserved = queuedFollowUpPreserved
            };
            PresentBossRecoveryPacing(bossRecoveryPacing.Value);
        }
        void OnBossRecoveryPacingChanged(NetworkBossRecoveryPacingState previous,
            NetworkBossRecoveryPacingState current)
        {
            // Clients only; active states count as pauses and inactive ones as resumes.
            if (current.Sequence <= previous.Sequence || current.Sequence <= 0 || IsServer) return;
            if (current.Active) RemoteBossRecoveryPacingPresentations++;
            else RemoteBossRecoveryPacingResumes++;
            PresentBossRecoveryPacing(current);
        }
        void PresentBossRecoveryPacing(NetworkBossRecoveryPacingState state)
        {
            float age = NetworkManager != null ? Mathf.Max(0, (float)(NetworkManager.ServerTime.Time - state.ServerTime)) : 0f;
            PresentBossRecoveryPacingLocal(agent, state.Active, state.QueuedFollowUpPreserved, state.Sequence,
                state.Duration, state.ResumeGraceDuration, age);
        }
        /// <summary>
        /// Static presenter that also works without networking: a sequence of 0 or less takes the
        /// next local sequence. The announced fields it writes are static, so they are shared by
        /// every instance. On resume, the grace period is reduced by the age; a grace of 1.1 at age
        /// 0.4 leaves 0.7 seconds. Ring and audio play only while age is under the duration. It
        /// returns whether the boss visual presented the pause.
        /// </summary>
        public static bool PresentBossRecoveryPacingLocal(EnemyAgent boss, bool active, bool queuedFollowUpPreserved,
            int sequence = 0, float duration = 2.6f, float resumeGraceDuration = 0f,
            float presentationAge = 0f)
        {
            if (boss == null || boss.Archetype != EnemyArchetype.RiftWarden) return false;
            if (sequence <= 0) sequence = ++localBossRecoveryPacingSequence;
            announcedBossRecoveryPacingSequence = sequence;
            announcedBossRecoveryQueuedFollowUp = queuedFollowUpPreserved;
            announcedBossRecoveryPacingPosition = boss.transform.position + Vector3.up * 1.25f;
            bossRecoveryPacingActive = active;
            if (!active)
            {
                resumeGraceDuration = Mathf.Max(0f, resumeGraceDuration);
                float remaining = Mathf.Max(0f, resumeGraceDuration - presentationAge);
                bossRecoveryResumeGraceUntil = Time.realtimeSinceStartup + remaining;
                bossRecoveryResumeAnnouncementUntil = bossRecoveryResumeGraceUntil;
            }
            var visual = boss.GetComponent<EnemyVisual>();
            bool vigil = visual != null && visual.PresentBossRecoveryPacing(active, duration, presentationAge);
            var worldIndicator = boss.GetComponent<BossRecoveryResumeWorldIndicator>();
            // The resume indicator is added on first use and reconfigured with this boss's network
            // agent on every call.
            if (worldIndicator == null) worldIndicator = boss.gameObject.AddComponent<BossRecoveryResumeWorldIndicator>();
            worldIndicator.Configure(boss.GetComponent<NetworkEnemyAgent>());
            if (active) worldIndicator.Cancel();
            else worldIndicator.Present(resumeGraceDuration, presentationAge);
            if (presentationAge < duration)
            {
                CombatVfx.Ring(announcedBossRecoveryPacingPosition,
                    active ? new Color(0.28f, 0.58f, 0.82f) : new Color(0.42f, 1f, 0.86f),
                    active ? 3.8f : 4.4f, 0.42f,
                    0f, false, 1f, 1f, 1f);
                if (active) CombatFeedback.PlayBossRecoveryPacing(boss.transform.position, presentationAge);
                else CombatFeedback.PlayBossRecoveryResume(boss.transform.position, presentationAge);
            }
            if (active) DevelopmentBossRecoveryPacingPresentations++;
            else DevelopmentBossRecoveryPacingResumes++;
            DevelopmentLastBossRecoveryPacingVisualPresented = vigil;
            return vigil;
        }
        /// <summary>
        /// Sweep and cage follow-ups have their own colors; every other action, including None,
        /// uses the red default.
        /// </summary>
        public static Color BossRuneAdaptColor(NetworkEnemyAction action) => action switch
        {
            NetworkEnemyAction.BossPrismSweep => new Color(0.28f, 1f, 0.86f),
            NetworkEnemyAction.BossPrismCage => new Color(0.82f, 0.42f, 1f),
            _ => new Color(1f, 0.3f, 0.38f)
        };

        /// <summary>
        /// Only the low three bits count, and no roles or all three give an empty label. Otherwise
        /// the upper-cased role ids are joined with '+' in catalog order. For example, mask 5 picks
        /// catalog entries 0 and 2.
        /// </summary>
        static string BossRuneRoleScopeLabel(byte mask)
        {
            mask &= 7;
            if (mask == 0 || mask == 7) return string.Empty;
            string roles = string.Empty;
            int found = 0;
            for (int index = 0; index < HeroRoleCatalog.All.Count; index++)
            {
                if ((mask & (1 << index)) == 0) continue;
                if (found++ > 0) roles += '+';
                roles += HeroRoleCatalog.All[index].Id.ToString().ToUpperInvariant();
            }
            return roles;
        }
        /// <summary>
        /// Clients only. Poise-broken follows the active flag, and an active state shows the
        /// execution 1.35 units up. An inactive state shows the timeout only when it timed out;
        /// otherwise nothing plays.
        /// </summary>
        void OnFinalExecutionChanged(NetworkBossExecutionState previous, NetworkBossExecutionState current)
        {
            if (current.Sequence <= previous.Sequence || current.Sequence <= 0 || IsServer) return;
            RemoteFinalExecutionUpdates++;
            visual?.SetBossPoiseBroken(current.Active);
            if (current.Active) PresentLocalFinalExecution(agent != null ? agent.transform.position + Vector3.up * 1.35f : transform.position);
            else if (current.TimedOut) PresentLocalFinalExecutionTimeout(agent != null ? agent.transform.position + Vector3.up * 1.2f : transform.position);
        }
        /// <summary>
        /// Static so it can run without a network instance. It reuses the Trinity clear sound, sets
        /// a 3.2-second announcement and adds a camera impulse.
        /// </summary>
        public static void PresentLocalFinalExecution(Vector3 point)
        {
            finalExecutionAnnouncementUntil = Time.realtimeSinceStartup + 3.2f;
            CombatFeedback.PlayTrinityClear();
            CombatVfx.Ring(point, new Color(1f, 0.78f, 0.2f), 6.4f, 0.55f, 0f, false, 1f, 1f, 1f);
            CombatVfx.Burst(point, new Color(0.5f, 1f, 0.92f), 12, 3.4f, 0.22f, 0f, false, 1f, 1f, 1f);
            CombatCameraFeedback.Impulse(0.22f, 0.3f, 2.1f, TrinityClearHealingFraction);
        }
        /// <summary>
        /// Static counterpart for a timed-out execution. It reuses the Trinity break sound and sets
        /// a 2.8-second announcement.
        /// </summary>
        public static void PresentLocalFinalExecutionTimeout(Vector3 point)
        {
            finalExecutionTimeoutAnnouncementUntil = Time.realtimeSinceStartup + 2.8f;
            CombatFeedback.PlayTrinityBreak();
            CombatVfx.Ring(point, new Color(1f, 0.12f, 0.22f), 6.4f, 0.5f, 0f, false, 1f, 1f, 1f);
            CombatVfx.Burst(point, new Color(1f, 0.22f, 0.08f), 10, 3.1f, 0.22f, 0f, false, 1f, 1f, 1f);
        }
        /// <summary>
        /// Static diagnostic values shared by all instances; the recovery pacing ones are written
        /// by PresentBossRecoveryPacingLocal.
        /// </summary>
        public static int DevelopmentBossRuneAdaptPresentations { get; private set; }
        public static Color DevelopmentLastBossRuneAdaptColor { get; private set; }
        public static int DevelopmentBossRecoveryPacingPresentations { get; private set; }
        public static int DevelopmentBossRecoveryPacingResumes { get; private set; }
        public static bool DevelopmentLastBossRecoveryPacingVisualPresented { get; private set; }

        /// <summary>
        /// Server-only development hook. It rejects a non-positive volley sequence, a None
        /// follow-up or a None reason. It writes a rune-adapt state with the next sequence and the
        /// role mask cut to three bits, then presents it on the server as clients will.
        /// </summary>
        public bool DevelopmentPrimeBossMigrationAdaptState(int volleySequence, NetworkEnemyAction followUp,
            BossRuneAdaptReason reason, byte requiredRoleMask)
        {
            if (!IsServer || NetworkManager == null || volleySequence <= 0 || followUp == NetworkEnemyAction.None ||
                reason == BossRuneAdaptReason.None) return false;
            var state = new NetworkBossRuneAdaptState
            {
                VolleySequence = volleySequence,
                Sequence = ++serverBossRuneAdaptSequence,
                ServerTime = NetworkManager.ServerTime.Time,
                FollowUp = followUp,
                Reason = reason,
                RequiredRoleMask = (byte)(requiredRoleMask & 7)
            };
            bossRuneAdapt.Value = state;
            PresentBossRuneAdapt(state);
            return true;
        }
        /// <summary>
        /// Succeeds only when the agent's own priming returns true. It then publishes an active
        /// pause that keeps the queued follow-up, and reports true only if the stored state
        /// reflects both, which needs a RiftWarden, since publishing is skipped for other
        /// archetypes.
        /// </summary>
        public bool DevelopmentPrimeBossMigrationRecoveryState()
        {
            if (!IsServer || NetworkManager == null || agent?.DevelopmentPrimeBossMigrationRecovery() != true) return false;
            PublishBossRecoveryPacing(true, true);
            return bossRecoveryPacing.Value.Active && bossRecoveryPacing.Value.QueuedFollowUpPreserved;
        }
    }
}
