/*
 * Builds and animates the boss-only visuals of an enemy: a core point light, a ground aura ring, a
 * weak-point reticle with prongs, an openable shell of plates, core cracks, fracture shards and
 * per-phase attachments. The Create methods run once and build these objects hidden, keeping
 * handles in fields and lists. AnimateBossPhase then runs each frame and reads the shared timers
 * for the weak point, phase transition and shell hit to blend the plates, pulse scales, spin the
 * reticle and drive the light. SetBossPoiseBroken moves the core between whole, shattered and
 * reforming, and AnimateBossCoreShatter plays that motion and finishes the reform. The Rift Warden
 * archetype gets its own counts, shapes and colors; every other agent, including a null one, gets
 * the Swarm Heart look.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class EnemyVisual : MonoBehaviour
    {
        /// <summary>
        /// Everything built here starts inactive except the light, which starts at zero intensity,
        /// so nothing shows until phase logic turns it on. Each SetParent falls back to
        /// model.transform when bossCore is null, so model must already exist before this runs.
        /// </summary>
        void CreateBossReadabilityLighting()
        {
            bool warden = agent != null && agent.Archetype == EnemyArchetype.RiftWarden;
            string bossName = warden ? "Rift Warden" : "Swarm Heart";
            GameObject lightObject = new GameObject(bossName + " Core Light");
            Transform lightTransform = lightObject.transform;
            // Passing false to SetParent keeps the local values, so the zeroed local position puts
            // the light exactly at the core's pivot.
            lightTransform.SetParent(bossCore != null ? bossCore : model.transform, false);
            lightTransform.localPosition = Vector3.zero;
            bossCoreLight = lightObject.AddComponent<Light>();
            bossCoreLight.type = LightType.Point;
            bossCoreLight.shadows = LightShadows.None;
            bossCoreLight.range = 3.6f;
            // The real color, intensity and range are written every frame by AnimateBossPhase.
            bossCoreLight.intensity = 0f;

            GameObject auraObject = new GameObject(bossName + " Phase Aura");
            // The aura hangs off the enemy root, not the core, so the core's scale pulse does not
            // stretch it.
            auraObject.transform.SetParent(transform, false);
            auraObject.transform.localPosition = new Vector3(0f, -0.43f, 0f);
            bossAura = auraObject.AddComponent<LineRenderer>();
            bossAura.useWorldSpace = false;
            bossAura.loop = true;
            // Mobile gets fewer line vertices.
            bossAura.positionCount = Application.isMobilePlatform ? 32 : 48;
            bossAura.widthMultiplier = 0.045f;
            bossAura.numCornerVertices = 1;
            bossAura.numCapVertices = 1;
            for (int index = 0; index < bossAura.positionCount; index++)
            {
                // Points are evenly spaced in the XZ plane at radius 1.22. With 48 points each
                // step is 7.5 degrees, and loop closes the last segment back to the first.
                float angle = index * Mathf.PI * 2f / bossAura.positionCount;
                bossAura.SetPosition(index, new Vector3(Mathf.Cos(angle) * 1.22f, 0f, Mathf.Sin(angle) * 1.22f));
            }
            auraObject.SetActive(false);

            GameObject ringObject = new GameObject(bossName + " Weak Point Reticle");
            ringObject.transform.SetParent(bossCore != null ? bossCore : model.transform, false);
            ringObject.transform.localPosition = Vector3.zero;
            bossWeakPointRing = ringObject.AddComponent<LineRenderer>();
            bossWeakPointRing.useWorldSpace = false;
            bossWeakPointRing.loop = true;
            // Warden always uses 16 points. Swarm Heart uses 20 on mobile and 32 elsewhere.
            bossWeakPointRing.positionCount = warden ? 16 : Application.isMobilePlatform ? 20 : 32;
            bossWeakPointRing.widthMultiplier = 0.055f;
            bossWeakPointRing.numCornerVertices = 1;
            bossWeakPointRing.numCapVertices = 1;
            for (int index = 0; index < bossWeakPointRing.positionCount; index++)
            {
                float angle = index * Mathf.PI * 2f / bossWeakPointRing.positionCount;
                // For the Warden, odd points pull in to 0.64 while even points stay at 0.78, so 16
                // points trace an eight-pointed star. Swarm Heart draws a plain circle. Unlike the
                // aura, this ring lies in the XY plane, slightly toward -Z.
                float ringRadius = warden && index % 2 != 0 ? 0.64f : 0.78f;
                bossWeakPointRing.SetPosition(index, new Vector3(Mathf.Cos(angle) * ringRadius, Mathf.Sin(angle) * ringRadius, -0.08f));
            }
            Color reticleColor = warden ? new Color(0.24f, 0.96f, 1f) : new Color(1f, 0.86f, BossShellHitDuration);
            bossWeakPointRing.startColor = reticleColor;
            bossWeakPointRing.endColor = warden ? new Color(0.94f, 0.42f, 1f) : Color.white;
            // reticleColor is also reused below for the prong glow.
            RuntimeMaterials.ApplyGlow(bossWeakPointRing, reticleColor, warden ? 1.45f : 4.2f);
            ringObject.SetActive(false);

            bossWeakPointProngs = new GameObject(bossName + " Weak Point Prongs").transform;
            bossWeakPointProngs.SetParent(bossCore != null ? bossCore : model.transform, false);
            bossWeakPointProngs.localPosition = Vector3.zero;
            // Prongs sit at radius 0.96, just outside the 0.78 reticle ring. There are 8 for the
            // Warden and 4 otherwise.
            int prongCount = warden ? 8 : 4;
            for (int index = 0; index < prongCount; index++)
            {
                float angle = index * Mathf.PI * 2f / prongCount;
                GameObject prong = GameObject.CreatePrimitive(PrimitiveType.Cube);
                prong.name = string.Format("Core Target Prong {0}", index + 1);
                prong.transform.SetParent(bossWeakPointProngs, false);
                prong.transform.localPosition = new Vector3(Mathf.Cos(angle) * 0.96f, Mathf.Sin(angle) * 0.96f, -0.06f);
                prong.transform.localRotation = Quaternion.Euler(0f, 0f, -angle * Mathf.Rad2Deg);
                prong.transform.localScale = new Vector3(0.23f, 0.055f, 0.055f);
                // Primitive cubes come with a collider. Removing it keeps these decorative pieces
                // from adding collision.
                Collider c = prong.GetComponent<Collider>();
                if (c != null) Destroy(c);
                RuntimeMaterials.ApplyCharacterGlow(prong.GetComponent<Renderer>(), reticleColor, warden ? 1.1f : 3.8f);
            }
            bossWeakPointProngs.gameObject.SetActive(false);
            // These helpers parent to the same core-or-model fallback. The cracks and shards are
            // only hidden; nothing in this method shows them.
            CreateBossWeakPointShell();
            CreateBossCoreCracks();
            CreateBossCoreShards();
        }

        /// <summary>
        /// Each plate starts at its closed pose and stays active. Its closed and open poses are
        /// stored in bossShellPlates, and AnimateBossPhase later blends between them.
        /// </summary>
        void CreateBossWeakPointShell()
        {
            bool warden = agent != null && agent.Archetype == EnemyArchetype.RiftWarden;
            int plateCount = warden ? 8 : 6;
            bossWeakPointShell = new GameObject(warden
                ? "Rift Warden Replaceable Prism Shell"
                : "Swarm Heart Replaceable Core Shell").transform;
            bossWeakPointShell.SetParent(bossCore != null ? bossCore : model.transform, false);
            bossWeakPointShell.localPosition = Vector3.zero;

            // With no agent, the phase-1 secondary color is used.
            Color shellColor = agent != null ? agent.BossPhaseSecondaryColor : BossPhasePresentation.Secondary(1);
            for (int index = 0; index < plateCount; index++)
            {
                float angle = index * Mathf.PI * 2f / plateCount;
                float closedAngle = angle * Mathf.Rad2Deg;
                GameObject plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
                plate.name = warden ? string.Format("Prism Iris Plate {0}", index + 1) : string.Format("Core Shell Plate {0}", index + 1);
                plate.transform.SetParent(bossWeakPointShell, false);

                // Closed plates hug the core at radius 0.55 or 0.58, slightly toward -Z. Open
                // plates spread to 1.38 or 1.22 and move back to positive Z. Example: Swarm Heart
                // plate 0 goes from (0.58, 0, -0.12) to (1.22, 0, 0.16).
                Vector3 closedPosition = new Vector3(Mathf.Cos(angle) * (warden ? 0.55f : 0.58f), Mathf.Sin(angle) * (warden ? 0.55f : 0.58f), -0.12f);
                Vector3 openPosition = new Vector3(Mathf.Cos(angle) * (warden ? 1.38f : 1.22f), Mathf.Sin(angle) * (warden ? 1.38f : 1.22f), warden ? 0.24f : 0.16f);
                // The extra 90 degrees lays each plate's long X axis tangent to the ring; at angle
                // 0 that axis points along Y.
                Quaternion closedRotation = Quaternion.Euler(0f, 0f, closedAngle + 90f);
                // Opening adds a tilt of up to 52 degrees split between X and Y by the plate's
                // angle. Plate 0 tilts 52 degrees about Y, and a plate at 90 degrees tilts -52
                // degrees about X.
                Quaternion openRotation = Quaternion.Euler(-Mathf.Sin(angle) * 52f, Mathf.Cos(angle) * 52f, closedAngle + 90f);
                plate.transform.SetLocalPositionAndRotation(closedPosition, closedRotation);
                plate.transform.localScale = warden ? new Vector3(0.54f, 0.16f, 0.2f) : new Vector3(0.62f, 0.23f, 0.18f);
                Collider c = plate.GetComponent<Collider>();
                if (c != null) Destroy(c);
                RuntimeMaterials.ApplyCharacterGlow(plate.GetComponent<Renderer>(), shellColor, 1.25f);
                // Animation always interpolates between these stored poses, never from the plate's
                // current pose, so blends do not drift.
                bossShellPlates.Add(new BossShellPlateState(plate.transform, closedPosition, openPosition, closedRotation, openRotation));
            }
        }

        /// <summary>
        /// Builds three hidden four-point crack polylines at 22, 142 and 262 degrees. This code
        /// never activates them; AnimateBossPhase only flickers the width of cracks that are
        /// already active.
        /// </summary>
        void CreateBossCoreCracks()
        {
            Color crackColor = new Color(1f, 0.92f, 0.52f);
            for (int crackIndex = 0; crackIndex < 3; crackIndex++)
            {
                GameObject crackObject = new GameObject(string.Format("Core Crack Branch {0}", crackIndex + 1));
                crackObject.transform.SetParent(bossCore != null ? bossCore : model.transform, false);
                crackObject.transform.localPosition = Vector3.zero;
                LineRenderer crack = crackObject.AddComponent<LineRenderer>();
                crack.useWorldSpace = false;
                crack.positionCount = 4;
                crack.widthMultiplier = 0.038f;
                crack.numCornerVertices = 1;
                crack.numCapVertices = 1;
                float angle = (22f + crackIndex * 120f) * Mathf.Deg2Rad;
                // side points along the branch angle and direction is perpendicular to it. In the
                // loop below, side carries the distance outward and direction carries the sideways
                // jog.
                Vector2 direction = new Vector2(-Mathf.Sin(angle), Mathf.Cos(angle));
                Vector2 side = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                for (int pointIndex = 0; pointIndex < 4; pointIndex++)
                {
                    // Points lie 0.12, 0.30, 0.48 and 0.66 out from the center, with sideways
                    // offsets of 0, +0.055, -0.045 and 0, which gives a zigzag.
                    float along = 0.12f + pointIndex * 0.18f;
                    float sideOffset = pointIndex switch { 1 => 0.055f, 2 => -0.045f, _ => 0f };
                    Vector2 point = side * along + direction * sideOffset;
                    // Z of -0.23 places the crack in front of the core surface.
                    crack.SetPosition(pointIndex, new Vector3(point.x, point.y, -0.23f));
                }
                crack.startColor = Color.white;
                crack.endColor = crackColor;
                RuntimeMaterials.ApplyGlow(crack, crackColor, 5.2f);
                crackObject.SetActive(false);
                bossCoreCracks.Add(crack);
            }
        }

        /// <summary>
        /// Builds 12 Warden or 8 Swarm Heart hidden cubes at the core center.
        /// AnimateBossCoreShatter later pushes each one out along its stored direction.
        /// </summary>
        void CreateBossCoreShards()
        {
            bool warden = agent != null && agent.Archetype == EnemyArchetype.RiftWarden;
            int shardCount = warden ? 12 : 8;
            for (int index = 0; index < shardCount; index++)
            {
                float angle = index * Mathf.PI * 2f / shardCount;
                GameObject shard = GameObject.CreatePrimitive(PrimitiveType.Cube);
                shard.name = warden
                    ? string.Format("Warden Prism Shatter {0}", index + 1)
                    : string.Format("Core Fracture Shard {0}", index + 1);
                shard.transform.SetParent(bossCore != null ? bossCore : model.transform, false);
                // Index-based Euler angles give each shard a different fixed orientation without
                // randomness.
                shard.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.Euler(index * 23f, index * 41f, index * 47f));
                // Odd-indexed shards are scaled down to 78 percent.
                shard.transform.localScale = (warden ? new Vector3(0.16f, 0.36f, 0.14f) : new Vector3(0.2f, BossShellHitDuration, 0.16f)) * (index % 2 == 0 ? 1f : 0.78f);
                Collider c = shard.GetComponent<Collider>();
                if (c != null) Destroy(c);
                Color shardColor = warden
                    ? (index % 2 == 0 ? new Color(0.22f, 0.94f, 1f) : new Color(0.9f, 0.34f, 1f))
                    : new Color(1f, 0.46f, 0.18f);
                RuntimeMaterials.ApplyCharacterGlow(shard.GetComponent<Renderer>(), shardColor, warden ? 4.6f : 3.8f);
                shard.SetActive(false);
                // Z alternates between -0.34 and 0.3 so shards spread in depth too. Normalizing
                // makes the separation factor alone set how far each one flies.
                Vector3 direction = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), index % 2 == 0 ? -0.34f : 0.3f).normalized;
                // Rotation and scale are captured after they are set, so the shatter motion builds
                // on this base pose.
                bossCoreShards.Add(new BossCoreShardState(shard.transform, direction, shard.transform.localRotation, shard.transform.localScale));
            }
        }

        /// <summary>
        /// The core has three states: whole, shattered, and shattered while reforming. true breaks
        /// a whole core; while the core is shattered or reforming, further true calls are ignored.
        /// false starts a reform only from shattered and not yet reforming. Non-bosses, and calls
        /// while BossCoreShatterReady is false, do nothing.
        /// </summary>
        public void SetBossPoiseBroken(bool broken)
        {
            if (agent == null || !agent.IsBoss || !BossCoreShatterReady) return;
            if (broken)
            {
                if (bossCoreShattered) return;
                bossCoreShattered = true;
                bossCoreReforming = false;
                // AnimateBossCoreShatter eases the burst in over the first 0.34 of this age, so it
                // must start at zero.
                bossCoreShatterAge = 0f;
                bossCoreReformBlend = 0f;
                // The solid core renderers are hidden so the shards appear to replace the core.
                for (int index = 0; index < bossCoreBodyRenderers.Count; index++)
                    if (bossCoreBodyRenderers[index] != null) bossCoreBodyRenderers[index].enabled = false;
                for (int index = 0; index < bossCoreShards.Count; index++)
                    if (bossCoreShards[index].Transform != null) bossCoreShards[index].Transform.gameObject.SetActive(true);
                bool warden = agent.Archetype == EnemyArchetype.RiftWarden;
                CombatFeedback.PlayBossPoisePresentation(agent.Archetype, true, CoreVfxPosition);
                if (warden) CombatVfx.WardenCoreAccent(CoreVfxPosition, new Color(BossShellHitDuration, 1f, 0.92f));
                else
                {
                    CombatVfx.Burst(CoreVfxPosition, new Color(1f, 0.52f, 0.18f), 9, 2.1f, 0.22f);
                    CombatVfx.Ring(CoreVfxPosition, Color.white, 1.8f, 0.24f);
                }
            }
            else
            {
                // A core that is whole or already reforming ignores this call, so repeated calls
                // never restart the reform.
                if (!bossCoreShattered || bossCoreReforming) return;
                bossCoreReforming = true;
                bossCoreReformBlend = 0f;
                Color reformColor = agent.Archetype == EnemyArchetype.RiftWarden ? new Color(0.32f, 1f, 0.92f) : new Color(0.42f, 0.86f, 1f);
                CombatFeedback.PlayBossPoisePresentation(agent.Archetype, false, CoreVfxPosition);
                CombatVfx.Ring(CoreVfxPosition, reformColor, agent.Archetype == EnemyArchetype.RiftWarden ? 2f : 1.5f, 0.3f);
            }
        }

        /// <summary>
        /// Attachments are created lazily the first time bossPhase reaches 2 or 3. The null checks
        /// prevent duplicates. Jumping straight to phase 3 creates both attachments in one call.
        /// </summary>
        void EnsureBossPhaseVisuals()
        {
            if (bossPhase >= 2 && phaseTwoVisual == null) phaseTwoVisual = CreateBossPhaseVisual(2, modelProfile != null ? modelProfile.PhaseTwoAttachmentPrefab : null);
            if (bossPhase >= 3 && phaseThreeVisual == null) phaseThreeVisual = CreateBossPhaseVisual(3, modelProfile != null ? modelProfile.PhaseThreeAttachmentPrefab : null);
        }

        /// <summary>
        /// Phase 2 attaches to the core and other phases attach to the crown, falling back to the
        /// model. A prefab takes priority. Without one, the Warden gets its own transformation;
        /// everyone else gets a ring of 3 shards at radius 0.78, or 6 at 1.12.
        /// </summary>
        Transform CreateBossPhaseVisual(int phase, GameObject prefab)
        {
            Transform parent = phase == 2 ? bossCore : bossCrown;
            if (parent == null) parent = model.transform;
            if (prefab != null)
            {
                GameObject visual = Instantiate(prefab, parent);
                visual.name = string.Format("Boss Phase {0} Attachment", phase);
                visual.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                return visual.transform;
            }
            if (agent != null && agent.Archetype == EnemyArchetype.RiftWarden) return CreateRiftWardenPhaseVisual(phase);
            Transform root = new GameObject(string.Format("Boss Phase {0} Prototype Shards", phase)).transform;
            root.SetParent(parent, false);
            // Registered in orbitRoots together with the Warden orbit roots.
            orbitRoots.Add(root);
            int count = phase == 2 ? 3 : 6;
            Color secondary = agent != null ? agent.BossPhaseSecondaryColor : BossPhasePresentation.Secondary(phase);
            for (int index = 0; index < count; index++)
            {
                float angle = index * Mathf.PI * 2f / count;
                float radius = phase == 2 ? 0.78f : 1.12f;
                // Heights alternate between 0 and 0.18. The yaw of index times 360 divided by
                // count turns each shard to follow its place on the ring.
                AddPart(PrimitiveType.Cube, string.Format("Phase {0} Crown Shard", phase), new Vector3(Mathf.Cos(angle) * radius, (index % 2) * 0.18f, Mathf.Sin(angle) * radius),
                    phase == 2 ? new Vector3(0.1f, 0.42f, 0.1f) : new Vector3(0.13f, 0.68f, 0.13f), secondary,
                    new Vector3(24f, index * 360f / count, phase == 3 ? 28f : 12f), root);
            }
            return root;
        }

        /// <summary>
        /// This always parents to the model root, ignoring the core-or-crown choice
        /// CreateBossPhaseVisual makes. Phase 2 adds mirrored left and right armor, tilted ±28
        /// degrees, and 4 prisms orbiting at height 2.6. Any other phase adds 8 prisms at height
        /// 2.95 and radius 1.28.
        /// </summary>
        Transform CreateRiftWardenPhaseVisual(int phase)
        {
            Transform root = new GameObject(string.Format("Rift Warden Phase {0} Replaceable Transformation", phase)).transform;
            root.SetParent(model.transform, false);
            Color primary = phase == 2 ? new Color(0.18f, 0.82f, 1f) : new Color(0.66f, 0.3f, 1f);
            Color accent = phase == 2 ? new Color(BossShellHitDuration, 1f, 0.82f) : new Color(0.24f, 0.9f, 1f);
            if (phase == 2)
            {
                AddPart(PrimitiveType.Cube, "Warden Guard Armor L", new Vector3(-0.82f, 1.32f, 0f), new Vector3(0.3f, 0.72f, 0.48f), primary, new Vector3(8f, 0f, -28f), root);
                AddPart(PrimitiveType.Cube, "Warden Guard Armor R", new Vector3(0.82f, 1.32f, 0f), new Vector3(0.3f, 0.72f, 0.48f), primary, new Vector3(8f, 0f, 28f), root);
                Transform orbit = new GameObject("Warden Phase 2 Guard Orbit").transform;
                orbit.SetParent(root, false);
                orbit.localPosition = Vector3.up * 2.6f;
                orbitRoots.Add(orbit);
                for (int index = 0; index < 4; index++)
                {
                    float angle = index * Mathf.PI * 0.5f;
                    AddPart(PrimitiveType.Cube, string.Format("Warden Guard Prism {0}", index + 1),
                        new Vector3(Mathf.Cos(angle) * 1.02f, (index % 2) * 0.1f, Mathf.Sin(angle) * 1.02f),
                        new Vector3(0.12f, BossShellHitDuration, 0.12f), index % 2 == 0 ? primary : accent, new Vector3(28f, index * 90f, 45f), orbit);
                }
            }
            else
            {
                Transform orbit = new GameObject("Warden Phase 3 Ascendant Orbit").transform;
                orbit.SetParent(root, false);
                orbit.localPosition = Vector3.up * 2.95f;
                orbitRoots.Add(orbit);
                for (int index = 0; index < 8; index++)
                {
                    float angle = index * Mathf.PI * 0.25f;
                    float height = index % 2 == 0 ? 0.1f : -0.08f;
                    AddPart(PrimitiveType.Cube, string.Format("Warden Ascendant Prism {0}", index + 1),
                        new Vector3(Mathf.Cos(angle) * 1.28f, height, Mathf.Sin(angle) * 1.28f),
                        new Vector3(0.12f, index % 2 == 0 ? 0.36f : BossShellHitDuration, 0.12f), index % 2 == 0 ? primary : accent,
                        new Vector3(34f, index * 45f, index % 2 == 0 ? 48f : -32f), orbit);
                }
            }
            return root;
        }

        /// <summary>
        /// Recolors every renderer under bossCore, including line renderers. The true flag also
        /// reaches inactive children, such as hidden shards and cracks.
        /// </summary>
        void ApplyBossCoreGlow()
        {
            if (bossCore == null) return;
            // shattered here means the weak-point window, weakPointRemaining above zero, not the
            // bossCoreShattered poise state.
            bool shattered = weakPointRemaining > 0f;
            bool warden = agent != null && agent.Archetype == EnemyArchetype.RiftWarden;
            Color color = shattered
                ? (warden ? new Color(0.34f, 1f, 0.94f) : new Color(1f, 0.86f, 0.32f))
                : agent != null ? agent.BossPhaseColor : BossPhasePresentation.Primary(bossPhase);
            foreach (Renderer renderer in bossCore.GetComponentsInChildren<Renderer>(true))
                RuntimeMaterials.ApplyCharacterGlow(renderer, color, shattered ? 4.8f : 1.4f + bossPhase * 0.65f);
        }

        /// <summary>
        /// The aura is visible only from phase 2 on. Phase 3 glows at 2.8 instead of 2.
        /// </summary>
        void ApplyBossAuraColor()
        {
            if (bossAura == null) return;
            bossAura.gameObject.SetActive(bossPhase >= 2);
            if (bossPhase < 2) return;
            Color color = agent != null ? agent.BossPhaseSecondaryColor : BossPhasePresentation.Secondary(bossPhase);
            bossAura.startColor = color;
            bossAura.endColor = color;
            RuntimeMaterials.ApplyGlow(bossAura, color, bossPhase == 3 ? 2.8f : 2f);
        }

        void AnimateBossPhase()
        {
            // Returning here also ensures agent is non-null for the direct agent.Archetype reads
            // further down.
            if (agent == null || !agent.IsBoss || deathRemaining > 0f) return;
            // Assumes the transition timer counts down from 0.7. The sine hump peaks at the
            // midpoint: with 0.35 remaining, progress is 0.5 and pulse is 1.
            float pulse = phaseTransitionRemaining > 0f ? Mathf.Sin((1f - phaseTransitionRemaining / 0.7f) * Mathf.PI) : 0f;
            bool shatter = weakPointRemaining > 0f;
            // During the weak-point window the wobble is fast, 10.5 rad/s at ±11 percent.
            // Otherwise speed and depth grow with phase: phase 2 gives 5.6 rad/s at ±5.9 percent.
            float intensity = 1f + Mathf.Sin(Time.time * (shatter ? 10.5f : 3.4f + bossPhase * 1.1f)) * (shatter ? 0.11f : 0.035f + bossPhase * 0.012f);
            // The shell opens at 6.5 per second, fully open in about 0.15 s, and closes more
            // slowly at 4.2 per second.
            bossWeakPointShellBlend = Mathf.MoveTowards(bossWeakPointShellBlend, shatter ? 1f : 0f,
                Time.deltaTime * (shatter ? 6.5f : 4.2f));
            // Smoothstep of the linear blend, 3t² − 2t³, eases both ends of the shell motion.
            float shellBlend = bossWeakPointShellBlend * bossWeakPointShellBlend *
                (3f - 2f * bossWeakPointShellBlend);
            // hitT runs from 0 to 1 as the hit timer counts down. The impulse is a sine hump that
            // shrinks toward the end; at hitT 0.5 it is 1 × 0.825.
            float hitT = 1f - bossShellHitRemaining / BossShellHitDuration;
            float hitImpulse = bossShellHitRemaining > 0f
                ? Mathf.Sin(hitT * Mathf.PI) * (1f - hitT * 0.35f)
                : 0f;
            for (int index = 0; index < bossShellPlates.Count; index++)
            {
                BossShellPlateState plate = bossShellPlates[index];
                if (plate.Transform == null) continue;
                Vector3 expanded = Vector3.LerpUnclamped(plate.ClosedPosition, plate.OpenPosition, shellBlend);
                Vector2 radial = new Vector2(plate.ClosedPosition.x, plate.ClosedPosition.y).normalized;
                // Plates lined up with the hit direction, on either side, push hardest. Alignment
                // runs from 0.42 for a perpendicular plate to 1.0 for a parallel one. The push
                // reaches at most 0.2 units outward and toward -Z.
                float alignment = 0.42f + Mathf.Abs(Vector2.Dot(radial, bossShellHitDirection)) * 0.58f;
                plate.Transform.localPosition = expanded + new Vector3(radial.x, radial.y, -0.22f) * (hitImpulse * alignment * 0.2f);
                plate.Transform.localRotation = Quaternion.SlerpUnclamped(
                    plate.ClosedRotation, plate.OpenRotation, shellBlend);
            }
            // Active cracks flicker between 0.022 and 0.046 width. The index offset keeps the
            // branches out of step.
            for (int index = 0; index < bossCoreCracks.Count; index++)
                if (bossCoreCracks[index] != null && bossCoreCracks[index].gameObject.activeSelf)
                    bossCoreCracks[index].widthMultiplier = 0.034f + Mathf.Sin(Time.time * 18f + index) * 0.012f;
            AnimateBossCoreShatter();
            // The core grows 24 percent per phase above 1, times the wobble, plus up to 22 percent
            // during a transition pulse. At phase 3 with no pulse this is about 1.48 times
            // bossCoreScale.
            if (bossCore != null) bossCore.localScale = bossCoreScale * (intensity * (1f + (bossPhase - 1) * 0.24f) + pulse * 0.22f);
            if (bossCrown != null) bossCrown.localScale = bossCrownScale * (1f + (bossPhase - 1) * 0.14f + pulse * 0.12f);
            float transitionProgress = phaseTransitionRemaining > 0f
                ? Mathf.SmoothStep(0f, 1f, 1f - phaseTransitionRemaining / 0.7f)
                : 1f;
            // The phase-two attachment grows in, from at least 5 percent, only during the move
            // into phase 2 and stays full size after. The phase-three attachment grows in during
            // any transition.
            if (phaseTwoVisual != null) phaseTwoVisual.localScale = Vector3.one * (bossPhase == 2 ? Mathf.Max(0.05f, transitionProgress) : 1f);
            if (phaseThreeVisual != null) phaseThreeVisual.localScale = Vector3.one * Mathf.Max(0.05f, transitionProgress);
            if (phaseTwoVisual != null) phaseTwoVisual.localPosition = Vector3.up * Mathf.Sin(Time.time * 4.2f) * 0.06f;
            if (phaseThreeVisual != null) phaseThreeVisual.localPosition = Vector3.up * (0.08f + Mathf.Sin(Time.time * 6.2f) * 0.1f);
            if (bossAura != null && bossAura.gameObject.activeSelf)
                bossAura.widthMultiplier = (0.042f + bossPhase * 0.006f) * (1f + Mathf.Sin(Time.time * (2.8f + bossPhase)) * 0.3f);
            if (bossWeakPointRing != null && bossWeakPointRing.gameObject.activeSelf)
            {
                // The reticle spins at 95 degrees per second while the prongs turn the other way
                // at 62.
                bossWeakPointRing.transform.localRotation = Quaternion.Euler(0f, 0f, Time.time * 95f);
                bossWeakPointRing.widthMultiplier = 0.05f + Mathf.Sin(Time.time * 10.5f) * 0.018f;
            }
            if (bossWeakPointProngs != null && bossWeakPointProngs.gameObject.activeSelf)
            {
                bossWeakPointProngs.localRotation = Quaternion.Euler(0f, 0f, -Time.time * 62f);
                bossWeakPointProngs.localScale = Vector3.one * (1f + Mathf.Sin(Time.time * 10.5f) * 0.09f);
            }
            if (bossWeakPointShell != null && agent.Archetype == EnemyArchetype.RiftWarden)
                bossWeakPointShell.localRotation = Quaternion.Euler(0f, 0f, bossWeakPointShellBlend * 22.5f + Time.time * (shatter ? 18f : 3f));
            if (bossCoreLight != null)
            {
                bossCoreLight.color = shatter
                    ? (agent.Archetype == EnemyArchetype.RiftWarden ? new Color(BossShellHitDuration, 1f, 0.92f) : new Color(1f, 0.78f, BossShellHitDuration))
                    : agent != null ? agent.BossPhaseColor : BossPhasePresentation.Primary(bossPhase);
                bool warden = agent.Archetype == EnemyArchetype.RiftWarden;
                // Warden base intensity is 0.7 in the window, else 0.25 + 0.08 per phase. Swarm
                // Heart is 2.7 in the window, else 0.45 + 0.32 per phase, so phase 3 gives 1.41.
                // The next line adds ±16 percent flicker.
                float baseIntensity = warden ? shatter ? 0.7f : 0.25f + bossPhase * 0.08f : shatter ? 2.7f : 0.45f + bossPhase * 0.32f;
                bossCoreLight.intensity = baseIntensity * (1f + Mathf.Sin(Time.time * (shatter ? 9f : 3.2f)) * 0.16f);
                bossCoreLight.range = warden ? shatter ? 3f : 2.7f : shatter ? 5.2f : 3.2f + bossPhase * 0.38f;
            }
        }

        /// <summary>
        /// The shatter amount eases from 0 to 1 over the first 0.34 of bossCoreShatterAge. While
        /// reforming it is replaced by 1 minus the smoothstep of the reform blend, which reaches 1
        /// after about 0.36 s at 2.8 per second.
        /// </summary>
        void AnimateBossCoreShatter()
        {
            if (!bossCoreShattered) return;
            float shatter = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(bossCoreShatterAge / 0.34f));
            if (bossCoreReforming)
            {
                bossCoreReformBlend = Mathf.MoveTowards(bossCoreReformBlend, 1f, Time.deltaTime * 2.8f);
                shatter = 1f - bossCoreReformBlend * bossCoreReformBlend * (3f - 2f * bossCoreReformBlend);
            }
            for (int index = 0; index < bossCoreShards.Count; index++)
            {
                BossCoreShardState shard = bossCoreShards[index];
                if (shard.Transform == null) continue;
                // Warden shards fly out to 1.16 and others to 0.82. Each bobs by up to 0.045,
                // spins in proportion to shatter and shrinks to 76 percent at full shatter.
                float separation = agent != null && agent.Archetype == EnemyArchetype.RiftWarden ? 1.16f : 0.82f;
                shard.Transform.localPosition = shard.Direction * (separation * shatter)
                    + Vector3.up * Mathf.Sin(Time.time * 7f + index) * (0.045f * shatter);
                shard.Transform.localRotation = shard.BaseRotation * Quaternion.Euler(
                    shatter * (80f + index * 17f), shatter * (135f + index * 13f), shatter * 65f);
                shard.Transform.localScale = shard.BaseScale * Mathf.Lerp(1f, 0.76f, shatter);
            }

            // Only a finished reform gets past here. It hides the shards, restores the body
            // renderers and clears every flag, so SetBossPoiseBroken(true) can shatter the core
            // again.
            if (!bossCoreReforming || bossCoreReformBlend < 1f) return;
            for (int index = 0; index < bossCoreShards.Count; index++)
                if (bossCoreShards[index].Transform != null) bossCoreShards[index].Transform.gameObject.SetActive(false);
            for (int index = 0; index < bossCoreBodyRenderers.Count; index++)
                if (bossCoreBodyRenderers[index] != null) bossCoreBodyRenderers[index].enabled = true;
            bossCoreShattered = false;
            bossCoreReforming = false;
            bossCoreShatterAge = 0f;
            bossCoreReformBlend = 0f;
        }

        /// <summary>
        /// Searches the whole model hierarchy, including inactive objects and model itself, for an
        /// exact name match. It returns the first match in GetComponentsInChildren order, or null
        /// when nothing matches.
        /// </summary>
        Transform FindChild(string target)
        {
            foreach (Transform transformChild in model.GetComponentsInChildren<Transform>(true))
                if (transformChild.name == target) return transformChild;
            return null;
        }

        /// <summary>
        /// Sets the layer on root and every descendant, inactive ones included. A null root is
        /// ignored.
        /// </summary>
        static void SetLayerRecursively(Transform root, int layer)
        {
            if (root == null) return;
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = layer;
        }
    }
}
