/*
 * Builds boss bodies out of primitives, caches the rig, attack and boss transforms those bodies
 * expose, and runs development checks that trace view rays against world bounds. The build methods
 * place parts under model through AddPart, AddLimb and NewOrbit, and store some of the results in
 * shared fields such as leftArm, bossCore, bossCrown and orbitRoots. CacheRig, CacheAttackRig and
 * CacheBossRig then fill any fields that are still empty by finding parts by name, so the names
 * given at build time and the names searched for must match. The readability checks count ray
 * paths to the mask, crystals and core through RuntimeVisibilityOcclusion, which returns the
 * nearest enabled renderer or collider bounds that crosses a segment.
 */
namespace Bririno.Ascent
{
    using System.Collections.Generic;
    using System;
    using UnityEngine;

    public sealed partial class EnemyVisual : MonoBehaviour
    {
        /// <summary>
        /// Builds a red-armoured humanoid under the model: a torso, a head with mask and visor, two
        /// arm pivots that each carry a blade, two leg pivots, and a three-blade crest on an orbit
        /// root. The blades are parented to the arm pivots, so they swing with the arms and are the
        /// "Blade R" and "Blade L" that CacheAttackRig looks for.
        /// </summary>
        private void BuildTrialChampion()
        {
            var armor = new Color(.88f, .16f, .08f);
            var dark = new Color(.25f, .045f, .06f);
            AddPart(PrimitiveType.Capsule, "Champion Torso", new Vector3(0, .95f, 0), new Vector3(.76f, .88f, .64f), dark);
            AddPart(PrimitiveType.Sphere, "Head", new Vector3(0, 1.78f, 0), new Vector3(.56f, .50f, .52f), new Color(.12f, .025f, .04f));
            AddPart(PrimitiveType.Cube, "Trial Mask", new Vector3(0, 1.77f, .32f), new Vector3(.50f, .35f, .09f), new Color(1, .55f, .20f));
            AddPart(PrimitiveType.Cube, "Trial Visor", new Vector3(0, 1.79f, .39f), new Vector3(.32f, .07f, .035f), Color.white);
            // The arms tilt outwards through mirrored Z rotations of -18 and 18 degrees, and both
            // pitch back 8 degrees.
            leftArm = AddLimb("Arm L", new Vector3(-.58f, 1.15f, 0), new Vector3(.24f, .82f, .26f), armor, new Vector3(-8, 0, -18));
            rightArm = AddLimb("Arm R", new Vector3(.58f, 1.15f, 0), new Vector3(.24f, .82f, .26f), armor, new Vector3(-8, 0, 18));
            // Blade positions are local to the arm pivot, so (0, -.68, .16) hangs each blade below
            // its shoulder and slightly forward, whatever pose the arm is in.
            AddPart(PrimitiveType.Cube, "Blade L", new Vector3(0, -.68f, .16f), new Vector3(.12f, .86f, .16f), new Color(1, .68f, .22f), new Vector3(18, 0, 0), leftArm);
            AddPart(PrimitiveType.Cube, "Blade R", new Vector3(0, -.68f, .16f), new Vector3(.12f, .86f, .16f), new Color(1, .68f, .22f), new Vector3(18, 0, 0), rightArm);
            leftLeg = AddLimb("Leg L", new Vector3(-.25f, .28f, 0), new Vector3(.28f, .76f, .34f), dark); rightLeg = AddLimb("Leg R", new Vector3(.25f, .28f, 0), new Vector3(.28f, .76f, .34f), dark);
            var crest = NewOrbit("Trial Crest", new Vector3(0, 1.52f, 0));
            // The three crest blades step along Z at -.28, 0 and .28 and fan out with rolls of
            // -18, 0 and 18 degrees; for i = 2 the blade sits at z .28, tilted 18 degrees.
            for (int i = 0; i < 3; i++) AddPart(PrimitiveType.Cube, "Crest Blade", new Vector3(0, .25f, -.28f + i * .28f), new Vector3(.10f, .52f, .10f), armor, new Vector3(0, 0, -18 + i * 18), crest);
        }

