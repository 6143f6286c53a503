/*
 * Builds the rift temple arena at runtime. If a prefab is found it is instantiated; otherwise the
 * scene is assembled from primitives and meshes. Build is the entry point. On the fallback path it
 * runs the section builders in a fixed order, and each one parents its pieces under a single root
 * placed at the origin. Every primitive goes through Create, which applies bevels, tinting, glow,
 * material properties and collider removal in one place. Mobile checks reduce piece counts, swap
 * profiled meshes for plain primitives and skip lights, the skybox and paving. RiftTempleMotion
 * makes the crystals and shards bob and spin.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public static class RiftTempleEnvironment
    {
        /// <summary>
        /// Passed to Resources.Load, so the prefab has to sit under a Resources folder at this
        /// relative path, without a file extension.
        /// </summary>
        private const string PrefabPath = "Environment/RiftTemple";

        /// <summary>
        /// This palette is shared by the builders. Cyan and Violet alternate by even or odd index
        /// for spokes, crystals, shards and beacons.
        /// </summary>
        private static readonly Color Stone = new Color(0.11f, 0.14f, 0.27f);
        private static readonly Color DeepStone = new Color(0.045f, 0.055f, 0.13f);
        private static readonly Color Cyan = new Color(0.22f, 0.78f, 1f);
        private static readonly Color Violet = new Color(0.68f, 0.25f, 1f);

        /// <summary>
        /// Either path calls Initialize on the controller before returning it. The prefab path runs
        /// none of the builders and does not call ConfigureAtmosphere, so fog and skybox settings
        /// are left as they were.
        /// </summary>
        public static RiftTempleStateController Build()
        {
            var asset = Resources.Load<GameObject>(PrefabPath);
            if (asset != null)
            {
                var instance = Object.Instantiate(asset);
                instance.name = "Rift Temple Environment";
                // Forces the instance to the world origin with no rotation, whatever transform the
                // prefab was saved with.
                instance.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                CameraOccluder.RegisterHierarchy(instance);
                // Reuses a controller already on the prefab, so the instance never ends up with a
                // second one.
                var controller = instance.TryGetComponent(out RiftTempleStateController existing) ? existing : instance.AddComponent<RiftTempleStateController>();
                controller.Initialize();
                return controller;
            }

            // Fallback path. Builders use local offsets from this root, and because it sits at the
            // origin unrotated, local and world positions are the same.
            var root = new GameObject("Rift Temple Prototype");
            BuildArena(root.transform);
            BuildFloorRelief(root.transform);
            BuildBoundary(root.transform);
            BuildGate(root.transform);
            BuildDepth(root.transform);
            BuildDistantMonuments(root.transform);
            BuildLighting(root.transform);
            ConfigureAtmosphere();
            // Paving is desktop-only and is added last, after the atmosphere settings.
            if (!Application.isMobilePlatform) BuildStonePaving(root.transform);

            var stateController = root.AddComponent<RiftTempleStateController>();
            stateController.Initialize();
            return stateController;
        }

        /// <summary>
        /// Reading renderer.material gives this renderer its own material instance. The SetFloat
        /// calls come after ApplyTint, so they land on the material the renderer ends up with.
        /// </summary>
        private static void BuildStonePaving(Transform root)
        {
            var paving = new GameObject("Temple Stone Paving");
            paving.transform.SetParent(root, false);
            paving.AddComponent<MeshFilter>().sharedMesh = EnvironmentGeometryMeshes.TemplePaving;
            var renderer = paving.AddComponent<MeshRenderer>();
            paving.AddComponent<RuneGroundSurface>();
            RuntimeMaterials.ApplyTint(renderer, new Color(0.33f, 0.30f, 0.25f));
            renderer.material.SetFloat("_SurfaceRelief", 0.08f);
            renderer.material.SetFloat("_ReliefFrequency", 5f);
            renderer.material.SetFloat("_SurfaceVariation", 0.06f);
            renderer.material.SetFloat("_Smoothness", 0.16f);
        }

        /// <summary>
        /// Stacks thin cylinders, each slightly higher than the last. Unity's cylinder primitive is
        /// 2 units tall with a 1-unit diameter, so a Y scale of 0.16 gives a 0.32-thick floor and
        /// an XZ scale of 20 gives a 20-unit diameter. Only the combat floor keeps its collider.
        /// </summary>
        private static void BuildArena(Transform root)
        {
            Create(root, PrimitiveType.Cylinder, "Lower Floating Foundation",
                new Vector3(0f, -0.45f, 0f), new Vector3(21.6f, 0.28f, 21.6f), DeepStone);
            Create(root, PrimitiveType.Cylinder, "Temple Combat Floor",
                new Vector3(0f, -0.16f, 0f), new Vector3(20f, 0.16f, 20f), Stone, keepCollider: true).AddComponent<RuneGroundSurface>();
            Create(root, PrimitiveType.Cylinder, "Inner Temple Deck",
                new Vector3(0f, 0.008f, 0f), new Vector3(14.2f, 0.012f, 14.2f), new Color(0.15f, 0.12f, 0.28f)).AddComponent<RuneGroundSurface>();
            Create(root, PrimitiveType.Cylinder, "Rift Core Plate",
                new Vector3(0f, 0.026f, 0f), new Vector3(3.6f, 0.018f, 3.6f), new Color(0.19f, 0.055f, 0.34f), glow: 0.62f).AddComponent<RuneGroundSurface>();
            Create(root, PrimitiveType.Cylinder, "Rift Core",
                new Vector3(0f, 0.046f, 0f), new Vector3(1.18f, 0.02f, 1.18f), new Color(0.14f, 0.48f, 0.7f), glow: 0.9f).AddComponent<RuneGroundSurface>();

            // The spoke step is 360/12 = 30° on desktop and 45° on mobile. LookRotation points
            // each inlay's 4.85-long Z axis outward, so an inlay centred at radius 5.2 spans
            // roughly 2.8 to 7.6 from the centre.
            int spokeCount = Application.isMobilePlatform ? 8 : 12;
            for (var index = 0; index < spokeCount; index++)
            {
                float angle = index * Mathf.PI * 2f / spokeCount;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Create(root, PrimitiveType.Cube, "Radial Rift Inlay",
                    direction * 5.2f + Vector3.up * 0.032f,
                    new Vector3(0.055f, 0.01f, 4.85f),
                    index % 2 == 0 ? Cyan : Violet,
                    Quaternion.LookRotation(direction),
                    glow: 0.34f);
            }

            // Sixteen rim segments sit 22.5° apart at radius 9.82. The shade alternates by even or
            // odd index.
            for (var index = 0; index < 16; index++)
            {
                float angle = index * Mathf.PI * 2f / 16f;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Create(root, PrimitiveType.Cube, "Temple Rim Segment",
                    direction * 9.82f + Vector3.up * 0.16f,
                    new Vector3(1.72f, 0.28f, 0.34f),
                    index % 2 == 0 ? new Color(0.19f, 0.24f, 0.43f) : new Color(0.14f, 0.18f, 0.35f),
                    Quaternion.LookRotation(direction) * Quaternion.Euler(0f, 90f, 0f));
            }
        }

        /// <summary>
        /// In Unity, a Y rotation of -angle maps local X to (cos angle, 0, sin angle), so each
        /// slab's long 1.72 X side lies along the radial direction. For example, group 6 of 24
        /// gives angle π/2, a rotation of -90° and a long side along +Z.
        /// </summary>
        private static void BuildFloorRelief(Transform root)
        {
            int outerGroups = Application.isMobilePlatform ? 12 : 24;
            for (var group = 0; group < outerGroups; group++)
            {
                float angle = group * Mathf.PI * 2f / outerGroups;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Every third group takes the lighter shade.
                var color = group % 3 == 0
                    ? new Color(0.105f, 0.12f, 0.235f)
                    : new Color(0.075f, 0.085f, 0.18f);
                Create(root, PrimitiveType.Cube, "Temple Floor Relief Outer",
                    direction * 7.55f + Vector3.up * 0.035f,
                    new Vector3(1.72f, 0.025f, 0.48f), color,
                    Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
            }

            int innerGroups = Application.isMobilePlatform ? 8 : 12;
            for (var group = 0; group < innerGroups; group++)
            {
                // The inner ring is offset 0.13 rad from the zero angle.
                float angle = group * Mathf.PI * 2f / innerGroups + 0.13f;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Create(root, PrimitiveType.Cube, "Temple Floor Relief Inner",
                    direction * 3.9f + Vector3.up * 0.043f,
                    new Vector3(0.86f, 0.018f, 0.22f),
                    new Color(0.095f, 0.075f, 0.18f),
                    Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
            }
        }

        /// <summary>
        /// Shrines stand at radius 10.55, just outside the 9.82 rim, and LookRotation(-direction)
        /// turns each one to face the centre.
        /// </summary>
        private static void BuildBoundary(Transform root)
        {
            int pillars = Application.isMobilePlatform ? 8 : 12;
            for (var index = 0; index < pillars; index++)
            {
                float angle = index * Mathf.PI * 2f / pillars + 0.14f;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var pillarRoot = new GameObject("Boundary Shrine").transform;
                pillarRoot.SetParent(root, false);
                // The world position is set here, which equals the local position only because
                // root sits at the origin.
                pillarRoot.position = direction * 10.55f;
                pillarRoot.rotation = Quaternion.LookRotation(-direction);

                Create(pillarRoot, PrimitiveType.Cylinder, "Environment Contact Shadow Shrine", new Vector3(0f, 0.024f, 0f),
                    new Vector3(1.5f, 0.006f, 1.25f), new Color(0.018f, 0.022f, 0.055f));
                Create(pillarRoot, PrimitiveType.Cube, "Shrine Foot", new Vector3(0f, 0.18f, 0f),
                    new Vector3(1.25f, 0.36f, 1.05f), DeepStone);
                if (Application.isMobilePlatform)
                {
                    // On mobile the pillar tilt alternates ±4° about X by index parity.
                    Create(pillarRoot, PrimitiveType.Cube, "Shrine Pillar", new Vector3(0f, 1.25f, 0f),
                        new Vector3(0.54f, 1.65f + (index % 3) * 0.18f, 0.54f), new Color(0.13f, 0.17f, 0.32f),
                        Quaternion.Euler(index % 2 == 0 ? -4f : 4f, 0f, 0f));
                }
                else
                {
                    CreateStoneMesh(pillarRoot, "Shrine Profiled Column", EnvironmentGeometryMeshes.TempleColumn,
                        new Vector3(0f, 0.36f, 0f), new Vector3(0.84f, 1.82f + (index % 3) * 0.18f, 0.84f));
                }
                // The same (index % 3) * 0.18 step raises the column, crown and crystal together.
                // For index 2 the column Y scale is 2.18 on desktop, the crown sits at 2.64 and
                // the crystal at 3.21.
                Create(pillarRoot, PrimitiveType.Cube, "Shrine Crown", new Vector3(0f, 2.28f + (index % 3) * 0.18f, 0f),
                    new Vector3(0.9f, 0.24f, 0.72f), new Color(0.22f, 0.15f, 0.38f));
                var crystal = Create(pillarRoot, PrimitiveType.Cube, "Shrine Rift Crystal",
                    new Vector3(0f, 2.85f + (index % 3) * 0.18f, -0.05f), new Vector3(0.2f, 0.85f, 0.2f),
                    index % 2 == 0 ? Cyan : Violet,
                    Quaternion.Euler(0f, index * 29f, index % 2 == 0 ? -16f : 16f),
                    glow: 1.4f);
                // Crystals bob 0.08 units. Bob speed rises by 0.03 per index, and spin by 1°/s per
                // index from a base of 13.
                crystal.AddComponent<RiftTempleMotion>().Configure(0.08f, 0.7f + index * 0.03f, 13f + index);
            }
        }

        /// <summary>
        /// The gate is placed at z 11.3, just beyond the shrine ring at 10.55.
        /// </summary>
        private static void BuildGate(Transform root)
        {
            var gate = new GameObject("Ascension Gate").transform;
            gate.SetParent(root, false);
            gate.position = new Vector3(0f, 0f, 11.3f);

            Create(gate, PrimitiveType.Cube, "Environment Contact Shadow Gate", new Vector3(0f, 0.024f, 0f),
                new Vector3(8.2f, 0.008f, 1.85f), new Color(0.015f, 0.018f, 0.05f));
            if (!Application.isMobilePlatform)
            {
                // side takes only -1 and +1, which mirrors the plinth, column and crown to x =
                // ±3.25.
                for (int side = -1; side <= 1; side += 2)
                {
                    Create(gate, PrimitiveType.Cube, "Gate Stone Plinth", new Vector3(side * 3.25f, 0.18f, 0f),
                        new Vector3(1.6f, 0.36f, 1.6f), Stone);
                    CreateStoneMesh(gate, "Gate Profiled Column", EnvironmentGeometryMeshes.TempleColumn,
                        new Vector3(side * 3.25f, 0.36f, 0f), new Vector3(1.25f, 2.24f, 1.25f));
                    Create(gate, PrimitiveType.Cube, "Gate Crown", new Vector3(side * 3.25f, 2.62f, 0f),
                        new Vector3(1.5f, 0.24f, 1.5f), Stone);
                }

                CreateStoneMesh(gate, "Gate Masonry Arch", EnvironmentGeometryMeshes.MasonryArch,
                    new Vector3(0f, 2.66f, 0f), new Vector3(3.25f, 2.1f, 2f));
                Create(gate, PrimitiveType.Cube, "Gate Rune", new Vector3(0f, 4.82f, -0.61f),
                    new Vector3(0.16f, 0.38f, 0.07f), Cyan, glow: 0.75f);
            }
            else
            {
                Create(gate, PrimitiveType.Cube, "Gate Pillar L", new Vector3(-3.25f, 1.7f, 0f),
                    new Vector3(1.05f, 3.5f, 1.15f), DeepStone, Quaternion.Euler(0f, 0f, -5f));
                Create(gate, PrimitiveType.Cube, "Gate Pillar R", new Vector3(3.25f, 1.7f, 0f),
                    new Vector3(1.05f, 3.5f, 1.15f), DeepStone, Quaternion.Euler(0f, 0f, 5f));
                Create(gate, PrimitiveType.Cube, "Gate Lintel", new Vector3(0f, 3.45f, 0f),
                    new Vector3(6.35f, 0.55f, 1.05f), new Color(0.14f, 0.09f, 0.28f));
                Create(gate, PrimitiveType.Cube, "Gate Rune", new Vector3(0f, 3.42f, -0.58f),
                    new Vector3(3.8f, 0.13f, 0.08f), Violet, glow: 1.8f);
                Create(gate, PrimitiveType.Cube, "Gate Spire L", new Vector3(-3.25f, 4.25f, 0f),
                    new Vector3(0.34f, 1.45f, 0.34f), Cyan, Quaternion.Euler(0f, 0f, -12f), glow: 1.5f);
                Create(gate, PrimitiveType.Cube, "Gate Spire R", new Vector3(3.25f, 4.25f, 0f),
                    new Vector3(0.34f, 1.45f, 0.34f), Violet, Quaternion.Euler(0f, 0f, 12f), glow: 1.5f);
            }
        }

        private static void BuildDepth(Transform root)
        {
            // Ruins alternate between radius 14 and 16.1 by parity and sink 1.2, 1.55 or 1.9 units
            // by index % 3.
            int distantRuins = Application.isMobilePlatform ? 4 : 7;
            for (var index = 0; index < distantRuins; index++)
            {
                float angle = index * Mathf.PI * 2f / distantRuins + 0.38f;
                float distance = 14f + (index % 2) * 2.1f;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                if (Application.isMobilePlatform)
                    Create(root, PrimitiveType.Cylinder, "Distant Floating Ruin", direction * distance + Vector3.down * (1.2f + (index % 3) * 0.35f),
                        new Vector3(3.2f + index % 2, 0.45f, 2.8f + index % 2), DeepStone, Quaternion.Euler(0f, index * 21f, index % 2 == 0 ? 6f : -6f));
                else
                    CreateStoneMesh(root, "Distant Floating Crag", EnvironmentGeometryMeshes.FloatingCrag,
                        direction * distance + Vector3.down * (1.2f + (index % 3) * 0.35f),
                        new Vector3(5.4f + index % 2, 4.2f + index % 3, 4.8f + index % 2));
            }

            int shards = Application.isMobilePlatform ? 6 : 16;
            for (var index = 0; index < shards; index++)
            {
                float angle = index * Mathf.PI * 2f / shards + 0.2f;
                // Shard radius steps 11.8, 12.85, 13.9, 14.95 by index % 4, and height steps from
                // 1.6 up to 4.08 by index % 5.
                float radius = 11.8f + (index % 4) * 1.05f;
                var position = new Vector3(Mathf.Cos(angle) * radius, 1.6f + (index % 5) * 0.62f, Mathf.Sin(angle) * radius);
                var shard = Create(root, PrimitiveType.Cube, "Floating Rift Shard", position,
                    new Vector3(0.18f + (index % 2) * 0.1f, 0.85f + (index % 3) * 0.3f, 0.2f),
                    index % 2 == 0 ? Cyan : Violet,
                    Quaternion.Euler(index * 17f, index * 31f, index * 13f),
                    glow: 1.25f);
                // Bob amplitude, bob speed and spin all vary with index, so neighbouring shards
                // move differently.
                shard.AddComponent<RiftTempleMotion>().Configure(0.18f + (index % 3) * 0.04f, 0.45f + (index % 4) * 0.08f, 9f + index * 0.7f);
            }
        }

        private static void BuildDistantMonuments(Transform root)
        {
            int arches = Application.isMobilePlatform ? 3 : 5;
            for (var index = 0; index < arches; index++)
            {
                // Arch angles are offset 0.62 rad, and the arches sink 0.75 or 1.05 by parity.
                float angle = index * Mathf.PI * 2f / arches + 0.62f;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var arch = new GameObject("Distant Broken Arch").transform;
                arch.SetParent(root, false);
                // Unlike the shrine builder, this sets the local position directly.
                arch.localPosition = direction * (15.6f + (index % 2) * 1.7f) + Vector3.down * (0.75f + index % 2 * 0.3f);
                arch.localRotation = Quaternion.LookRotation(-direction);
                float height = 3.6f + (index % 3) * 0.45f;
                Create(arch, PrimitiveType.Cube, "Distant Arch Pier L", new Vector3(-1.5f, height * 0.5f, 0f),
                    new Vector3(0.72f, height, 0.82f), DeepStone, Quaternion.Euler(0f, 0f, -4f - index));
                // The right pier is 0.86 of the height and is centred at 0.43 of it, so its base
                // stays at y 0 like the left pier's. For height 3.6 it is 3.096 tall, centred at
                // 1.548.
                Create(arch, PrimitiveType.Cube, "Distant Arch Pier R", new Vector3(1.5f, height * 0.43f, 0f),
                    new Vector3(0.72f, height * 0.86f, 0.82f), new Color(0.065f, 0.075f, 0.16f), Quaternion.Euler(0f, 0f, 5f + index));
                if (Application.isMobilePlatform)
                    Create(arch, PrimitiveType.Cube, "Distant Arch Lintel", new Vector3(-0.08f, height + 0.08f, 0f),
                        new Vector3(3.65f, 0.48f, 0.9f), new Color(0.075f, 0.065f, 0.17f), Quaternion.Euler(0f, 0f, index % 2 == 0 ? -3f : 4f));
                else
                    CreateStoneMesh(arch, "Distant Arch Masonry", EnvironmentGeometryMeshes.MasonryArch,
                        new Vector3(0f, height - 0.2f, 0f), new Vector3(1.5f, 1.3f, 1.5f));
                Create(arch, PrimitiveType.Cube, "Distant Arch Beacon", new Vector3(0f, height - 0.55f, -0.47f),
                    new Vector3(0.72f, 0.055f, 0.045f), index % 2 == 0 ? Cyan : Violet, glow: 0.55f);
            }
        }

        /// <summary>
        /// Point lights are desktop-only.
        /// </summary>
        private static void BuildLighting(Transform root)
        {
            if (Application.isMobilePlatform) return;
            CreatePointLight(root, "Core Cyan Light", new Vector3(0f, 2.1f, 0f), Cyan, 4.8f, 8f);
            CreatePointLight(root, "Gate Violet Light", new Vector3(0f, 3f, 8.7f), Violet, 4.2f, 10f);
        }

        /// <summary>
        /// Ignores any palette and always applies the same neutral stone tint. No collider is
        /// added, and the mesh is shared, not copied.
        /// </summary>
        private static GameObject CreateStoneMesh(Transform parent, string name, Mesh mesh, Vector3 position, Vector3 scale)
        {
            var piece = new GameObject(name);
            piece.transform.SetParent(parent, false);
            piece.transform.localPosition = position;
            piece.transform.localScale = scale;
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = piece.AddComponent<MeshRenderer>();
            RuntimeMaterials.ApplyTint(renderer, new Color(0.30f, 0.31f, 0.29f));
            renderer.material.SetFloat("_Metallic", 0.025f);
            renderer.material.SetFloat("_Smoothness", 0.18f);
            renderer.material.SetFloat("_SurfaceRelief", 0.09f);
            renderer.material.SetFloat("_ReliefFrequency", 5f);
            CameraOccluder.TryAttach(renderer);
            return piece;
        }

        /// <summary>
        /// Linear fog: on desktop it starts at 15 and is fully opaque at 38; on mobile it is darker
        /// and runs from 12 to 29.
        /// </summary>
        private static void ConfigureAtmosphere()
        {
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = Application.isMobilePlatform
                ? new Color(0.022f, 0.025f, 0.065f)
                : new Color(0.22f, 0.27f, 0.29f);
            RenderSettings.fogStartDistance = Application.isMobilePlatform ? 12f : 15f;
            RenderSettings.fogEndDistance = Application.isMobilePlatform ? 29f : 38f;
            if (!Application.isMobilePlatform)
                RenderSettings.skybox = Resources.Load<Material>("Materials/AscentTempleSky");
        }

        /// <summary>
        /// On desktop this returns 0.58 of a fixed grey plus 0.42 of the colour, keeping the input
        /// alpha. Cyan (0.22, 0.78, 1) becomes about (0.37, 0.62, 0.71). Mobile returns the colour
        /// unchanged.
        /// </summary>
        internal static Color DecorativeTint(Color color)
            => Application.isMobilePlatform ? color : Color.Lerp(new Color(0.48f, 0.51f, 0.50f, color.a), color, 0.42f);

        private static void CreatePointLight(Transform parent, string lightName, Vector3 position, Color color, float intensity, float range)
        {
            var light = new GameObject(lightName).AddComponent<Light>();
            light.transform.SetParent(parent, false);
            light.transform.localPosition = position;
            light.type = LightType.Point;
            light.color = DecorativeTint(color);
            // Desktop scales intensity by 0.32, so 4.8 becomes 1.536 and 4.2 becomes 1.344.
            light.intensity = Application.isMobilePlatform ? intensity : intensity * 0.32f;
            light.range = range;
            light.shadows = LightShadows.None;
            light.cullingMask = 1073741823;
        }

        /// <summary>
        /// Shared builder for every primitive piece. It sets the transform, optionally bevels,
        /// picks the final colour, applies glow or tint, then attaches CameraOccluder and strips
        /// the collider.
        /// </summary>
        private static GameObject Create(
            Transform parent,
            PrimitiveType type,
            string objectName,
            Vector3 position,
            Vector3 scale,
            Color color,
            Quaternion rotation = default,
            bool keepCollider = false,
            float glow = 0f)
        {
            var piece = GameObject.CreatePrimitive(type);
            piece.name = objectName;
            piece.transform.SetParent(parent, false);
            piece.transform.localPosition = position;
            // default(Quaternion) is all zeros, not identity, so an omitted rotation is mapped to
            // identity here. Without this, every call that skips the argument would get a
            // degenerate rotation.
            piece.transform.localRotation = rotation.Equals(default(Quaternion)) ? Quaternion.identity : rotation;
            piece.transform.localScale = scale;
            // Only cubes whose names match ShouldBevel get the beveled mesh. Their box collider
            // stays in place until the collider step below.
            if (type == PrimitiveType.Cube && ShouldBevel(objectName) && piece.TryGetComponent(out MeshFilter filter))
                filter.sharedMesh = EnvironmentGeometryMeshes.BeveledBox;
            // On desktop, any piece that is neither glowing nor a contact shadow has its colour
            // replaced. The brightest channel, times 1.6 and clamped, picks a point between cool
            // and warm stone. Stone (0.11, 0.14, 0.27) gives 0.432, or about (0.26, 0.26, 0.24).
            // Any channel of 0.625 or more gives the full warm end.
            bool desktopStone = !Application.isMobilePlatform && glow == 0f && !objectName.Contains("Contact Shadow");
            if (desktopStone)
            {
                float accent = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
                color = Color.Lerp(new Color(0.16f, 0.18f, 0.19f), new Color(0.39f, 0.36f, 0.3f), Mathf.Clamp01(accent * 1.6f));
            }
            if (glow > 0f)
                RuntimeMaterials.ApplyGlow(piece.GetComponent<Renderer>(), DecorativeTint(color), Application.isMobilePlatform ? glow : glow * 0.28f);
            else
                RuntimeMaterials.ApplyTint(piece.GetComponent<Renderer>(), color);
            if (desktopStone)
            {
                // Surface properties are set after tinting, on this renderer's own material
                // instance.
                var material = piece.GetComponent<Renderer>().material;
                material.SetFloat("_Metallic", 0.025f);
                material.SetFloat("_Smoothness", 0.2f);
                material.SetFloat("_SurfaceRelief", 0.09f);
                material.SetFloat("_ReliefFrequency", 5f);
            }
            CameraOccluder.TryAttach(piece.GetComponent<Renderer>());
            var collider = piece.GetComponent<Collider>();
            // Object.Destroy takes effect at the end of the frame. Only the combat floor passes
            // keepCollider as true.
            if (!keepCollider && collider != null) Object.Destroy(collider);
            return piece;
        }

        /// <summary>
        /// Uses case-sensitive substring matching, so "Gate Pillar L", "Shrine Crown" and both
        /// "Temple Floor Relief" names all match.
        /// </summary>
        private static bool ShouldBevel(string objectName)
            => objectName.Contains("Pillar") || objectName.Contains("Lintel") || objectName.Contains("Crown")
            || objectName.Contains("Rim Segment") || objectName.Contains("Relief") || objectName.Contains("Pier")
            || objectName.Contains("Step") || objectName.Contains("Dais") || objectName.Contains("Throne")
            || objectName.Contains("Plinth") || objectName.Contains("Obelisk");
    }

    public sealed class RiftTempleMotion : MonoBehaviour
    {
        /// <summary>
        /// origin is the local position captured at Start. phase offsets the sine so pieces do not
        /// bob in unison.
        /// </summary>
        private Vector3 origin;
        private float amplitude;
        private float speed;
        private float rotationSpeed;
        private float phase;

        public void Configure(float bobAmplitude, float bobSpeed, float spinSpeed)
        {
            amplitude = bobAmplitude;
            speed = bobSpeed;
            rotationSpeed = spinSpeed;
            // The phase comes from the world position, which Create has already set before
            // AddComponent. A shard at radius 11.8 and height 1.6 gets about 141.8 × 0.17 ≈ 24.1.
            phase = transform.position.sqrMagnitude * 0.17f;
        }

        /// <summary>
        /// Start runs after Configure, which is called in the same frame as AddComponent. Bobbing
        /// is therefore relative to the placed local position, and any later change to
        /// localPosition is overwritten every frame.
        /// </summary>
        private void Start() => origin = transform.localPosition;

        private void Update()
        {
            // Time.time is absolute, so the offset oscillates between -amplitude and +amplitude
            // with no accumulated drift.
            transform.localPosition = origin + Vector3.up * Mathf.Sin(Time.time * speed + phase) * amplitude;
            // Rotate takes degrees and spins about the piece's own Y axis, which is tilted on the
            // shards because of their X and Z Euler angles.
            transform.Rotate(0f, rotationSpeed * Time.deltaTime, 0f, Space.Self);
        }
    }
}
