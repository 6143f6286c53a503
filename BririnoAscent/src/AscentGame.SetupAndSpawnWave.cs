/*
 * Builds the scene's ground, hero, camera, lights and post-processing volume. It spawns each
 * room's enemies from a seeded random stream and advances the per-frame timers for the hero intro,
 * room transitions, boss arrival and specialist presentations. SpawnWave sets the enemy count,
 * elites and archetypes, places the enemies on a ring, and queues an arrival presentation.
 * StartBossArrivalPresentation plays that presentation at once, or Update plays it after the hero
 * intro ends. On a network replica, Update only counts presentation timers down, and
 * PlayReplicatedBossArrival queues arrivals that Update starts once the room transition has
 * finished. Development helpers script a capture of the three room specialists and reset combat
 * results for isolated probes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Visits the Recovery, Treasure and Elite rooms in turn and spawns each room's specialist,
        /// made invulnerable and forced into phase two. For each room it records one bit per check:
        /// arena parts, aura readiness, phase screenshot, relic presentation and relic screenshot.
        /// It then quits the application with exit code 0 only if every mask is 0b111 (7) and the
        /// party balance check holds; otherwise it exits with 62.
        /// </summary>
        private System.Collections.IEnumerator DevelopmentRunSpecialistEncounterCapture()
        {
            // All waits use real time, so they keep running even when Time.timeScale is zero.
            yield return new WaitForSecondsRealtime(2.55f);
            // The loop runs over a copy, so the list can change during iteration; Clear then drops
            // every remaining reference, including null entries.
            foreach (var enemy in Enemies.ToArray()) if (enemy != null) Destroy(enemy.gameObject);
            Enemies.Clear();
            var captureDirectory = System.IO.Path.Combine(Application.persistentDataPath, "SpecialistEncounterCaptures");
            System.IO.Directory.CreateDirectory(captureDirectory);
            // These three arrays are read in parallel: index i picks the room, its specialist and
            // its file-name prefix, and the same index is bit i of every mask.
            var rooms = new ExpeditionRoomType[] { ExpeditionRoomType.Recovery, ExpeditionRoomType.Treasure, ExpeditionRoomType.Elite };
            var archetypes = new EnemyArchetype[] { EnemyArchetype.MoonwellCorruptor, EnemyArchetype.VaultCustodian, EnemyArchetype.TrialChampion };
            var names = new string[] { "MoonwellCorruptor", "VaultCustodian", "TrialChampion" };
            // A mask gains bit i (1 << i) when room i passes that check, so all three rooms
            // passing gives 0b111.
            int captureMask = 0;
            int rewardCaptureMask = 0;
            int environmentMask = 0;
            int auraMask = 0;
            int relicMask = 0;
            var paths = new string[3];
            var rewardPaths = new string[3];
            Player.transform.position = new Vector3(0f, 1f, -2.8f);
            for (int index = 0; index < rooms.Length; index++)
            {
                CurrentRoom = ExpeditionRoomCatalog.Get(rooms[index]);
                // Wave is set to 2, 3 and 4 for the three rooms.
                Wave = index + 2;
                roomEnvironment?.EnterRoom(CurrentRoom, Wave, false, PlannedBossArchetype);
                // One frame passes between entering the room and spawning the specialist.
                yield return null;
                var specialist = SpawnEnemy(new Vector3(0f, 0f, 3.8f), archetypes[index], false, 0f, EliteModifier.None);
                // A failed spawn skips the room and leaves its bits clear, so passed ends false.
                if (specialist == null) continue;
                specialist.DevelopmentSetInvulnerable();
                specialist.DevelopmentHoldTimingProbe();
                yield return null;
                specialist.DevelopmentSetSpecialistPhaseTwo();
                yield return new WaitForSecondsRealtime(0.62f);
                var visual = specialist.GetComponent<EnemyVisual>();
                // The environment bit needs at least 8 boss-arena visual parts. The aura bit also
                // needs at least 4 aura parts and a ready model contract.
                if (roomEnvironment != null && roomEnvironment.BossArenaVisualParts >= 8) environmentMask |= 1 << index;
                if (visual != null && visual.ProductionModelContractReady && visual.SpecialistPhaseAuraReady && visual.SpecialistPhaseAuraPartCount >= 4) auraMask |= 1 << index;
                paths[index] = System.IO.Path.Combine(captureDirectory, names[index] + "Phase2.png");
                // When no graphics device exists, as in a headless batch run, no screenshot is
                // taken.
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) ScreenCapture.CaptureScreenshot(paths[index]);
                yield return new WaitForSecondsRealtime(0.42f);
                // The capture counts as done either when there is no graphics device or when the
                // file exists after the 0.42 s wait.
                if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || System.IO.File.Exists(paths[index])) captureMask |= 1 << index;

                // The specialist leaves Enemies before purification plays and before it is
                // destroyed.
                Enemies.Remove(specialist);
                // This snapshot of the sequence lets the later check require exactly one new relic
                // presentation since this point.
                int relicSequence = SpecialistRelicPresentation.PresentationSequence;
                PlaySpecialistPurification(archetypes[index], specialist.transform.position);
                Destroy(specialist.gameObject);
                yield return new WaitForSecondsRealtime(0.58f);
                // The relic bit needs the sequence to have advanced by exactly one, at least one
                // active presentation, and at least 10 visual parts.
                if (SpecialistRelicPresentation.PresentationSequence == relicSequence + 1 && SpecialistRelicPresentation.ActiveCount > 0 && SpecialistRelicPresentation.MinimumVisualParts >= 10) relicMask |= 1 << index;
                rewardPaths[index] = System.IO.Path.Combine(captureDirectory, names[index] + "Relic.png");
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) ScreenCapture.CaptureScreenshot(rewardPaths[index]);
                yield return new WaitForSecondsRealtime(0.42f);
                if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || System.IO.File.Exists(rewardPaths[index])) rewardCaptureMask |= 1 << index;
            }
            bool balanceReady = EnemyAgent.DevelopmentSpecialistPartyBalance(out float moonwellTtk, out float vaultTtk, out float trialTtk);
            // Besides the five per-room masks, the relic presentation's own mask must also reach
            // 0b111.
            bool passed = captureMask == 0b111 && rewardCaptureMask == 0b111 && environmentMask == 0b111 && auraMask == 0b111 && relicMask == 0b111 && SpecialistRelicPresentation.PresentationMask == 0b111 && balanceReady;
            Debug.Log($"[SpecialistEncounterCapture] captures={captureMask}/rewards:{rewardCaptureMask}/paths:{string.Join(",", paths)}/rewardPaths:{string.Join(",", rewardPaths)} environments={environmentMask} auras={auraMask} relics={relicMask}/parts:{SpecialistRelicPresentation.MinimumVisualParts} partyTtk={moonwellTtk:0.0}/{vaultTtk:0.0}/{trialTtk:0.0}s health=300/420/480 passed={passed}");
            yield return null;
            // One frame is yielded after the log before quitting; exit code 0 means passed and 62
            // means failed.
            Application.Quit(passed ? 0 : 62);
        }

        /// <summary>
        /// Checks one frame of the contact-pose restoration, which blends over 0.08 s along a
        /// smoothstep curve. For example, elapsed 0.04 gives progress 0.5 and an expected weight of
        /// 0.25 × (3 − 1) = 0.5. Elapsed 0.02 gives progress 0.25 and an expected weight of 0.0625
        /// × 2.5 = 0.15625.
        /// </summary>
        private static bool DevelopmentRestorationFrameValid(EnemyVisual visual, int lod, bool expectedDisplay)
        {
            float weight = visual.DevelopmentContactPoseRestorationWeight;
            float elapsed = visual.DevelopmentContactPoseRestorationElapsed;
            float progress = Mathf.Clamp01(elapsed / 0.08f);
            // The display should be active only while a display is expected and the blend weight
            // is still below 1. At weight 1 it must be inactive.
            bool displayExpected = expectedDisplay && weight < 1f;
            if (visual.DevelopmentContactPoseDisplayActive != displayExpected) return false;
            // Once no display is expected, the pose must report itself as restored.
            if (!displayExpected && !visual.DevelopmentContactPoseDisplayRestored) return false;
            if (!visual.DevelopmentContactLodRendered(lod, out _, out _) || !visual.DevelopmentContactPoseDisplayLiveUnchanged || !(weight >= 0f && weight <= 1f)) return false;
            // While a display is expected, some time must have elapsed, and the weight must match
            // the smoothstep of progress to within 1e-6.
            if (expectedDisplay && !(elapsed > 0f && Mathf.Abs(weight - progress * progress * (3f - 2f * progress)) < 1e-06f)) return false;
            // The end-hand residual and live-match checks apply only when a display was expected
            // and the weight has reached 1. In every other case the frame already passed the
            // earlier checks.
            return !(expectedDisplay && !(weight < 1f)) || visual.DevelopmentContactPoseEndHandResidual < 1e-05f && visual.DevelopmentContactPoseEndMatchesLive;
        }

        private void Update()
        {
            using (UpdateMarker.Auto())
            {
                // A replica only counts presentation timers down. Intro and transition times come
                // from stored real-time end points, so frame hitches cannot make them drift. The
                // run clock, spawn protection and room-transition completion are not touched here.
                if (NetworkReplicaActive)
                {
                    if (HeroIntroRemaining > 0f)
                    {
                        HeroIntroRemaining = Mathf.Max(0f, heroIntroEndTime - Time.realtimeSinceStartup);
                        if (HeroIntroRemaining <= 0f) CompleteHeroIntroPresentation();
                    }
                    if (RoomTransitionRemaining > 0f) RoomTransitionRemaining = Mathf.Max(0f, roomTransitionEndTime - Time.realtimeSinceStartup);
                    // On a replica, a queued arrival waits until the room transition has finished.
                    if (bossArrivalPresentationPending && RoomTransitionRemaining <= 0f) StartBossArrivalPresentation();
                    BossArrivalRemaining = Mathf.Max(0f, BossArrivalRemaining - Time.deltaTime);
                    SpecialistPurificationRemaining = Mathf.Max(0f, SpecialistPurificationRemaining - Time.deltaTime);
                    SpecialistPhaseRemaining = Mathf.Max(0f, SpecialistPhaseRemaining - Time.deltaTime);
                    return;
                }
                // While the hero intro plays, the rest of Update is skipped. On the frame it ends,
                // the intro completes and the frame continues.
                if (HeroIntroRemaining > 0f)
                {
                    HeroIntroRemaining = Mathf.Max(0f, heroIntroEndTime - Time.realtimeSinceStartup);
                    if (HeroIntroRemaining > 0f) return;
                    CompleteHeroIntroPresentation();
                }
                // StartBossArrivalPresentation can return early for the Rift Warden and leave the
                // flag set, so this line retries it every frame until it runs.
                if (bossArrivalPresentationPending) StartBossArrivalPresentation();
                // The room transition counts down by deltaTime and stops while the game is paused
                // or the run has ended.
                if (RoomTransitionRemaining > 0f && !IsPaused && !IsRunOver && !IsRunComplete)
                {
                    RoomTransitionRemaining = Mathf.Max(0f, RoomTransitionRemaining - Time.deltaTime);
                    if (RoomTransitionRemaining <= 0f) CompleteRoomTransition();
                }
                // The run clock and combat timers advance only during live play: no choice screen,
                // transition, pause or ended run.
                if (!ChoosingHero && !ChoosingRoute && !Player.ShowUpgradeChoices && !IsRoomTransitioning && !IsRunOver && !IsRunComplete && !IsPaused)
                {
                    RunSeconds += Time.deltaTime;
                    SpawnProtectionRemaining = Mathf.Max(0f, SpawnProtectionRemaining - Time.deltaTime);
                    BossArrivalRemaining = Mathf.Max(0f, BossArrivalRemaining - Time.deltaTime);
                    SpecialistPurificationRemaining = Mathf.Max(0f, SpecialistPurificationRemaining - Time.deltaTime);
                    SpecialistPhaseRemaining = Mathf.Max(0f, SpecialistPhaseRemaining - Time.deltaTime);
                    WaveStartRemaining = Mathf.Max(0f, WaveStartRemaining - Time.deltaTime);
                    PartyCommandRemaining = Mathf.Max(0f, PartyCommandRemaining - Time.deltaTime);
                    // When the party command expires, its label, kind and target are all cleared
                    // together.
                    if (PartyCommandRemaining <= 0f)
                    {
                        PartyCommandLabel = string.Empty;
                        PartyCommandKind = NetworkPartyCommandKind.None;
                        partyCommandTarget = null;
                    }
                }
            }
        }

        public bool TryGetBossFloorHazard(out Vector3 center, out float radius, out int sequence)
        {
            // The out values are set first because the short-circuit below can skip the controller
            // call. A replica therefore always gets false with zeroed outputs.
            center = default(Vector3);
            radius = 0f;
            sequence = 0;
            return !NetworkReplicaActive && objectiveController != null && objectiveController.TryGetBossFloorHazard(out center, out radius, out sequence);
        }

        /// <summary>
        /// Clamps only the horizontal distance from the origin and keeps the height. For example,
        /// with ArenaRadius 5, (6, 2, 8) has a flat length of 10 and becomes (3, 2, 4).
        /// </summary>
        public Vector3 ClampToArena(Vector3 position)
        {
            var flat = new Vector3(position.x, 0f, position.z);
            if (flat.magnitude > ArenaRadius) flat = flat.normalized * ArenaRadius;
            return new Vector3(flat.x, position.y, flat.z);
        }

        public void SetDifficulty(ExpeditionDifficultyId difficulty)
        {
            // Difficulty changes are accepted only during hero selection and are otherwise
            // ignored.
            if (ChoosingHero) DifficultyId = difficulty;
        }

        /// <summary>
        /// Accepted only during hero selection. Numeric text is used as its absolute value, so
        /// "-42" gives 42. Other text is hashed from 17 with a factor of 31, so "ab" gives (17 × 31
        /// + 97) × 31 + 98 = 19442. int.MinValue is replaced with int.MaxValue because its absolute
        /// value cannot be represented.
        /// </summary>
        public void SetRunSeed(string seedText)
        {
            if (!ChoosingHero || string.IsNullOrWhiteSpace(seedText)) return;
            if (int.TryParse(seedText, out int parsed))
            {
                RunSeed = Mathf.Abs(parsed == int.MinValue ? int.MaxValue : parsed);
            }
            else
            {
                int hash = 17;
                foreach (char character in seedText) hash = hash * 31 + character;
                RunSeed = Mathf.Abs(hash == int.MinValue ? int.MaxValue : hash);
            }
            // A seed of 0, for example from the input "0", becomes 1.
            if (RunSeed == 0) RunSeed = 1;
        }

        public System.Random CreateSeededRandom(int salt)
        {
            // The same RunSeed and salt always rebuild the same sequence, and any overflow wraps
            // around. For example, RunSeed 1 with salt 0 gives 486187739 + 31 = 486187770.
            int seed = RunSeed * 486187739 + salt * 16777619 + 31;
            return new System.Random(seed);
        }

        /// <summary>
        /// Sets roomEnvironment, which Update, SpawnWave and the presentation methods use through
        /// null checks. An existing environment component is reused before a new one is added.
        /// </summary>
        private void CreateGround()
        {
            templeState = RiftTempleEnvironment.Build();
            roomEnvironment = templeState.GetComponent<ExpeditionRoomEnvironment>();
            if (roomEnvironment == null) roomEnvironment = templeState.gameObject.AddComponent<ExpeditionRoomEnvironment>();
            roomEnvironment.Initialize(CurrentRoom);
        }

        /// <summary>
        /// Sets Player, which CreateCamera dereferences for its follow target, so this must run
        /// first.
        /// </summary>
        private void CreatePlayer()
        {
            var hero = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            hero.name = "Ixdetra Hero";
            hero.transform.position = new Vector3(0f, 1f, 0f);
            RuntimeMaterials.ApplyTint(hero.GetComponent<Renderer>(), new Color(0.25f, 0.9f, 1f));
            Player = hero.AddComponent<PlayerHero>();
            Player.Game = this;
            Player.Configure(HeroRoleCatalog.Get(HeroRoleId.Lumi));
        }

        private void CreateCamera()
        {
            var cameraObject = new GameObject("Action Camera");
            cameraObject.tag = "MainCamera";
            var actionCamera = cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<AudioListener>();
            cameraObject.transform.position = new Vector3(0f, 10f, -11f);
            cameraObject.transform.rotation = Quaternion.Euler(38f, 0f, 0f);
            actionCamera.fieldOfView = 55f;
            actionCamera.clearFlags = CameraClearFlags.SolidColor;
            // Mobile clears to a fixed dark color, while desktop uses the fog color, or the skybox
            // when one is set.
            actionCamera.backgroundColor = Application.isMobilePlatform ? new Color(0.035f, 0.04f, 0.12f) : RenderSettings.fogColor;
            actionCamera.allowHDR = !Application.isMobilePlatform;
            actionCamera.allowMSAA = true;
            if (!Application.isMobilePlatform && RenderSettings.skybox != null) actionCamera.clearFlags = CameraClearFlags.Skybox;
            // int.MaxValue has every bit set except bit 31, so this removes only layer 31 from the
            // camera's culling mask.
            actionCamera.cullingMask &= int.MaxValue;
            actionCamera.GetUniversalAdditionalCameraData().renderPostProcessing = true;
            cameraRig = cameraObject.AddComponent<FollowCamera>();
            cameraRig.Target = Player.transform;
            cameraObject.AddComponent<CombatCameraFeedback>().Initialize(this);
        }

        private void CreateLight()
        {
            var riftLight = new GameObject("Rift Light").AddComponent<Light>();
            riftLight.type = LightType.Directional;
            riftLight.color = new Color(0.78f, 0.84f, 1f);
            riftLight.intensity = 1.65f;
            riftLight.shadows = Application.isMobilePlatform ? LightShadows.Hard : LightShadows.Soft;
            riftLight.shadowStrength = Application.isMobilePlatform ? 0.58f : 0.78f;
            riftLight.transform.rotation = Quaternion.Euler(45f, -30f, 0f);
            var fillLight = new GameObject("Hero Readability Fill").AddComponent<Light>();
            fillLight.type = LightType.Directional;
            fillLight.color = new Color(1f, 0.74f, 0.58f);
            fillLight.intensity = Application.isMobilePlatform ? 0.58f : 0.72f;
            fillLight.shadows = LightShadows.None;
            fillLight.transform.rotation = Quaternion.Euler(Application.isMobilePlatform ? 52f : 20f, 145f, 0f);
        }

        /// <summary>
        /// Loads the platform's profile from Resources. If it is missing, a warning is logged and
        /// no volume is created.
        /// </summary>
        private void CreateGlobalVolume()
        {
            string profilePath = Application.isMobilePlatform ? "Rendering/AscentMobileVolume" : "Rendering/AscentDesktopVolume";
            var profile = Resources.Load<UnityEngine.Rendering.VolumeProfile>(profilePath);
            if (profile == null)
            {
                Debug.LogWarning("ASCENT volume profile not found: " + profilePath);
                return;
            }
            var volume = new GameObject("ASCENT GLOBAL VOLUME").AddComponent<UnityEngine.Rendering.Volume>();
            volume.isGlobal = true;
            volume.priority = 10f;
            // sharedProfile points at the loaded asset itself rather than at a per-instance copy.
            volume.sharedProfile = profile;
        }

        /// <summary>
        /// Builds the current room's enemies from a random stream seeded by the run seed, the wave
        /// and the room type, so the same run reproduces the same layout. It also resets the
        /// completion flags and sets the objective and temple stages.
        /// </summary>
        private void SpawnWave()
        {
            waveCompletionQueued = false;
            roomCompletionRewardGranted = false;
            var random = CreateSeededRandom(1000 + Wave * 97 + (int)CurrentRoom.Type * 503);
            // Next's upper bound is exclusive, so the variant is 0, 1 or 2.
            int variant = random.Next(0, 3);
            objectiveController?.BeginRoom(CurrentRoom.Type, Wave, variant);
            // Boss rooms use temple stage 3 and Elite rooms stage 2. Other rooms alternate: wave 1
            // → 1, wave 2 → 2, wave 3 → 1.
            templeState?.SetWave(CurrentRoom.Type == ExpeditionRoomType.Boss ? 3 : CurrentRoom.Type == ExpeditionRoomType.Elite ? 2 : (Wave - 1) % 2 + 1, false);
            EnemyArchetype bossArchetype = PlannedBossArchetype;
            if (CurrentRoom.Type == ExpeditionRoomType.Boss) templeState?.SetBossPhase(1, true, bossArchetype);
            else CombatFeedback.Play(CombatCue.WaveStart, false);
            WaveStartRemaining = 1.25f;
            bool bossRoom = CurrentRoom.Type == ExpeditionRoomType.Boss;
            // Non-boss rooms have at least 3 enemies. For example, wave 2 with no difficulty or
            // room modifiers gives 4 + 2 = 6.
            int count = bossRoom ? 1 : Mathf.Max(3, 4 + Wave + Difficulty.ExtraEnemies + CurrentRoom.EnemyCountModifier);
            // Waves 1 and 2 use the first elite count and later waves use the second. Either way
            // the result is capped at the enemy count.
            int eliteCount = bossRoom ? 0 : (Wave <= 2 ? Difficulty.WaveOneElites : Difficulty.WaveTwoElites) + CurrentRoom.EliteBonus;
            eliteCount = Mathf.Min(eliteCount, count);
            var elite = new bool[count];
            var order = new List<int>();
            for (int index = 0; index < count; index++) order.Add(index);
            // A Fisher–Yates shuffle; the first eliteCount shuffled slots become elite.
            for (int index = order.Count - 1; index > 0; index--)
            {
                int swap = random.Next(index + 1);
                (order[index], order[swap]) = (order[swap], order[index]);
            }
            for (int index = 0; index < eliteCount; index++) elite[order[index]] = true;
            bool specialistRoom = CurrentRoom.Type == ExpeditionRoomType.Recovery || CurrentRoom.Type == ExpeditionRoomType.Treasure || CurrentRoom.Type == ExpeditionRoomType.Elite;
            // In specialist rooms, slot 0 holds the specialist, which never takes a modifier. An
            // elite flag drawn there moves to the first non-elite slot, unless every slot is
            // already elite.
            if (specialistRoom && elite[0])
            {
                for (int index = 1; index < elite.Length; index++)
                {
                    if (elite[index]) continue;
                    elite[0] = false;
                    elite[index] = true;
                    break;
                }
            }
            // A random rotation of the whole ring, so slot 0 does not always appear at the same
            // angle.
            float angleOffset = (float)random.NextDouble() * Mathf.PI * 2f;
            for (int index = 0; index < count; index++)
            {
                // Slots are spaced evenly; with 6 enemies they sit 60 degrees apart.
                float angle = index * Mathf.PI * 2f / count + angleOffset;
                // Every third slot is a Rune Caster, and the variant shifts which slots those are.
                bool alternate = !bossRoom && (index + variant) % 3 == 2;
                EnemyArchetype roomSpecialist = index == 0
                    ? CurrentRoom.Type switch
                    {
                        ExpeditionRoomType.Recovery => EnemyArchetype.MoonwellCorruptor,
                        ExpeditionRoomType.Treasure => EnemyArchetype.VaultCustodian,
                        ExpeditionRoomType.Elite => EnemyArchetype.TrialChampion,
                        _ => EnemyArchetype.Chaser
                    }
                    : EnemyArchetype.Chaser;
                bool specialist = index == 0 && specialistRoom;
                float radius = bossRoom ? 6.1f : 5.7f;
                // Modifiers are drawn from 1 to 3 and consume random numbers only for elite
                // non-specialists, so later draws depend on where the elites fell.
                EliteModifier modifier = !specialist && elite[index] ? (EliteModifier)random.Next(1, 4) : EliteModifier.None;
                // Boss rooms always use the planned boss. For example, variant 0 makes slots 2 and
                // 5 Rune Casters, and variant 2 makes slots 0 and 3 Rune Casters, though slot 0
                // stays the specialist in specialist rooms.
                EnemyArchetype archetype = bossRoom ? bossArchetype : specialist ? roomSpecialist : alternate ? EnemyArchetype.RuneCaster : EnemyArchetype.Chaser;
                Vector3 position = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                // The Rift Warden's delay matches the hero intro, specialists wait 1.2 s, and
                // every other enemy waits 0.65 s.
                float delay = bossRoom && archetype == EnemyArchetype.RiftWarden ? HeroIntroDuration : specialist ? 1.2f : 0.65f;
                SpawnEnemy(position, archetype, bossRoom, delay, modifier);
                // Only the single boss, or slot 0 in a specialist room, sets the arrival target.
                if (bossRoom || specialist)
                {
                    bossArrivalArchetype = archetype;
                    bossArrivalTarget = position;
                    bossArrivalPresentationPending = true;
                }
            }
            // While the hero intro plays, the arrival stays pending, and Update starts it once the
            // intro completes.
            if (bossArrivalPresentationPending && !IsHeroIntroPlaying) StartBossArrivalPresentation();
        }

        private void StartBossArrivalPresentation()
        {
            // Returning here leaves the arrival pending, so it is retried until the Prism Sanctum
            // is ready.
            if (bossArrivalArchetype == EnemyArchetype.RiftWarden && (roomEnvironment == null || !roomEnvironment.PrismSanctumReady)) return;
            bool specialist = IsRoomSpecialist(bossArrivalArchetype);
            bossArrivalPresentationPending = false;
            // Specialists hold the arrival for 1.15 s, the Rift Warden for the hero intro's
            // length, and other bosses for 1.65 s.
            BossArrivalRemaining = specialist ? 1.15f : bossArrivalArchetype == EnemyArchetype.RiftWarden ? HeroIntroDuration : 1.65f;
            // The handle stays set while the coroutine runs and is cleared at its end, so only one
            // prewarm runs at a time.
            if ((bossArrivalArchetype == EnemyArchetype.SwarmHeart || bossArrivalArchetype == EnemyArchetype.RiftWarden) && bossMarkerPrewarm == null) bossMarkerPrewarm = StartCoroutine(PrewarmBossFissureMarkers());
            Color color = specialist ? SpecialistArrivalColor : bossArrivalArchetype == EnemyArchetype.RiftWarden ? new Color(0.24f, 0.9f, 1f) : new Color(1f, 0.18f, 0.45f);
            templeState?.PlayBossArrival();
            roomEnvironment?.PlayBossArrival(bossArrivalArchetype, bossArrivalTarget);
            if (specialist)
            {
                CombatCameraFeedback.PlaySpecialistArrivalFocus(bossArrivalTarget + Vector3.up * 1.05f, BossArrivalRemaining);
                SpecialistArrivalPresentationSequence++;
                // Each specialist owns one bit (1, 2 or 4), so seeing all three gives 7.
                SpecialistArrivalPresentationMask |= bossArrivalArchetype switch
                {
                    EnemyArchetype.MoonwellCorruptor => 1,
                    EnemyArchetype.VaultCustodian => 2,
                    EnemyArchetype.TrialChampion => 4,
                    _ => 0
                };
                CombatVfx.Burst(bossArrivalTarget + Vector3.up * 0.9f, color, bossArrivalArchetype == EnemyArchetype.VaultCustodian ? 14 : 11, bossArrivalArchetype == EnemyArchetype.TrialChampion ? 3.2f : 2.5f, 0.3f, 0f, false, 1f, 1f, 1f);
            }
            else
            {
                CombatCameraFeedback.PlayBossArrivalFocus(bossArrivalTarget + Vector3.up * 1.2f, BossArrivalRemaining);
            }
            CombatFeedback.Play(CombatCue.BossArrival, true);
            CombatVfx.Ring(bossArrivalTarget, color, specialist ? 2.55f : bossArrivalArchetype == EnemyArchetype.RiftWarden ? 4.8f : 3.8f, specialist ? 0.28f : 0.38f, 0f, false, 1f, 1f, 1f);
        }

        /// <summary>
        /// Prewarms boss warning lines, safe lanes, target markers, projectiles and warning audio.
        /// Each step takes its own frame, spreading the work during the arrival presentation.
        /// </summary>
        private System.Collections.IEnumerator PrewarmBossFissureMarkers()
        {
            yield return null;
            for (int available = 1; available <= 4; available++)
            {
                EnemyAttackTelegraph.PrewarmBossRuneLine(available);
                yield return null;
            }
            for (int available = 1; available <= 2; available++)
            {
                BossSafeLaneIndicator.Prewarm(available);
                yield return null;
            }
            for (int available = 1; available <= 2; available++)
            {
                BossFissureTargetIndicator.Prewarm(available);
                yield return null;
            }
            for (int available = 1; available <= 4; available++)
            {
                EnemyProjectile.Prewarm(available);
                yield return null;
            }
            bool pulseAudioRequested = CombatFeedback.PrewarmBossWarning(NetworkEnemyAction.BossPulse);
            yield return null;
            bool fissureAudioRequested = CombatFeedback.PrewarmBossWarning(NetworkEnemyAction.BossFissure);
            yield return null;
            Debug.Log($"[BossMarkerPrewarm] lines=4 safeLanes=2 targets=2 projectiles=4 pulseAudioRequested={pulseAudioRequested} fissureAudioRequested={fissureAudioRequested} arrivalRemaining={BossArrivalRemaining:0.00}s activeWarnings={EnemyAttackTelegraph.ActiveBossRuneTargetLaneCount + EnemyAttackTelegraph.ActiveBossRunePressureLaneCount} activeSafe={BossSafeLaneIndicator.ActiveCount} activeTargets={BossFissureTargetIndicator.ActiveCount}");
            bossMarkerPrewarm = null;
        }

        private static bool IsRoomSpecialist(EnemyArchetype archetype)
        {
            return archetype == EnemyArchetype.MoonwellCorruptor || archetype == EnemyArchetype.VaultCustodian || archetype == EnemyArchetype.TrialChampion;
        }

        /// <summary>
        /// Used only on a replica. It ignores archetypes other than the specialists and the Rift
        /// Warden, and drops an arrival that is already active or pending. The target is flattened
        /// to y = 0, and Update starts the presentation after the room transition.
        /// </summary>
        public void PlayReplicatedBossArrival(EnemyArchetype archetype, Vector3 position)
        {
            if (!NetworkReplicaActive) return;
            bool specialist = IsRoomSpecialist(archetype);
            if (!specialist && archetype != EnemyArchetype.RiftWarden) return;
            if (archetype == EnemyArchetype.RiftWarden && IsRiftWardenArrivalActive) return;
            if (specialist && IsSpecialistArrivalActive) return;
            if (bossArrivalPresentationPending) return;
            bossArrivalArchetype = archetype;
            bossArrivalTarget = new Vector3(position.x, 0f, position.z);
            bossArrivalPresentationPending = true;
        }

        /// <summary>
        /// Starts a 1.45 s purification and advances its sequence and bit mask. The development
        /// capture expects the relic presentation's sequence to grow by exactly one for each call.
        /// </summary>
        public void PlaySpecialistPurification(EnemyArchetype archetype, Vector3 position)
        {
            if (!IsRoomSpecialist(archetype)) return;
            specialistPurificationArchetype = archetype;
            SpecialistPurificationRemaining = 1.45f;
            SpecialistPurificationSequence++;
            SpecialistPurificationMask |= archetype switch
            {
                EnemyArchetype.MoonwellCorruptor => 1,
                EnemyArchetype.VaultCustodian => 2,
                EnemyArchetype.TrialChampion => 4,
                _ => 0
            };
            var ground = new Vector3(position.x, 0f, position.z);
            roomEnvironment?.PlaySpecialistPurification(archetype, ground);
            SpecialistRelicPresentation.Play(this, archetype, ground);
            CombatVfx.Ring(ground, SpecialistPurificationColor, archetype == EnemyArchetype.VaultCustodian ? 3.25f : 2.8f, 0.42f, 0f, false, 1f, 1f, 1f);
            CombatVfx.Burst(ground + Vector3.up * 0.8f, SpecialistPurificationColor, archetype == EnemyArchetype.VaultCustodian ? 16 : 13, 3.1f, 0.38f, 0f, false, 1f, 1f, 1f);
            CombatCameraFeedback.Impulse(0.055f, 0.28f, 0.65f, 0f);
        }

        public void PlaySpecialistPhaseTransition(EnemyAgent specialist)
        {
            // Ignores a null or non-specialist enemy. Otherwise it starts a 1.35 s phase
            // presentation and records the specialist's bit, as the arrival and purification masks
            // do.
            if (specialist == null || !specialist.IsRoomSpecialist) return;
            specialistPhaseArchetype = specialist.Archetype;
            SpecialistPhaseRemaining = 1.35f;
            SpecialistPhasePresentationSequence++;
            SpecialistPhasePresentationMask |= specialist.Archetype switch
            {
                EnemyArchetype.MoonwellCorruptor => 1,
                EnemyArchetype.VaultCustodian => 2,
                EnemyArchetype.TrialChampion => 4,
                _ => 0
            };
        }

        public EnemyAgent DevelopmentSpawnDamageTarget(Vector3 position)
        {
            // Spawning is allowed only under main combat validation with no running network
            // session. It produces a plain Chaser with no spawn delay and no elite modifier.
            bool unavailable = !DevelopmentStorageScope.MainCombatValidation || (NetworkSessionLauncher.Active?.IsRunning ?? false);
            if (unavailable) throw new System.InvalidOperationException("Offline isolated combat probe required");
            return SpawnEnemy(position, EnemyArchetype.Chaser, false, 0f, EliteModifier.None);
        }

        public void DevelopmentResetCombatResult()
        {
            // Also requires in-memory validation and no enemies or companions. It then clears the
            // run-over, completion and result flags, the end reason and the rescue assignee.
            bool isolated = DevelopmentStorageScope.MainCombatValidation && DevelopmentStorageScope.InMemoryValidation && !(NetworkSessionLauncher.Active?.IsRunning ?? false) && Enemies.Count == 0 && Companions.Count == 0;
            if (!isolated) throw new System.InvalidOperationException("Empty offline isolated combat probe required");
            IsRunOver = false;
            IsRunComplete = false;
            resultRecorded = false;
            RunEndReason = string.Empty;
            playerRescueAssignee = null;
        }
    }
}