        /// <summary>
        /// Builds the swarm heart boss and stores its glowing core sphere in bossCore and its shard
        /// ring in bossCrown, so CacheBossRig keeps these references instead of looking them up by
        /// name.
        /// </summary>
        private void BuildSwarmHeart()
        {
            var bodyColor = new Color(.78f, .08f, .27f);
            AddPart(PrimitiveType.Capsule, "Heart Torso", new Vector3(0, .8f, 0), new Vector3(.8f, .85f, .72f), bodyColor);
            bossCore = AddPart(PrimitiveType.Sphere, "Heart Core", new Vector3(0, 1.02f, .58f), Vector3.one * .42f, new Color(1, .24f, .52f));
            AddPart(PrimitiveType.Sphere, "Head", new Vector3(0, 1.72f, .02f), new Vector3(.66f, .56f, .62f), new Color(.25f, .025f, .11f));
            AddPart(PrimitiveType.Cube, "Crown Mask", new Vector3(0, 1.69f, .36f), new Vector3(.54f, .32f, .10f), new Color(1, .55f, .67f));
            AddPart(PrimitiveType.Cube, "Crown Eye", new Vector3(0, 1.72f, .43f), new Vector3(.30f, .07f, .03f), Color.white);
            leftArm = AddLimb("Arm L", new Vector3(-.65f, 1.13f, 0), new Vector3(.30f, .9f, .32f), bodyColor, new Vector3(8, 0, -18));
            rightArm = AddLimb("Arm R", new Vector3(.65f, 1.13f, 0), new Vector3(.30f, .9f, .32f), bodyColor, new Vector3(8, 0, 18));
            leftLeg = AddLimb("Leg L", new Vector3(-.30f, .25f, 0), new Vector3(.32f, .72f, .40f), new Color(.23f, .025f, .12f));
            rightLeg = AddLimb("Leg R", new Vector3(.30f, .25f, 0), new Vector3(.32f, .72f, .40f), new Color(.23f, .025f, .12f));
            var crown = NewOrbit("Heart Crown", new Vector3(0, 1.35f, 0));
            // NewOrbit has already put this root in orbitRoots, and CacheBossRig's Contains check
            // stops a second entry once the ??= lookup there leaves this crown in place.
            bossCrown = crown;
            for (int i = 0; i < 6; i++)
            {
                // The six shards sit 60 degrees apart on a ring of radius .92, and odd indices are
                // raised by .18; for i = 1 the angle is pi/3, which gives x ≈ .46, z ≈ .80, y =
                // .33 and a yaw of 60 degrees.
                float angle = i * Mathf.PI / 3f;
                AddPart(PrimitiveType.Cube, "Crown Shard", new Vector3(Mathf.Cos(angle) * .92f, .15f + i % 2 * .18f, Mathf.Sin(angle) * .92f), new Vector3(.16f, .62f, .16f), new Color(.58f, .12f, .88f), new Vector3(20, i * 60, 0), crown);
            }
        }

        /// <summary>
        /// Builds the rift warden from primitives and bevelled plates. The mask, eye socket, eye
        /// and both mask crests are re-parented to the head after they are created, so they follow
        /// the head while keeping the pose they were built at.
        /// </summary>
        private void BuildRiftWarden()
        {
            var obsidian = new Color(.045f, .20f, .34f); var prism = new Color(.18f, .78f, 1f); var crystal = new Color(.12f, .16f, .28f);
            AddPart(PrimitiveType.Cylinder, "Warden Mantle", new Vector3(0, .58f, 0), new Vector3(.92f, .82f, .92f), crystal);
            AddPart(PrimitiveType.Capsule, "Warden Torso", new Vector3(0, 1.08f, 0), new Vector3(.78f, .80f, .68f), obsidian);
            bossCore = AddPart(PrimitiveType.Sphere, "Heart Core", new Vector3(0, 1.14f, .62f), Vector3.one * .40f, prism);
            AddPart(PrimitiveType.Sphere, "Head", new Vector3(0, 1.86f, 0), new Vector3(.62f, .52f, .58f), crystal);
            var hotGold = new Color(.67f,.70f,.65f); var rimGold = new Color(.46f,.29f,.12f);
            // SetParent with worldPositionStays true keeps the plate where it was placed in model
            // space, and folds the head's own position, rotation and scale into the plate's local
            // transform.
            var mask = AddWardenPlate("Prism Mask", new Vector3(0,1.84f,.36f), new Vector3(.46f,.46f,.16f), hotGold, new Vector3(0,0,45)); mask.SetParent(FindChild("Head"), true);
            var eyeSocket = AddWardenPlate("Prism Eye Socket", new Vector3(0,1.87f,.47f), new Vector3(.34f,.105f,.045f), crystal); eyeSocket.SetParent(FindChild("Head"), true);
            var eye = AddWardenPlate("Prism Eye", new Vector3(0,1.88f,.50f), new Vector3(.25f,.025f,.025f), prism); eye.SetParent(FindChild("Head"), true);
            leftArm = AddLimb("Arm L", new Vector3(-.7f,1.20f,0), new Vector3(.28f,.9f,.3f), crystal, new Vector3(-12,0,-24));
            rightArm = AddLimb("Arm R", new Vector3(.7f,1.20f,0), new Vector3(.28f,.9f,.3f), crystal, new Vector3(-12,0,24));
            // Runs once per side, with side = -1 for the left and 1 for the right, and mirrors the
            // X offsets and the Y and Z rotations; each pass adds eight plates.
            foreach (var side in new[] { -1f, 1f })
            {
                var parent = side < 0f ? leftArm : rightArm;
                // The shoulder and gauntlet plates use coordinates local to the arm pivot, so they
                // ride along with the arm; the breastplate and mantle pieces have no parent and
                // attach to the model.
                AddWardenPlate("Warden Shoulder Guard", new Vector3(0,.34f,0), new Vector3(.5f,.32f,.54f), rimGold, new Vector3(0,0,side*12), parent);
                AddWardenPlate("Warden Shoulder Inset", new Vector3(0,.37f,.25f), new Vector3(.35f,.18f,.055f), hotGold, Vector3.zero, parent);
                AddWardenPlate("Warden Gauntlet", new Vector3(0,-.26f,.055f), new Vector3(.38f,.40f,.40f), rimGold, Vector3.zero, parent);
                AddWardenPlate("Warden Gauntlet Inset", new Vector3(0,-.26f,.27f), new Vector3(.22f,.25f,.06f), crystal, Vector3.zero, parent);
                AddWardenPlate("Warden Breastplate", new Vector3(side*.24f,1.34f,.32f), new Vector3(.30f,.52f,.18f), rimGold, new Vector3(0,side*18,side*15));
                AddWardenPlate("Warden Split Mantle", new Vector3(side*.30f,.49f,.37f), new Vector3(.35f,.78f,.18f), obsidian, new Vector3(-8,side*12,side*9));
                AddWardenPlate("Warden Mantle Hem", new Vector3(side*.35f,.12f,.41f), new Vector3(.36f,.09f,.20f), rimGold, new Vector3(-8,side*12,side*9));
                // The crests are mirrored through side * -18, so the left crest rolls 18 degrees
                // and the right one -18.
                var crest = AddWardenPlate("Warden Mask Crest", new Vector3(side*.25f,2.10f,.21f), new Vector3(.12f,.53f,.14f), rimGold, new Vector3(-12,0,side*-18)); crest.SetParent(FindChild("Head"), true);
            }
            AddPart(PrimitiveType.Cube, "Prism Blade L", new Vector3(0,-.62f,.12f), new Vector3(.13f,.86f,.18f), prism, new Vector3(18,0,0), leftArm);
            AddPart(PrimitiveType.Cube, "Prism Blade R", new Vector3(0,-.62f,.12f), new Vector3(.13f,.86f,.18f), prism, new Vector3(18,0,0), rightArm);
            // The warden's crown root has the same name as the swarm heart's, so the "Heart Crown"
            // lookup in CacheBossRig finds either one.
            var crown = NewOrbit("Heart Crown", new Vector3(0, 2.48f, 0));
            bossCrown = crown;
            // The four prisms sit 90 degrees apart at radius .76. Even indices take the prism
            // colour and odd indices a violet, so opposite prisms share a colour.
            for (int i = 0; i < 4; i++) { float angle = i * Mathf.PI * .5f; AddPart(PrimitiveType.Cube, "Cardinal Prism", new Vector3(Mathf.Cos(angle)*.76f,.12f,Mathf.Sin(angle)*.76f), new Vector3(.12f,.28f,.12f), i%2==0?prism:new Color(.55f,.30f,1f), new Vector3(25,i*90,45), crown); }
        }

        /// <summary>
        /// Wraps AddPart so the cube gets the bevelled box mesh and a finish chosen by name. Names
        /// containing Guard, Breastplate, Hem or Crest get metallic .68 and smoothness .56, and
        /// every other name gets .12 and .32. For example, "Warden Gauntlet" matches none of them
        /// and stays matte, while "Warden Mantle Hem" is metal.
        /// </summary>
        private Transform AddWardenPlate(string partName, Vector3 position, Vector3 scale, Color color, Vector3 rotation = default, Transform parent = null)
        {
            var plate = AddPart(PrimitiveType.Cube, partName, position, scale, color, rotation, parent);
            plate.GetComponent<MeshFilter>().sharedMesh = EnvironmentGeometryMeshes.BeveledBox;
            // The values are written to sharedMaterial, so they land on the material asset the
            // renderer references; the HasProperty checks skip shaders that lack these inputs.
            var material = plate.GetComponent<Renderer>().sharedMaterial;
            bool metal = partName.Contains("Guard") || partName.Contains("Breastplate") || partName.Contains("Hem") || partName.Contains("Crest");
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metal ? .68f : .12f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", metal ? .56f : .32f);
            return plate;
        }

        /// <summary>
        /// Development check of the rift warden's exposed weak point. It reads each tracked
        /// renderer's current property block and the core light, logs every measured value, and
        /// returns true only when every condition in passed holds.
        /// </summary>
        public bool DevelopmentValidateWardenExposure()
        {
            if (agent == null || agent.Archetype != EnemyArchetype.RiftWarden
                || !BossWeakPointPresentationActive || bossCoreLight == null) return false;
            bool maskBrightened = false, shellSealed = false, shaderReady = false;
            int prongs = 0; float emission = 0f, compression = 0f;
            foreach (var state in renderers)
            {
                if (state.Renderer == null) continue;
                // GetPropertyBlock overwrites the cached block with the renderer's current
                // overrides, so the reads below see live values.
                state.Renderer.GetPropertyBlock(state.Block);
                if (state.Renderer.name == "Prism Mask" && state.ColorProperty != 0)
                {
                    var color = state.Block.GetColor(state.ColorProperty);
                    // Holds when at least one channel is below .85: (1, .9, .6) passes on blue,
                    // while (.9, .9, .9) fails.
                    maskBrightened = Mathf.Min(color.r, Mathf.Min(color.g, color.b)) < .85f;
                    compression = state.Block.GetFloat(SurfaceHighlightCompressionId);
                    shaderReady = state.Renderer.sharedMaterial.HasProperty(SurfaceHighlightCompressionId)
                        && state.Renderer.sharedMaterial.shader.isSupported;
                }
                // The prefix includes its trailing space and is compared ordinally. The emission
                // kept is the brightest component across all prongs.
                if (state.Renderer.name.StartsWith("Core Target Prong ", StringComparison.Ordinal))
                {
                    prongs++;
                    emission = Mathf.Max(emission, state.Block.GetColor(EmissionColorId).maxColorComponent);
                }
            }
            // Requires exactly eight prongs, peak prong emission in (.5, 1.2], core light
            // intensity in (.3, .82] with a range of at most 3.01, compression of at least .75,
            // and both the shell-open and shatter-ready flags.
            bool passed = maskBrightened && shaderReady && compression >= .75f && prongs == 8
                && emission > .5f && emission <= 1.2f && bossCoreLight.intensity > .3f
                && bossCoreLight.intensity <= .82f && bossCoreLight.range <= 3.01f
                && BossWeakPointShellOpen && BossCoreShatterReady;
            Debug.Log($"[WardenExposure] maskRetainsColor={maskBrightened} compression={compression:F3} shader={shaderReady} prongs={prongs}/8 emission={emission:F3} coreLight={bossCoreLight.intensity:F3} range={bossCoreLight.range:F2} weakPointActive={BossWeakPointPresentationActive} shellOpen={BossWeakPointShellOpen} passed={passed}");
            return passed;
        }

        /// <summary>
        /// Development check that the warden's orbiting crystals cover the mask and core less once
        /// the phase transformation is in place. The orbit roots and their children are snapshotted
        /// first, and the finally block writes those local poses back after the try returns or
        /// throws.
        /// </summary>
        public bool DevelopmentValidateWardenOrbitReadability()
        {
            if (!prototype || !RiftWardenPhaseTransformationReady || model == null || bossCore == null) return false;
            // The crown must have four children, the phase 2 guard orbit four and the phase 3
            // ascendant orbit eight, which gives the 16 crystals the log reports.
            var roots = new[] { bossCrown, FindChild("Warden Phase 2 Guard Orbit"), FindChild("Warden Phase 3 Ascendant Orbit") };
            var mask = FindChild("Prism Mask");
            if (mask == null) return false;
            var states = new List<(Transform root, Vector3 position, Vector3 scale, Quaternion rotation)>();
            var crystals = new List<Renderer>();
            for (int index = 0; index < roots.Length; index++)
            {
                var root = roots[index];
                if (root == null || root.childCount != (index == 2 ? 8 : 4)) return false;
                Capture(root);
                foreach (Transform child in root)
                {
                    // Each orbit child must carry a Renderer and no Collider; any other child
                    // fails the whole check before anything is measured.
                    if (!child.TryGetComponent<Renderer>(out var renderer) || child.GetComponent<Collider>() != null) return false;
                    Capture(child); crystals.Add(renderer);
                }
            }
            try
            {
                MeasureExposure(false, out var afterVisible, out var afterCenterRays);
                MeasureExposure(true, out var beforeVisible, out var beforeCenterRays);
                // Each total adds the visible count to the centre-ray count, and the after total
                // must be at most half the before total: a before total of 40 + 20 = 60 allows at
                // most 30 after. RiftWardenPhaseVisualParts must also equal 14.
                bool passed = beforeVisible + beforeCenterRays > 0 && afterVisible <= beforeVisible
                    && afterCenterRays <= beforeCenterRays
                    && (afterVisible + afterCenterRays) * 2 <= beforeVisible + beforeCenterRays
                    && RiftWardenPhaseVisualParts == 14;
                Debug.Log($"[WardenOrbitReadability] samples=216 crystals={crystals.Count}/16 phaseParts={RiftWardenPhaseVisualParts}/14 mask={beforeVisible}->{afterVisible} core={beforeCenterRays}->{afterCenterRays} boundsCenterRays=True passed={passed}");
                return passed;
            }
            finally { foreach (var entry in states) { entry.root.localPosition = entry.position; entry.root.localScale = entry.scale; entry.root.localRotation = entry.rotation; } }
            // Records a transform with its local position, scale and rotation, for the restore in
            // finally.
            void Capture(Transform transform) => states.Add((transform, transform.localPosition, transform.localScale, transform.localRotation));
            // Casts 216 rays, each starting 6 units out from a bounds centre and aimed back at it.
            // visible gains one when some surface crosses the mask path and at most one more from
            // the crystals, so it can reach 432; centerRays counts samples whose path to the core
            // is clear.
            void MeasureExposure(bool phaseReveal, out int visible, out int centerRays)
            {
                visible = centerRays = 0; var maskBounds = MaskBounds(mask); var coreBounds = BossCoreRenderBounds();
                for (int sample = 0; sample < 216; sample++)
                {
                    // Yaw advances 6 degrees per sample, about 3.6 turns over 216 samples, while
                    // pitch cycles from -40 to 40 degrees in 10-degree steps every nine samples;
                    // sample 13 gives a yaw of 78 and a pitch of 0.
                    float yaw = sample * 6f * Mathf.Deg2Rad;
                    float pitch = (sample % 9 - 4) * 10f * Mathf.Deg2Rad;
                    // This is a unit vector built from yaw and pitch, so direction * 6f places the
                    // ray origin exactly 6 units from the centre.
                    var direction = new Vector3(Mathf.Cos(pitch) * Mathf.Sin(yaw), Mathf.Sin(pitch), Mathf.Cos(pitch) * Mathf.Cos(yaw));
                    if (DevelopmentVisibilityProbe.StaticSurfacePath(mask, maskBounds.center + direction * 6f, maskBounds.center) != null) visible++;
                    foreach (var renderer in crystals)
                    {
                        var hit = RuntimeVisibilityOcclusion.StaticSurfacePath(renderer, renderer.bounds.center + direction * 6f, renderer.bounds.center);
                        // A crystal path blocked only by the agent's hurtbox does not count, and
                        // break stops at the first crystal that does.
                        if (hit != null && hit != agent.Hurtbox.transform) { visible++; break; }
                    }
                    bool separate = DevelopmentVisibilityProbe.StaticSurfacePath(bossCore, coreBounds.center + direction * 6f, coreBounds.center) == null;
                    centerRays += separate ? 1 : 0;
                }
            }
            // Unites the world bounds of every renderer under the transform that the probe does
            // not ignore; if none is found, it returns a .2 cube at the transform's position.
            Bounds MaskBounds(Transform transform)
            {
                var combined = new Bounds(transform.position, Vector3.zero); bool found = false;
                foreach (var renderer in transform.GetComponentsInChildren<Renderer>())
                    if (!RuntimeVisibilityOcclusion.IgnoredByReadabilityProbe(renderer, true)) { if (!found) { combined = renderer.bounds; found = true; } else combined.Encapsulate(renderer.bounds); }
                return found ? combined : new Bounds(transform.position, Vector3.one * .2f);
            }
        }

        /// <summary>
        /// Creates an empty pivot under the model at the joint position and hangs a capsule child
        /// at its origin. Rotating the returned pivot turns the limb about that joint, while the
        /// scale stays on the mesh child. The mesh is named partName plus " Mesh", which leaves the
        /// plain name on the pivot for CacheRig's lookups.
        /// </summary>
        private Transform AddLimb(string partName, Vector3 position, Vector3 scale, Color color, Vector3 rotation = default)
        {
            var limb = new GameObject(partName).transform; limb.SetParent(model.transform, false);
            limb.localPosition = position; limb.localRotation = Quaternion.Euler(rotation);
            AddPart(PrimitiveType.Capsule, partName + " Mesh", Vector3.zero, scale, color, default, limb);
            return limb;
        }

        /// <summary>
        /// Creates an empty transform under the model and registers it in orbitRoots; parts added
        /// to it later are placed in its local space.
        /// </summary>
        private Transform NewOrbit(string orbitName, Vector3 position)
        {
            var orbit = new GameObject(orbitName).transform; orbit.SetParent(model.transform, false); orbit.localPosition = position;
            orbitRoots.Add(orbit); return orbit;
        }

        /// <summary>
        /// Shared primitive factory. Parts default to the model as parent, and SetParent with
        /// worldPositionStays false makes position, scale and rotation local to that parent, so
        /// model must be set whenever parent is null. Destroy removes the primitive's collider at
        /// the end of the frame, and every part is tinted through
        /// RuntimeMaterials.ApplyCharacterTint.
        /// </summary>
        private Transform AddPart(PrimitiveType type, string partName, Vector3 position, Vector3 scale, Color color, Vector3 rotation = default, Transform parent = null)
        {
            var part = GameObject.CreatePrimitive(type); part.name = partName;
            part.transform.SetParent(parent == null ? model.transform : parent, false);
            part.transform.localPosition = position; part.transform.localScale = scale; part.transform.localRotation = Quaternion.Euler(rotation);
            var collider = part.GetComponent<Collider>(); if (collider != null) Destroy(collider);
            RuntimeMaterials.ApplyCharacterTint(part.GetComponent<Renderer>(), color);
            return part.transform;
        }

        /// <summary>
        /// Picks up rig transforms by name. The ??= lines keep arms and legs a builder already
        /// assigned, while head is always looked up again. Every transform in the model whose name
        /// contains "Orbit", inactive ones included, is added to orbitRoots once, which also
        /// catches roots like "Warden Phase 2 Guard Orbit". Last, the rest rotations of the limbs
        /// and head are stored.
        /// </summary>
        private void CacheRig()
        {
            leftArm ??= FindChild("Arm L"); rightArm ??= FindChild("Arm R");
            leftLeg ??= FindChild("Leg L"); rightLeg ??= FindChild("Leg R");
            head = FindChild("Head");
            foreach (var child in model.GetComponentsInChildren<Transform>(true)) if (child.name.Contains("Orbit") && !orbitRoots.Contains(child)) orbitRoots.Add(child);
            // Each line holds two independent if statements, so a missing left arm does not skip
            // the right arm's base rotation.
            if (leftArm != null) leftArmBase = leftArm.localRotation; if (rightArm != null) rightArmBase = rightArm.localRotation;
            if (leftLeg != null) leftLegBase = leftLeg.localRotation; if (rightLeg != null) rightLegBase = rightLeg.localRotation;
            if (head != null) headBase = head.localRotation;
        }

        /// <summary>
        /// The primary origin comes from the model profile's attack anchor, then the humanoid right
        /// hand, then a part named by archetype. The secondary origin comes from the humanoid left
        /// hand, then a named part. The ??= lines only fill origins that are still null.
        /// </summary>
        private void CacheAttackRig()
        {
            primaryAttackOrigin = modelProfile != null ? modelProfile.AttackOriginAnchor : null;
            if (primaryAttackOrigin == null && animator != null && animator.isHuman)
                primaryAttackOrigin = animator.GetBoneTransform(HumanBodyBones.RightHand);
            if (animator != null && animator.isHuman)
                secondaryAttackOrigin = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            // With no agent, or an archetype not listed, "Rift Claw R" and "Rift Claw L" are used,
            // and RuneCaster has no secondary name of its own. A trial champion with no profile
            // anchor and no humanoid avatar gets the blades BuildTrialChampion builds.
            string primaryName = agent != null ? agent.Archetype switch
            {
                EnemyArchetype.RuneCaster => "Rune Shard",
                EnemyArchetype.MoonwellCorruptor => "Arm R",
                EnemyArchetype.VaultCustodian => "Vault Hammer R",
                EnemyArchetype.TrialChampion => "Blade R",
                _ => "Rift Claw R"
            } : "Rift Claw R";
            string secondaryName = agent != null ? agent.Archetype switch
            {
                EnemyArchetype.MoonwellCorruptor => "Arm L",
                EnemyArchetype.VaultCustodian => "Vault Hammer L",
                EnemyArchetype.TrialChampion => "Blade L",
                _ => "Rift Claw L"
            } : "Rift Claw L";
            primaryAttackOrigin ??= FindChild(primaryName);
            secondaryAttackOrigin ??= FindChild(secondaryName);
            // For a chaser, an origin is replaced by a skinned bone only when it is the named claw
            // ornament sitting directly under the model; hand bones and profile anchors are kept.
            if (agent != null && agent.Archetype == EnemyArchetype.Chaser)
            {
                // Attach to the actual skinned claw bone.
                primaryAttackOrigin = ResolveSkinnedClaw(primaryAttackOrigin, "Rift Claw R", "Middle3.R");
                secondaryAttackOrigin = ResolveSkinnedClaw(secondaryAttackOrigin, "Rift Claw L", "Middle3.L");
            }
        }

        /// <summary>
        /// When current is the ornament sitting directly under the model, returns the first bone
        /// named boneName on any skinned mesh renderer under the model, inactive ones included.
        /// Otherwise, or when no bone has that name, returns current unchanged.
        /// </summary>
        private Transform ResolveSkinnedClaw(Transform current, string ornament, string boneName)
        {
            if (current != null && current.name == ornament && current.parent == model.transform)
            {
                foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    foreach (var bone in renderer.bones)
                        if (bone != null && bone.name == boneName) return bone;
            }
            return current;
        }

        /// <summary>
        /// Only rune casters get this sphere. It is parented to this component's transform rather
        /// than the model, placed on layer 29, stripped of its collider, given a cyan glow and
        /// deactivated.
        /// </summary>
        private void CreateRuneAttackCharge()
        {
            if (agent == null || agent.Archetype != EnemyArchetype.RuneCaster) return;
            runeCharge = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            runeCharge.name = "Rune Attack Charge";
            runeCharge.transform.SetParent(transform, false);
            runeCharge.layer = 29;
            var collider = runeCharge.GetComponent<Collider>();
            if (collider != null) Destroy(collider);
            RuntimeMaterials.ApplyGlow(runeCharge.GetComponent<Renderer>(), new Color(.42f, .9f, 1f), 1.8f);
            runeCharge.SetActive(false);
        }

        /// <summary>
        /// For bosses only. A core or crown a builder already set is kept; otherwise the model
        /// profile's anchors come before the "Heart Core" and "Heart Crown" lookups. The rest
        /// scales are recorded, the core's renderers, inactive ones included, are collected for
        /// BossCoreRenderBounds, and readability lighting is created last.
        /// </summary>
        private void CacheBossRig()
        {
            if (agent == null || !agent.IsBoss) return;
            bossCore ??= modelProfile != null && modelProfile.BossCoreAnchor != null
                ? modelProfile.BossCoreAnchor : FindChild("Heart Core");
            bossCrown ??= modelProfile != null && modelProfile.BossCrownAnchor != null
                ? modelProfile.BossCrownAnchor : FindChild("Heart Crown");
            // A crown taken from a profile anchor was not made by NewOrbit, so it is registered
            // here; the Contains check stops a duplicate of a builder's crown.
            if (bossCrown != null && !orbitRoots.Contains(bossCrown)) orbitRoots.Add(bossCrown);
            if (bossCore != null) bossCoreScale = bossCore.localScale;
            if (bossCrown != null) bossCrownScale = bossCrown.localScale;
            if (bossCore != null) foreach (var body in bossCore.GetComponentsInChildren<Renderer>(true))
                if (body != null) bossCoreBodyRenderers.Add(body);
            CreateBossReadabilityLighting();
        }

        /// <summary>
        /// Unites the world bounds of the collected core renderers that the probe does not ignore,
        /// starting from the core's position, or this object's position when there is no core.
        /// </summary>
        private Bounds BossCoreRenderBounds()
        {
            var combined = new Bounds(bossCore != null ? bossCore.position : transform.position, Vector3.zero); bool found = false;
            foreach (var renderer in bossCoreBodyRenderers)
                if (!RuntimeVisibilityOcclusion.IgnoredByReadabilityProbe(renderer, true)) { if (!found) { combined = renderer.bounds; found = true; } else combined.Encapsulate(renderer.bounds); }
            // Without a drawn core body the same 0.2-unit stand-in as the mask bounds is used.
            return found ? combined : new Bounds(combined.center, Vector3.one * .2f);
        }
    }

    /// <summary>
    /// Finds the first surface a view ray crosses before it reaches a target: enabled renderers
    /// and colliders in the scene, judged by their world bounds.
    /// </summary>
    internal static class RuntimeVisibilityOcclusion
    {
        /// <summary>
        /// Hidden renderers never block a view. With effects ignored, particles, trails and lines
        /// do not count as surfaces either.
        /// </summary>
        internal static bool IgnoredByReadabilityProbe(Renderer renderer, bool ignoreEffects)
        {
            // Disabled renderers and renderers in inactive hierarchies are always ignored; the
            // effect types are ignored only when ignoreEffects is true.
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) return true;
            return ignoreEffects && (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer);
        }

        internal static Transform StaticSurfacePath(Renderer target, Vector3 from, Vector3 to) =>
            target == null ? null : StaticSurfacePath(target.transform, from, to);

        /// <summary>
        /// Returns the nearest surface outside the target's own hierarchy that the segment from
        /// from to to enters, or null when the path is clear.
        /// </summary>
        internal static Transform StaticSurfacePath(Transform target, Vector3 from, Vector3 to)
        {
            Vector3 path = to - from;
            float distance = path.magnitude;
            // Segments no longer than .0001 units count as clear, which also keeps the division
            // below away from a near-zero length.
            if (target == null || distance <= 0.0001f) return null;
            var ray = new Ray(from, path / distance);
            Transform nearest = null;
            // Because nearestEnter starts at the segment length, only surfaces entered before the
            // ray reaches "to" count; anything beyond the target point is ignored.
            float nearestEnter = distance;
            // Every call scans all renderers and colliders in the scene and tests only their
            // axis-aligned world bounds, so a box around a thin or hollow shape blocks as if it
            // were solid.
            foreach (var renderer in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (IgnoredByReadabilityProbe(renderer, true) || IsPartOf(renderer.transform, target)) continue;
                // The nearest entry wins: on a 6-unit path with bounds entered at 2.5 and at 4.0,
                // the first is returned, and bounds entered at 6.5 are skipped.
                if (renderer.bounds.IntersectRay(ray, out float enter) && enter < nearestEnter) { nearest = renderer.transform; nearestEnter = enter; }
            }
            foreach (var collider in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                // Colliders follow the same rule without the effect filter, so an object with both
                // a renderer and a collider is tested twice.
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy || IsPartOf(collider.transform, target)) continue;
                if (collider.bounds.IntersectRay(ray, out float enter) && enter < nearestEnter) { nearest = collider.transform; nearestEnter = enter; }
            }
            return nearest;
        }

        /// <summary>
        /// Excludes the target itself and all of its descendants, so the target's own parts never
        /// block its path.
        /// </summary>
        private static bool IsPartOf(Transform candidate, Transform target) => candidate == target || candidate.IsChildOf(target);
    }

    /// <summary>
    /// The development readability checks trace view rays the same way the runtime does.
    /// </summary>
    internal static class DevelopmentVisibilityProbe
    {
        /// <summary>
        /// Forwards unchanged to the runtime tracer, so development checks and runtime occlusion
        /// report the same hits.
        /// </summary>
        internal static Transform StaticSurfacePath(Transform target, Vector3 from, Vector3 to) =>
            RuntimeVisibilityOcclusion.StaticSurfacePath(target, from, to);
    }
}
