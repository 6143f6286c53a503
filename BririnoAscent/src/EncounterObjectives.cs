/*
 * Runs the single objective of the current room. BeginRoom chooses the objective from the room
 * type and wave, and builds its ring, pillar and beacon objects from collider-free primitives. On
 * the host, Update advances that objective each frame until it is complete, and CompleteObjective
 * marks it done and notifies the game. On a network replica, the ApplyReplicated methods copy
 * state in and Update only animates. ClearVisuals destroys everything built here and is called
 * from BeginRoom, ResetObjective and OnDestroy. The Development members inspect the presentation
 * and stage boss floor-rupture timing when the matching scope flags and command-line arguments are
 * present.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace Bririno.Ascent { public sealed class EncounterObjectiveController : MonoBehaviour { private sealed class SealNode { public GameObject Root; public GameObject Pillar; public MeshFilter PillarMesh; public Mesh OriginalPillarMesh; public GameObject CompletedMarker; public GameObject CompletedBeacon; public float Progress; public bool Complete, Engaged; public readonly List<GameObject> RangeSegments = new List<GameObject>(); public readonly List<GameObject> ProgressSegments = new List<GameObject>(); } private AscentGame game;
        /// <summary>
        /// Objects owned by this component for the Moonwell and DefendCore objectives. Null means
        /// that objective's visuals are not built; ClearVisuals destroys the roots and nulls these
        /// fields.
        /// </summary>
        private GameObject defenseCore; private GameObject defenseBeacon; private GameObject moonwellZone;
        /// <summary>
        /// moonwellCharge runs from 0 to 1 and is mirrored into Progress. moonwellHealPulse is a
        /// countdown in seconds to the next heal.
        /// </summary>
        private float defenseRemaining; private float defenseIntegrity; private float moonwellCharge; private float moonwellHealPulse;
        /// <summary>
        /// The vault bonus timer counts down from VaultBonusDuration. The bonus stays available
        /// until the timer reaches zero and is awarded at most once, in CompleteObjective.
        /// </summary>
        private float vaultRemaining; private bool vaultBonusAvailable; private bool vaultBonusAwarded;
        /// <summary>
        /// trialReinforcementStage goes 0→1→2 as the DefendCore hold passes 5 s and 10 s.
        /// combatReinforcementStage: 0 is inactive, 1 means the first group is alive, 2 means the
        /// warning countdown is running, and 3 means the second group has spawned.
        /// </summary>
        private int trialReinforcementStage; private int combatReinforcementStage; private float combatReinforcementRemaining;
        /// <summary>
        /// Length of the countdown between the first group being cleared and the second group
        /// spawning.
        /// </summary>
        private const float CombatReinforcementWarningSeconds = 2f;
        /// <summary>
        /// lastSealedCount remembers how many seals were complete, so that a newly sealed node
        /// starts the 1.2 s "RIFT SEALED" notice held in sealNoticeRemaining.
        /// </summary>
        private int lastSealedCount; private float sealNoticeRemaining;
        /// <summary>
        /// bossFloorWarning is non-null only while a rupture is winding up. bossHazardStep is
        /// incremented each time a rupture is scheduled; it drives the placement angle and serves
        /// as the sequence number.
        /// </summary>
        private EnemyAttackTelegraph bossFloorWarning; private Vector3 bossHazardCenter; private float bossHazardRadius; private float bossHazardWindup; private float bossHazardCooldown; private int bossHazardStep;
        /// <summary>
        /// DefenseDuration is also reused as the phase-3 base damage of the boss floor rupture.
        /// </summary>
        private const float DefenseDuration = 16f; private const float VaultBonusDuration = 22f;
        /// <summary>
        /// Development toggles that switch seal ranges, pillar mesh, sealed beacon and ward beacon
        /// back to their legacy look.
        /// </summary>
        private bool developmentLegacySealStyle; private bool developmentLegacySealRune; private bool developmentLegacySealCompletion; private bool developmentLegacyWardBeacon;
        /// <summary>
        /// Holds exactly three nodes for SealRifts and TimedVault and is empty for every other
        /// objective.
        /// </summary>
        private readonly List<SealNode> seals = new List<SealNode>();
        /// <summary>
        /// Base tints. Seal range segments and pillars are darkened from these through
        /// SealRangeColor.
        /// </summary>
        private static readonly Color UnsealedColor = new Color(0.3f, 0.72f, 1f);
        private static readonly Color SealedColor = new Color(0.25f, 1f, 0.68f);
        /// <summary>
        /// Smallest (distance − radius) seen at a rescue-floor impact. It stays infinite until the
        /// first impact, and a negative value means the ally was inside the rupture.
        /// </summary>
        public float DevelopmentRescueFloorClearance { get; private set; } = float.PositiveInfinity;
        public float DevelopmentEvadedRescueFloorClearance { get; private set; } = float.PositiveInfinity;
 /// <summary>
 /// CompletedSealMask sets bit i for each completed seal among the first three. For example, seals
 /// 0 and 2 complete give 0b101 = 5. SealProgress returns 0 for an out-of-range index instead of
 /// throwing. Initialize must run before anything ticks, because Update returns while game is null.
 /// </summary>
 public EncounterObjectiveType Type { get; private set; } public string Status { get; private set; } = string.Empty; public bool IsComplete { get; private set; } public float Progress { get; private set; } public int CompletedSealMask { get { int mask = 0; for (int i = 0; i < seals.Count && i < 3; i++) if (seals[i].Complete) mask |= 1 << i; return mask; } } public float SealProgress(int index) { return index < 0 || index >= seals.Count ? 0f : seals[index].Progress; } public string Title { get { return Type switch { EncounterObjectiveType.SealRifts => "SEAL THE RIFTS", EncounterObjectiveType.AttuneMoonwell => "ATTUNE THE MOONWELL", EncounterObjectiveType.DefendCore => "SURVIVE THE TRIAL", EncounterObjectiveType.TimedVault => "UNLOCK THE SHARD VAULT", EncounterObjectiveType.HuntBoss => "HUNT " + (game?.BossDisplayName ?? "RIFT BOSS"), _ => "ELIMINATE HOSTILES" }; } } public void Initialize(AscentGame targetGame) { game = targetGame; }
 /// <summary>
 /// DevelopmentWardBeaconMatches succeeds only when the beacon's visibility is the inverse of the
 /// legacy flag, it has at least six renderers (five edges plus the heart) and it has no colliders.
 /// DevelopmentTryGetPlayObjectivePosition returns the first unsealed node for seal objectives, or
 /// the moonwell or ward position, and false when the objective is complete or has no target.
 /// </summary>
 public void DevelopmentSetLegacyWardBeacon(bool value) { developmentLegacyWardBeacon = value; if (defenseBeacon != null) defenseBeacon.SetActive(!value); } public bool DevelopmentWardBeaconMatches() { if (Type != EncounterObjectiveType.DefendCore || defenseBeacon == null || defenseBeacon.activeSelf == developmentLegacyWardBeacon) return false; if (defenseBeacon.GetComponentsInChildren<Renderer>(true).Length < 6) return false; return defenseBeacon.GetComponentsInChildren<Collider>(true).Length == 0; } public void DevelopmentSetLegacySealCompletion(bool value) { developmentLegacySealCompletion = value; foreach (SealNode node in seals) node.CompletedBeacon.SetActive(node.Complete && !value); } public void DevelopmentSetLegacySealRune(bool value) { developmentLegacySealRune = value; foreach (SealNode node in seals) ApplySealRangePresentation(node); } public void DevelopmentSetLegacySealStyle(bool value) { developmentLegacySealStyle = value; foreach (SealNode node in seals) ApplySealRangePresentation(node); } public bool DevelopmentSealEngaged(int index) { return seals[index].Engaged; } public void DevelopmentHidePresentation() { ClearVisuals(); enabled = false; } public int DevelopmentSealCount => seals.Count; public Vector3 DevelopmentSealPosition(int index) { return seals[index].Root.transform.position; } public bool DevelopmentSealComplete(int index) { return seals[index].Complete; } public bool DevelopmentTryGetPlayObjectivePosition(out Vector3 position) { position = default; if (IsComplete) return false; if (Type is EncounterObjectiveType.SealRifts or EncounterObjectiveType.TimedVault) { foreach (SealNode node in seals) if (!node.Complete && node.Root != null) { position = node.Root.transform.position; return true; } } GameObject target = Type == EncounterObjectiveType.AttuneMoonwell ? moonwellZone : Type == EncounterObjectiveType.DefendCore ? defenseCore : null; if (target == null) return false; position = target.transform.position; return true; }
 /// <summary>
 /// The prime only works on a fresh three-seal room. With amount 0.5 and twoCompleted false,
 /// Progress = (0.5 + 1 + 0) / 3 = 0.5 and the status reads 50%. Seal 0 then fades at 0.05/s unless
 /// a hero enters. The presentation check enforces what ShowSealedPresentation and
 /// ApplySealRangePresentation set up: pillar hidden and check shown only when sealed, ring radius
 /// 1.65, thin segments, matte shadowless surfaces off mobile, no colliders, and exactly three
 /// seals.
 /// </summary>
 public bool DevelopmentPrimeSealMigrationState(float amount, bool twoCompleted) { if (Type != EncounterObjectiveType.SealRifts || seals.Count != 3 || seals[0].Complete || seals[1].Complete || seals[2].Complete) return false; seals[0].Progress = Mathf.Clamp(amount, 0.3f, 0.9f); seals[1].Progress = 1f; seals[1].Complete = true; ShowSealedPresentation(seals[1]); if (twoCompleted) { seals[2].Progress = 1f; seals[2].Complete = true; ShowSealedPresentation(seals[2]); } Progress = (seals[0].Progress + seals[1].Progress + seals[2].Progress) / seals.Count; Status = $"SEAL FADING // TOTAL {Mathf.FloorToInt(Progress * 100f)}% // RETURN TO THE RING // {(twoCompleted ? 2 : 1)}/3 SEALED"; return true; } public bool DevelopmentSealPresentationMatches() { foreach (SealNode node in seals) { if (node.Pillar.activeSelf == node.Complete || node.CompletedMarker.activeSelf != node.Complete || node.CompletedBeacon.activeSelf != (node.Complete && !developmentLegacySealCompletion)) return false; if (node.PillarMesh.sharedMesh != (developmentLegacySealRune ? node.OriginalPillarMesh : SealRuneGeometry.Rune)) return false; if (node.Complete && Quaternion.Angle(node.Root.transform.rotation, Quaternion.identity) > 0.01f) return false; foreach (GameObject cap in node.RangeSegments) { if (cap.GetComponent<Renderer>().sharedMaterial.color != SealRangeColor(node)) return false; Vector3 local = cap.transform.localPosition; local.y = 0f; if (Mathf.Abs(local.magnitude - 1.65f) > 0.001f) return false; if (!developmentLegacySealStyle && cap.transform.localScale.z > 0.091f) return false; } if (!Application.isMobilePlatform) foreach (Renderer renderer in node.Root.GetComponentsInChildren<Renderer>(true)) if (renderer.shadowCastingMode != ShadowCastingMode.Off || renderer.receiveShadows || renderer.sharedMaterial.GetFloat("_Smoothness") > 0.11f) return false; if (node.Root.GetComponentsInChildren<Collider>(true).Length != 0) return false; } return seals.Count == 3; }
        /// <summary>
        /// Mapping: Combat rooms on odd waves get SealRifts. Combat on wave 2 gets the two-group
        /// reinforcement flow with no built visuals. Any other room (for example Combat on wave 4)
        /// is complete at once. TimedVault reuses the seal build and adds the bonus timer. HuntBoss
        /// waits 3.8 s before its first rupture, and that cooldown only runs once the boss reaches
        /// phase 2.
        /// </summary>
        public void BeginRoom(ExpeditionRoomType roomType, int wave, int patternOffset) { ClearVisuals(); IsComplete = false; Progress = 0f; Type = roomType switch { ExpeditionRoomType.Boss => EncounterObjectiveType.HuntBoss, ExpeditionRoomType.Elite => EncounterObjectiveType.DefendCore, ExpeditionRoomType.Treasure => EncounterObjectiveType.TimedVault, ExpeditionRoomType.Recovery => EncounterObjectiveType.AttuneMoonwell, _ when roomType == ExpeditionRoomType.Combat && wave % 2 == 1 => EncounterObjectiveType.SealRifts, _ => EncounterObjectiveType.None }; if (Type == EncounterObjectiveType.SealRifts) BuildSealObjective(patternOffset); else if (Type == EncounterObjectiveType.AttuneMoonwell) BuildMoonwellObjective(); else if (Type == EncounterObjectiveType.DefendCore) BuildDefenseObjective(); else if (Type == EncounterObjectiveType.TimedVault) { BuildSealObjective(patternOffset); vaultRemaining = VaultBonusDuration; vaultBonusAvailable = true; vaultBonusAwarded = false; Status = $"SEAL 3 LOCKS  //  BONUS {vaultRemaining:0.0}s"; } else if (Type == EncounterObjectiveType.HuntBoss) { bossHazardCooldown = 3.8f; bossHazardStep = 0; Status = "TRACK AND DEFEAT THE RIFT BOSS"; } else if (roomType == ExpeditionRoomType.Combat && wave == 2) { combatReinforcementStage = 1; Status = "적 무리 1/2 · 모든 적 처치"; } else { Status = "ELIMINATE ALL HOSTILES"; IsComplete = true; Progress = 1f; } }
        /// <summary>
        /// Replica mirror of the seal state. Mask bits force a seal to complete, and the other
        /// seals take their clamped float. Presentation only upgrades to sealed and never reverts.
        /// Lit caps = ceil(progress × 12), so 0.5 lights 6. IsComplete is set directly, without
        /// CompleteObjective, so no notify or bonus happens here. With three seals it needs mask 7.
        /// </summary>
        public void ApplyReplicatedSealState(int completedMask, float first, float second, float third){ if (Type != EncounterObjectiveType.SealRifts && Type != EncounterObjectiveType.TimedVault) return; float total = 0f; int count = Mathf.Min(seals.Count,3); for(int sealIndex=0; sealIndex<count; sealIndex++){ SealNode node=seals[sealIndex]; bool @sealed=(completedMask&(1<<sealIndex))!=0; node.Progress=@sealed?1f:Mathf.Clamp01(sealIndex==0?first:sealIndex==1?second:third); total+=node.Progress; if(@sealed && !node.Complete){ node.Complete=true; ShowSealedPresentation(node);} int lit=Mathf.CeilToInt(node.Progress*node.ProgressSegments.Count); for(int i=0;i<node.ProgressSegments.Count;i++) node.ProgressSegments[i].SetActive(i<lit);} Progress=seals.Count>0?total/seals.Count:0f; IsComplete=seals.Count > 0 && CompletedSealMask == (1<<seals.Count)-1; }
        /// <summary>
        /// Applies only to the charge- and time-based objectives; a replica never computes these
        /// values itself.
        /// </summary>
        public void ApplyReplicatedObjectiveProgress(float progress){ if(Type!=EncounterObjectiveType.AttuneMoonwell && Type!=EncounterObjectiveType.DefendCore)return; Progress=Mathf.Clamp01(progress); IsComplete=Progress>=1f; }
        /// <summary>
        /// Runs after movement so the beacons track the final camera pose. The ward beacon is
        /// repositioned each frame 1.35 units to the camera's right and 1.75 up, so it stays beside
        /// the core from any view. The sqrMagnitude guard avoids LookRotation on a near-zero
        /// vector.
        /// </summary>
        private void LateUpdate() { if (seals.Count == 0 && defenseBeacon == null) return; Camera cam = Camera.main; if (cam == null) return; if (defenseBeacon != null && defenseBeacon.activeSelf) { defenseBeacon.transform.position = defenseCore.transform.position + cam.transform.right * 1.35f + Vector3.up * 1.75f; Vector3 away = cam.transform.position - defenseBeacon.transform.position; if (away.sqrMagnitude > 0.01f) defenseBeacon.transform.rotation = Quaternion.LookRotation(away, Vector3.up); } foreach (SealNode node in seals) { if (!node.CompletedBeacon.activeSelf) continue; Vector3 away = cam.transform.position - node.CompletedBeacon.transform.position; if (away.sqrMagnitude > 0.01f) node.CompletedBeacon.transform.rotation = Quaternion.LookRotation(away, Vector3.up); } }
        /// <summary>
        /// A replica only animates, and stops doing so once complete. The host skips all ticking
        /// while complete, choosing a hero, paused, at run end or during the hero intro. Exactly
        /// one per-type updater runs per frame.
        /// </summary>
        private void Update() { if (game == null) return; if (game.NetworkReplicaActive){ if (!IsComplete && !game.IsPaused && !game.IsRunOver && !game.IsRunComplete) UpdateReplicaPresentation(); return; } if (IsComplete || game.ChoosingHero || game.IsPaused || game.IsRunOver || game.IsRunComplete || game.IsHeroIntroPlaying) return; if (Type == EncounterObjectiveType.SealRifts) UpdateSeals(); else if (Type == EncounterObjectiveType.AttuneMoonwell) UpdateMoonwell(); else if (Type == EncounterObjectiveType.DefendCore) UpdateDefense(); else if (Type == EncounterObjectiveType.TimedVault) UpdateTimedVault(); else if (Type == EncounterObjectiveType.HuntBoss) UpdateBossFloorHazard(); else if (combatReinforcementStage > 0) UpdateCombatReinforcements(); }
        /// <summary>
        /// Two-group state machine for Combat wave 2. It finishes itself once the second group has
        /// spawned, rather than waiting for that group to die.
        /// </summary>
        private void UpdateCombatReinforcements() {
            // Freezes both the wait and the countdown during room transitions, route choice and
            // upgrade selection.
            if (game.IsRoomTransitioning || game.ChoosingRoute || game.Player.ShowUpgradeChoices)
                return;
            // Stage 1 ends only when the enemy list is empty, which means the first group is
            // cleared.
            if (combatReinforcementStage == 1) {
                if (game.Enemies.Count != 0) return;
                combatReinforcementStage = 2;
                combatReinforcementRemaining = CombatReinforcementWarningSeconds;
                // Half progress marks the first of two groups as done.
                Progress = 0.5f;
                CombatFeedback.Play(CombatCue.WaveStart, false);
            } else if (combatReinforcementStage == 2) combatReinforcementRemaining = Mathf.Max(0f, combatReinforcementRemaining - Time.deltaTime);
            // Stage 0 or 3 has nothing to display or spawn.
            if (combatReinforcementStage != 2) return;
            Status = $"증원 접근 · {combatReinforcementRemaining:0.0}초 · 적 무리 2/2";
            if (combatReinforcementRemaining > 0f) return;
            // Stage 3 is set before spawning so the spawn happens only once. IsComplete is written
            // directly rather than through CompleteObjective, to keep this room's own status text.
            combatReinforcementStage = 3;
            game.SpawnCombatReinforcements();
            IsComplete = true; Progress = 1f;
            Status = "적 무리 2/2 · 남은 적 처치";
            game.NotifyObjectiveCompleted();
        }
        /// <summary>
        /// Read-only views of the reinforcement state for development checks.
        /// </summary>
        public int DevelopmentCombatReinforcementStage => combatReinforcementStage;
        public float DevelopmentCombatReinforcementRemaining => combatReinforcementRemaining;
        /// <summary>
        /// Uses the same rotation rates as the host's UpdateMoonwell and UpdateDefense, so replica
        /// visuals match. The core is never shown as under attack here.
        /// </summary>
        private void UpdateReplicaPresentation(){ if(Type==EncounterObjectiveType.AttuneMoonwell && moonwellZone!=null) moonwellZone.transform.Rotate(0f,18f*Time.deltaTime,0f); else if(Type==EncounterObjectiveType.DefendCore && defenseCore!=null) AnimateDefenseCore(false); }
        /// <summary>
        /// Three nodes are spaced 120° apart on a 4.3-unit circle, rotated by 23° per pattern
        /// offset plus 30°. Offset 0 gives 30°, 150° and 270°; the first sits at (3.72, 0, 2.15).
        /// Each node gets 16 range segments at radius 1.65 and 12 hidden progress caps at radius
        /// 1.12. The checkmark and beacon start hidden until ShowSealedPresentation.
        /// </summary>
        private void BuildSealObjective(int patternOffset) { lastSealedCount = 0; sealNoticeRemaining = 0f; for (int index = 0; index < 3; index++) { float angle = (index * 120f + patternOffset * 23f + 30f) * Mathf.Deg2Rad; Vector3 pos = new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle)) * 4.3f; SealNode node = new SealNode { Root = new GameObject($"Rift Seal Node {index + 1}") }; node.Root.transform.position = pos; for (int i = 0; i < 16; i++) node.RangeSegments.Add(CreateSegment(node.Root.transform,i,16,1.65f,UnsealedColor,false)); for (int i = 0; i < 12; i++) { GameObject cap = CreateSegment(node.Root.transform,i,12,1.12f,UnsealedColor,true); cap.SetActive(false); node.ProgressSegments.Add(cap); } node.Pillar = CreatePrimitive(PrimitiveType.Cylinder, "Unstable Rift", node.Root.transform, Vector3.up*0.72f, new Vector3(0.12f,0.72f,0.12f), UnsealedColor); node.PillarMesh = node.Pillar.GetComponent<MeshFilter>(); node.OriginalPillarMesh = node.PillarMesh.sharedMesh; node.CompletedMarker=new GameObject("Sealed Rift Checkmark"); node.CompletedMarker.transform.SetParent(node.Root.transform,false); CreateCheckStroke(node.CompletedMarker.transform,new Vector3(-0.58f,0.09f,0.05f),new Vector3(-0.15f,0.09f,-0.38f)); CreateCheckStroke(node.CompletedMarker.transform,new Vector3(-0.15f,0.09f,-0.38f),new Vector3(0.62f,0.09f,0.48f)); node.CompletedMarker.SetActive(false); node.CompletedBeacon = BuildCompletedBeacon(node.Root.transform); ApplySealRangePresentation(node); seals.Add(node); } Status = "ENTER AN UNSEALED RING // 0/3 SEALED"; }
        /// <summary>
        /// Heroes within 1.7 (just outside the 1.65 ring) charge a seal at 0.62/s, plus 0.18 per
        /// extra hero up to two extras. One hero therefore needs about 1.6 s, and three need about
        /// 1.02 s. An empty ring drains at 0.05/s. Engaged changes restyle a node only when it
        /// flips. Status priority is the sealed notice, then active sealing, then a fading ring,
        /// then idle. TimedVault shares this code but writes its own status text.
        /// </summary>
        private void UpdateSeals(){ int sealed_=0; float total=0f; float activeProgress=-1f; float fadingProgress=0f; sealNoticeRemaining=Mathf.Max(0f,sealNoticeRemaining-Time.deltaTime); foreach(SealNode node in seals){ bool activated=false; if(!node.Complete){ int heroCount=game.CountPartyMembersInRadius(node.Root.transform.position,1.7f); bool occupied=heroCount>0; activated=occupied; float target=occupied?0.62f+Mathf.Min(2,heroCount-1)*0.18f:0f; node.Progress=Mathf.MoveTowards(node.Progress,occupied?1f:0f,Time.deltaTime*(occupied?target:0.05f)); if(occupied) activeProgress=Mathf.Max(activeProgress,node.Progress); else fadingProgress=Mathf.Max(fadingProgress,node.Progress); if(node.Progress>=1f){ node.Complete=true; ShowSealedPresentation(node); CombatVfx.Ring(node.Root.transform.position,SealedColor,2.4f,0.35f,0f); CombatVfx.Burst(node.Root.transform.position,Color.white,7,1.8f,0.22f,0f); } } activated&=!node.Complete; if(node.Engaged!=activated){ node.Engaged=activated; ApplySealRangePresentation(node); } if(node.Complete) sealed_++; total += node.Progress; if(!node.Complete && node.Engaged) node.Root.transform.Rotate(0f,42f*Time.deltaTime,0f); int lit=Mathf.CeilToInt(node.Progress*node.ProgressSegments.Count); for(int i=0;i<node.ProgressSegments.Count;i++) node.ProgressSegments[i].SetActive(i<lit); } Progress=total/Mathf.Max(1,seals.Count); if(sealed_>lastSealedCount){ lastSealedCount=sealed_; sealNoticeRemaining=1.2f; } if(Type==EncounterObjectiveType.SealRifts){ string count=$"{sealed_}/{seals.Count} SEALED"; int percent=Mathf.FloorToInt(Progress*100f); Status = sealNoticeRemaining > 0f ? "RIFT SEALED // " + count + " // FIND THE NEXT RING" : activeProgress >= 0f ? $"SEALING // TOTAL {percent}% // KEEP A HERO INSIDE // {count}" : fadingProgress > 0f ? $"SEAL FADING // TOTAL {percent}% // RETURN TO THE RING // {count}" : "ENTER AN UNSEALED RING // " + count; } if (sealed_ == seals.Count) CompleteObjective(); } private static void CreateCheckStroke(Transform parent, Vector3 start, Vector3 end) { CreatePrimitive(PrimitiveType.Cube, "Seal Check Stroke", parent, (start+end)*0.5f, new Vector3(0.19f,0.065f,Vector3.Distance(start,end)), SealedColor, Quaternion.LookRotation(end-start,Vector3.up)); }
 /// <summary>
 /// A diamond rim, a dark face and a white check, raised 1.24 above the node and scaled to 0.72. It
 /// stays hidden until the seal completes, and LateUpdate turns it to face the camera.
 /// </summary>
 private static GameObject BuildCompletedBeacon(Transform parent) { var root=new GameObject("Sealed Rift Beacon"); root.transform.SetParent(parent,false); root.transform.localPosition=new Vector3(0f,1.24f,0f); root.transform.localScale=Vector3.one*0.72f; CreatePrimitive(PrimitiveType.Cube,"Beacon Rim",root.transform,Vector3.zero,new Vector3(0.72f,0.72f,0.055f),SealedColor,Quaternion.Euler(0f,0f,45f)); CreatePrimitive(PrimitiveType.Cube,"Beacon Face",root.transform,new Vector3(0f,0f,0.036f),new Vector3(0.57f,0.57f,0.048f),new Color(0.025f,0.1f,0.105f),Quaternion.Euler(0f,0f,45f)); CreateBeaconStroke(root.transform,new Vector2(-0.23f,-0.02f),new Vector2(-0.055f,-0.19f)); CreateBeaconStroke(root.transform,new Vector2(-0.055f,-0.19f),new Vector2(0.29f,0.2f)); root.SetActive(false); return root; }
 /// <summary>
 /// Lays a bar in the local XY plane from start to end. For (-0.055,-0.19)→(0.29,0.2), delta is
 /// (0.345,0.39), which gives a length of about 0.52 and a tilt of about 48.5° from Atan2.
 /// </summary>
 private static void CreateBeaconStroke(Transform parent, Vector2 start, Vector2 end) { Vector2 delta=end-start; CreatePrimitive(PrimitiveType.Cube,"Beacon Check Stroke",parent,new Vector3((start.x+end.x)*0.5f,(start.y+end.y)*0.5f,0.075f),new Vector3(delta.magnitude,0.105f,0.058f),Color.white,Quaternion.Euler(0f,0f,Mathf.Atan2(delta.y,delta.x)*Mathf.Rad2Deg)); }
 /// <summary>
 /// Resetting rotation stops the engaged spin at its last angle. Restyling runs after Complete is
 /// true, so the ring and pillar take the sealed colour and idle size.
 /// </summary>
 private void ShowSealedPresentation(SealNode node) { node.Root.transform.rotation=Quaternion.identity; node.Pillar.SetActive(false); node.CompletedMarker.SetActive(true); bool legacyCompletedPresentation=false; legacyCompletedPresentation=developmentLegacySealCompletion; node.CompletedBeacon.SetActive(!legacyCompletedPresentation); ApplySealRangePresentation(node); foreach(GameObject cap in node.ProgressSegments) ApplyObjectiveSurface(cap.GetComponent<Renderer>(),SealedColor); }
 /// <summary>
 /// Legacy style uses the raw tint. Otherwise the tint is lerped from black: 45% when sealed, full
 /// when engaged and 55% when idle. An idle unsealed ring becomes (0.165, 0.396, 0.55).
 /// </summary>
 private Color SealRangeColor(SealNode node){ Color color=node.Complete ? SealedColor : UnsealedColor; if(developmentLegacySealStyle) return color; return Color.Lerp(Color.black,color,node.Complete?0.45f:node.Engaged?1f:0.55f); }
 /// <summary>
 /// Engaged unsealed segments are drawn larger. The non-legacy yaw adds 90°, turning each segment's
 /// long axis from radial to tangential. The pillar rises to 0.72 when engaged or in legacy style
 /// and otherwise sits at 0.42. The rune mesh is scaled (1, 2×height, 1), while the legacy cylinder
 /// uses y = height, because Unity's cylinder primitive is 2 units tall.
 /// </summary>
 private void ApplySealRangePresentation(SealNode node){ bool legacyRangePresentation=false; legacyRangePresentation=developmentLegacySealStyle; Vector3 scale=legacyRangePresentation?new Vector3(0.34f,0.035f,0.08f):(node.Engaged&&!node.Complete?new Vector3(0.30f,0.025f,0.09f):new Vector3(0.24f,0.018f,0.06f)); for(int index=0;index<node.RangeSegments.Count;index++){ GameObject cap=node.RangeSegments[index]; cap.transform.localScale=scale; cap.transform.localRotation=Quaternion.Euler(0f,(legacyRangePresentation?0:90)-index*360f/node.RangeSegments.Count,0f); ApplyObjectiveSurface(cap.GetComponent<Renderer>(),SealRangeColor(node)); } float height=legacyRangePresentation||node.Engaged?0.72f:0.42f; node.Pillar.transform.localPosition=Vector3.up*height; bool legacyRunePresentation=false; legacyRunePresentation=developmentLegacySealRune; node.PillarMesh.sharedMesh=legacyRunePresentation?node.OriginalPillarMesh:SealRuneGeometry.Rune; node.Pillar.transform.localScale=legacyRunePresentation?new Vector3(0.12f,height,0.12f):new Vector3(1f,height*2f,1f); ApplyObjectiveSurface(node.Pillar.GetComponent<Renderer>(),SealRangeColor(node)); }
        /// <summary>
        /// The zone sits at (0,0,6.5) with a 24-segment ring of radius 2.65. Both charge and heal
        /// pulse restart at zero.
        /// </summary>
        private void BuildMoonwellObjective() { moonwellCharge = 0f; moonwellHealPulse = 0f; moonwellZone = new GameObject("Moonwell Attunement Zone"); moonwellZone.transform.position = new Vector3(0f, 0f, 6.5f); for (int i = 0; i < 24; i++) CreateSegment(moonwellZone.transform, i, 24, 2.65f, new Color(0.22f,0.9f,0.68f), false); Status = "STAND IN THE MOONWELL  //  CHARGE 0%"; }
        /// <summary>
        /// One hero charges at 0.17/s, about 5.9 s to full, and each extra hero up to two adds
        /// 0.035/s. An empty zone drains at 0.035/s. Detection uses 2.75, slightly beyond the drawn
        /// 2.65 ring. The pulse starts at 0, so the first heal fires on the first occupied frame
        /// and then every 1.25 s while occupied.
        /// </summary>
        private void UpdateMoonwell(){ int heroCount=game.CountPartyMembersInRadius(moonwellZone.transform.position,2.75f); bool occupied=heroCount>0; moonwellCharge=Mathf.MoveTowards(moonwellCharge,occupied?1f:0f,Time.deltaTime*(occupied?0.17f+Mathf.Min(2,heroCount-1)*0.035f:0.035f)); Progress=moonwellCharge; moonwellZone.transform.Rotate(0f,18f*Time.deltaTime,0f); Status=$"STAND IN THE MOONWELL  //  CHARGE {moonwellCharge*100f:0}%"+(occupied?"  //  RESTORING":string.Empty); if(occupied){ moonwellHealPulse-=Time.deltaTime; if(moonwellHealPulse<=0f){ moonwellHealPulse=1.25f; game.RestorePartyInRadius(moonwellZone.transform.position,2.75f,0.025f); CombatVfx.Ring(moonwellZone.transform.position,new Color(0.28f,1f,0.72f),2.65f,0.3f,0f); } } if(moonwellCharge>=1f) CompleteObjective(); }
        /// <summary>
        /// The bonus timer runs whether or not anyone is sealing. Once CompleteObjective has
        /// written the vault status, it is not overwritten.
        /// </summary>
        private void UpdateTimedVault(){ if(vaultBonusAvailable){ vaultRemaining=Mathf.Max(0f,vaultRemaining-Time.deltaTime); if(vaultRemaining<=0f) vaultBonusAvailable=false; } UpdateSeals(); if(!IsComplete) Status = vaultBonusAvailable ? $"SEAL 3 LOCKS  //  BONUS {vaultRemaining:0.0}s" : "SEAL 3 LOCKS  //  TIME BONUS LOST"; }
        /// <summary>
        /// The ward holds for 16 s starting at 100 integrity, with a ring of radius 2.75.
        /// </summary>
        private void BuildDefenseObjective() { defenseRemaining = DefenseDuration; defenseIntegrity = 100f; trialReinforcementStage=0; defenseCore = new GameObject("Aegis Ward Objective"); var objectiveCore = CreatePrimitive(PrimitiveType.Sphere,"Ward Core",defenseCore.transform,Vector3.up*0.8f,Vector3.one*0.72f,new Color(0.22f,0.88f,1f)); for(int i=0;i<20;i++) CreateSegment(defenseCore.transform,i,20,2.75f,new Color(0.2f,0.68f,1f),false); defenseBeacon = BuildDefenseBeacon(defenseCore.transform); defenseBeacon.SetActive(!developmentLegacyWardBeacon); objectiveCore.transform.localRotation=Quaternion.Euler(0f,0f,18f); Status = $"WARD 100%  //  HOLD {defenseRemaining:0.0}s"; }
 /// <summary>
 /// Draws a closed five-point shield outline. The (i+1) % length wrap joins the last point back to
 /// the first. A white bar forms the heart.
 /// </summary>
 private static GameObject BuildDefenseBeacon(Transform parent) { var root=new GameObject("Aegis Ward Beacon"); root.transform.SetParent(parent,false); root.transform.localPosition=new Vector3(1.35f,1.75f,0f); Vector2[] points={new(-0.29f,0.29f),new(0.29f,0.29f),new(0.29f,-0.08f),new(0f,-0.38f),new(-0.29f,-0.08f)}; for(int i=0;i<points.Length;i++){ Vector2 start=points[i],end=points[(i+1)%points.Length],delta=end-start; CreatePrimitive(PrimitiveType.Cube,"Ward Beacon Edge",root.transform,new Vector3((start.x+end.x)*0.5f,(start.y+end.y)*0.5f,0f),new Vector3(delta.magnitude,0.072f,0.055f),new Color(0.25f,0.95f,1f),Quaternion.Euler(0f,0f,Mathf.Atan2(delta.y,delta.x)*Mathf.Rad2Deg)); } CreatePrimitive(PrimitiveType.Cube,"Ward Beacon Heart",root.transform,new Vector3(0f,-0.01f,-0.012f),new Vector3(0.12f,0.26f,0.065f),Color.white); return root; }
        /// <summary>
        /// In Elite rooms the trial reinforcements spawn once each after 5 s and 10 s have elapsed,
        /// when 11 s and 6 s remain. Every living enemy within 2.8 of the core drains 1.15
        /// integrity per second, scaled by ObjectivePressure. Two contacts at pressure 1 cost 2.3
        /// per second. Progress depends only on time. Failure is checked first, so a frame that
        /// reaches both zero integrity and zero time fails.
        /// </summary>
        private void UpdateDefense(){ defenseRemaining=Mathf.Max(0f,defenseRemaining-Time.deltaTime); int contacts=0; if(game.CurrentRoom.Type==ExpeditionRoomType.Elite && trialReinforcementStage==0 && defenseRemaining<=DefenseDuration-5f){trialReinforcementStage=1;game.SpawnTrialReinforcements(1);} if(game.CurrentRoom.Type==ExpeditionRoomType.Elite && trialReinforcementStage==1 && defenseRemaining<=DefenseDuration-10f){trialReinforcementStage=2;game.SpawnTrialReinforcements(2);} foreach(EnemyAgent enemy in game.Enemies) if(enemy!=null && !enemy.IsDying && Vector3.Distance(enemy.transform.position,defenseCore.transform.position)<=2.8f) contacts++; if(contacts>0) defenseIntegrity=Mathf.Max(0f,defenseIntegrity-contacts*1.15f*game.Difficulty.ObjectivePressure*Time.deltaTime); Progress=1f-defenseRemaining/DefenseDuration; Status=$"WARD {defenseIntegrity:0}%  //  HOLD {defenseRemaining:0.0}s"+(contacts>0?$"  //  BREACH ×{contacts}":string.Empty); AnimateDefenseCore(contacts>0); if(defenseIntegrity<=0f) game.ObjectiveFailed("AEGIS WARD DESTROYED"); else if(defenseRemaining<=0f){ CombatVfx.Ring(defenseCore.transform.position,new Color(0.25f,1f,0.68f),4f,0.4f,0f); CompleteObjective(); } }
 /// <summary>
 /// The scale pulses between 0.86 and 1.02, faster when enemies are in contact. It is applied to
 /// the objective root, so the ring pulses along with the core.
 /// </summary>
 private void AnimateDefenseCore(bool underAttack) { float pulse = 0.94f + Mathf.Sin(Time.time * (underAttack?10f:4f)) * 0.08f; defenseCore.transform.localScale=Vector3.one*pulse; defenseCore.transform.Rotate(0f,30f*Time.deltaTime,0f); }
        /// <summary>
        /// Reports a rupture only on the host during its windup, and only while a phase-2+ boss is
        /// alive. The sequence equals bossHazardStep, which was already incremented when the
        /// rupture was scheduled, so the first rupture reports 1.
        /// </summary>
        public bool TryGetBossFloorHazard(out Vector3 center, out float radius, out int sequence) { center=default; radius=0f; sequence=0; if(game==null || game.NetworkReplicaActive || Type!=EncounterObjectiveType.HuntBoss || IsComplete || bossFloorWarning==null) return false; foreach(EnemyAgent enemy in game.Enemies) if(enemy!=null && enemy.IsBoss && !enemy.IsDying && enemy.BossPhase>=2){ center=bossHazardCenter; radius=bossHazardRadius; sequence=bossHazardStep; return true; } return false; }
        /// <summary>
        /// Counters written only by the development impact observers below.
        /// </summary>
        public int DevelopmentRescueFloorImpacts { get; private set; }
        public int DevelopmentRescueFloorHits { get; private set; }
        public int DevelopmentEvadedRescueFloorImpacts { get; private set; }
        public int DevelopmentEvadedRescueFloorHits { get; private set; }
        public int DevelopmentRescueFloorPrismImpacts { get; private set; }
        public int DevelopmentRescueFloorPrismHits { get; private set; }
        public int DevelopmentPlayerSweepFloorImpacts { get; private set; }
        public int DevelopmentPlayerSweepFloorHits { get; private set; }
        /// <summary>
        /// Allowed only before the first rupture, with no warning active and under the player-sweep
        /// argument. release false parks the cooldown at infinity; true sets it to zero so the next
        /// phase-2+ frame schedules a rupture.
        /// </summary>
        public bool DevelopmentPreparePlayerSweepFloor(bool release) {
            if (!DevelopmentStorageScope.ManualPlayReview || game==null || game.NetworkReplicaActive || !System.Array.Exists(System.Environment.GetCommandLineArgs(), argument => argument=="-ascentBossSweepPlayerFloorSmoke") || Type!=EncounterObjectiveType.HuntBoss || IsComplete || bossFloorWarning!=null || bossHazardStep!=0) return false;
            bossHazardCooldown = release ? 0f : float.PositiveInfinity;
            Debug.Log($"[PlayerSweepFloorPreparation] frame={Time.frameCount} release={release} sequence={bossHazardStep} " + "stagedCooldown=True originalFloorGeometry=True liveWindupAndDamage=True rawClockComparison=False");
            return true;
        }
        /// <summary>
        /// Called just before and just after damage. Only the pre-damage call counts impacts and
        /// hits. A hit uses horizontal distance to the centre.
        /// </summary>
        private void DevelopmentObservePlayerSweepFloorImpact(bool afterDamage) {
            if (!DevelopmentStorageScope.ManualPlayReview || game?.Player == null || !System.Array.Exists(System.Environment.GetCommandLineArgs(), argument => argument=="-ascentBossSweepPlayerFloorSmoke")) return;
            PlayerHero player=game.Player; Vector3 offset=player.transform.position-bossHazardCenter; offset.y=0f; bool hit=offset.magnitude<=bossHazardRadius;
            if (!afterDamage) { DevelopmentPlayerSweepFloorImpacts++; if(hit) DevelopmentPlayerSweepFloorHits++; }
            Debug.Log($"[PlayerSweepFloorImpact] frame={Time.frameCount} actor={player.GetInstanceID()} sequence={bossHazardStep} " + $"position={player.transform.position:R} center={bossHazardCenter:R} radius={bossHazardRadius:R} distance={offset.magnitude:R} " + $"hit={hit} health={player.Health:R} downed={player.IsDowned} afterDamage={afterDamage} readOnly=True");
        }
        /// <summary>
        /// Requires the sweep-timing, floor-accounting and after-prism arguments, and no
        /// rescue-floor impact yet. It stages the cooldown the same way as the player preparation.
        /// </summary>
        public bool DevelopmentPrepareRescueFloorAfterPrism(bool release) {
            string[] arguments=System.Environment.GetCommandLineArgs();
            if(!DevelopmentStorageScope.ManualPlayReview || game==null || game.NetworkReplicaActive || Type!=EncounterObjectiveType.HuntBoss || IsComplete || bossFloorWarning!=null || System.Array.IndexOf(arguments,"-ascentBossSweepRescueTimedSmoke")<0 || System.Array.IndexOf(arguments,"-ascentBossRescueFloorAccounting")<0 || System.Array.IndexOf(arguments,"-ascentBossRescueFloorAfterPrism")<0 || bossHazardStep!=0 || DevelopmentRescueFloorImpacts!=0) return false;
            bossHazardCooldown=release?0f:float.PositiveInfinity;
            Debug.Log($"[BossRescueFloorTimingPreparation] frame={Time.frameCount} release={release} sequence={bossHazardStep} " + "stagedCooldown=True originalGeometry=True liveWindupAndDamage=True rawClockComparison=False");
            return true;
        }
        /// <summary>
        /// Measures the role-Bram companion before damage using 3D distance. An impact also counts
        /// as a prism impact when the first live boss with a prism safety position is warning a
        /// BossPrismSweep. An impact is "evaded" when the ally's last recorded rescue-floor
        /// sequence equals the current step.
        /// </summary>
        private void ObserveRescueFloorImpact(){
            string[] arguments=System.Environment.GetCommandLineArgs();
            bool sweepTiming=System.Array.IndexOf(arguments,"-ascentBossSweepRescueTimedSmoke")>=0;
            bool rescueTiming=System.Array.IndexOf(arguments,"-ascentBossRescueTimedSmoke")>=0 && System.Array.IndexOf(arguments,"-ascentBossRescueFloorAccounting")>=0;
            if(!DevelopmentStorageScope.ManualPlayReview || (!sweepTiming&&!rescueTiming))return;
            CoopCompanion ally=game.Companions.Find(candidate=>candidate!=null && candidate.Role.Id==HeroRoleId.Bram); if(ally==null || ally.IsDowned)return;
            float distance=Vector3.Distance(bossHazardCenter,ally.transform.position); var action=NetworkEnemyAction.None; Vector3 prismTarget=Vector3.zero; float prismTargetClearance=float.PositiveInfinity;
            foreach(EnemyAgent enemy in game.Enemies) if(enemy!=null && enemy.IsBoss && !enemy.IsDying && enemy.TryGetPrismSafetyPosition(ally.Role.Id,out prismTarget)) { action=enemy.CurrentWarningAction; prismTargetClearance=Vector3.Distance(prismTarget,bossHazardCenter); break; }
            bool hit=distance<=bossHazardRadius; if(action==NetworkEnemyAction.BossPrismSweep){DevelopmentRescueFloorPrismImpacts++; if(hit)DevelopmentRescueFloorPrismHits++;}
            DevelopmentRescueFloorImpacts++; if(hit) DevelopmentRescueFloorHits++; DevelopmentRescueFloorClearance=Mathf.Min(DevelopmentRescueFloorClearance,distance-bossHazardRadius);
            bool matchedEscape=ally.DevelopmentLastRescueFloorSequence==bossHazardStep; if(matchedEscape){DevelopmentEvadedRescueFloorImpacts++; if(hit)DevelopmentEvadedRescueFloorHits++; DevelopmentEvadedRescueFloorClearance=Mathf.Min(DevelopmentEvadedRescueFloorClearance,distance-bossHazardRadius);}
            Debug.Log($"[BossRescueFloorImpact] frame={Time.frameCount} actor={ally.GetInstanceID()} sequence={bossHazardStep} " + $"position={ally.transform.position:R} center={bossHazardCenter:R} radius={bossHazardRadius:R} distance={distance:R} " + $"hit={hit} minClearance={DevelopmentRescueFloorClearance:R} matchedEscape={matchedEscape} matchedImpacts={DevelopmentEvadedRescueFloorImpacts} channel={ally.IsRescuingPlayer} " + $"health={ally.Health:R} guarding={ally.IsGuarding} partyShielded={ally.IsPartyShielded} readOnly=True beforeDamage=True");
            Debug.Log($"[BossRescueOverlapImpact] frame={Time.frameCount} actor={ally.GetInstanceID()} sequence={bossHazardStep} " + $"prismAction={action} originalPrismTarget={prismTarget:R} targetFloorDistance={prismTargetClearance:R} " + $"radius={bossHazardRadius:R} actualPosition={ally.transform.position:R} actualHit={hit} " + $"prismImpacts={DevelopmentRescueFloorPrismImpacts} prismHits={DevelopmentRescueFloorPrismHits} readOnly=True beforeDamage=True");
        }
        /// <summary>
        /// Same staging as the after-prism preparation, but gated on the overlap argument.
        /// </summary>
        public bool DevelopmentPrepareRescueFloorOverlap(bool release){
            string[] arguments=System.Environment.GetCommandLineArgs();
            if(!DevelopmentStorageScope.ManualPlayReview || game==null || game.NetworkReplicaActive || Type!=EncounterObjectiveType.HuntBoss || IsComplete || bossFloorWarning!=null || System.Array.IndexOf(arguments,"-ascentBossSweepRescueTimedSmoke")<0 || System.Array.IndexOf(arguments,"-ascentBossRescueFloorOverlap")<0 || bossHazardStep!=0 || DevelopmentRescueFloorImpacts!=0) return false;
            bossHazardCooldown=release?0f:float.PositiveInfinity;
            Debug.Log($"[BossRescueOverlapPreparation] frame={Time.frameCount} release={release} sequence={bossHazardStep} " + "stagedCooldown=True stagedBossPosition=True originalFloorGeometry=True liveWindupAndDamage=True rawClockComparison=False"); return true;
        }
        private void UpdateBossFloorHazard()
        {
            // Only the first living boss in the enemy list drives the hazard.
            EnemyAgent boss = null;
            foreach (EnemyAgent enemy in game.Enemies) if (enemy != null && enemy.IsBoss && !enemy.IsDying) { boss = enemy; break; }
            if (boss == null) return;
            // Refreshes the hunt status with the boss's name only when no warning text is showing.
            if (bossFloorWarning == null) Status = "TRACK AND DEFEAT THE " + boss.DisplayName;
            // Below phase 2 the cooldown does not tick, so the first rupture arrives 3.8 s after
            // phase 2 begins.
            if (boss.BossPhase < 2) return;
            // The warning fills over a 0.9 s windup. On expiry, the observers run, the telegraph
            // is released and the party in radius takes damage: 16 in phase 3, otherwise 11, times
            // EnemyPower. The next cooldown is 2.7 s in phase 3, else 4.1 s. Each new centre is
            // placed at step × 137° plus seed % 360. For step 0 and seed 400 that is 40°, so
            // (2.91, 0, 2.44) at phase-2 distance 3.8, with radius 2.25.
            if (bossFloorWarning != null) { bossHazardWindup -= Time.deltaTime; bossFloorWarning.SetProgress(1f - bossHazardWindup / 0.9f); Status = $"FLOOR RUPTURE  //  EVADE {Mathf.Max(0f,bossHazardWindup):0.0}s"; if (bossHazardWindup > 0f) return; ObserveRescueFloorImpact(); DevelopmentObservePlayerSweepFloorImpact(false); bossFloorWarning.Release(); bossFloorWarning = null; game.DamagePartyInRadius(bossHazardCenter,bossHazardRadius,(boss.BossPhase == 3 ? DefenseDuration : 11f) * game.Difficulty.EnemyPower); DevelopmentObservePlayerSweepFloorImpact(true); CombatVfx.Burst(bossHazardCenter,boss.BossPhaseColor,8,2.5f,0.22f,0f); bossHazardCooldown = boss.BossPhase == 3 ? 2.7f : 4.1f; Status="TRACK AND DEFEAT THE "+boss.DisplayName; return; } bossHazardCooldown -= Time.deltaTime; if (bossHazardCooldown > 0f) return; float angle=(bossHazardStep++ * 137f + game.RunSeed % 360) * Mathf.Deg2Rad; float distance=boss.BossPhase==3?4.6f:3.8f; bossHazardCenter=new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle))*distance; bossHazardRadius=boss.BossPhase==3?2.7f:2.25f; bossHazardWindup=0.9f; bossFloorWarning=EnemyAttackTelegraph.ShowCircle(bossHazardCenter,bossHazardRadius,boss.BossPhaseColor,"[AREA ○]",5); Status=$"FLOOR RUPTURE  //  EVADE {Mathf.Max(0f,bossHazardWindup):0.0}s";
        }
        /// <summary>
        /// Any boss defeat completes the hunt; the floor hazard stops because Update skips once
        /// IsComplete is set.
        /// </summary>
        public void OnEnemyDefeated(EnemyAgent enemy) { if (Type == EncounterObjectiveType.HuntBoss && enemy != null && enemy.IsBoss) CompleteObjective(); }
        /// <summary>
        /// Runs only once the objective is complete and every enemy is gone. From wave 5 on, the
        /// status announces the expedition end instead of the next route.
        /// </summary>
        public void ShowRoomClearStatus(bool routeReady = false) { if (!IsComplete || game == null || game.Enemies.Count != 0) return; if (game.Wave >= 5) Status = "EXPEDITION CLEAR // PREPARING RESULTS"; else { string bonus = Type == EncounterObjectiveType.TimedVault ? (vaultBonusAwarded ? " // BONUS EARNED" : " // NO TIME BONUS") : string.Empty; Status = "ROOM CLEAR" + bonus + (routeReady ? " // CHOOSE NEXT ROUTE" : " // PREPARING NEXT ROUTE"); } }
        /// <summary>
        /// Guarded so a repeated call does nothing. The 20-point vault bonus is awarded at most
        /// once, and only if the timer had not run out.
        /// </summary>
        private void CompleteObjective() { if (IsComplete) return; IsComplete = true; Progress = 1f; if (Type == EncounterObjectiveType.TimedVault && vaultBonusAvailable && !vaultBonusAwarded) { vaultBonusAwarded = true; game?.AwardObjectiveBonus(20,"VAULT QUICK SEAL"); } Status = Type == EncounterObjectiveType.TimedVault ? vaultBonusAwarded ? "VAULT UNLOCKED // BONUS EARNED // CLEAR HOSTILES" : "VAULT UNLOCKED // NO TIME BONUS // CLEAR HOSTILES" : Type == EncounterObjectiveType.SealRifts ? "ALL RIFTS SEALED // CLEAR REMAINING HOSTILES" : "OBJECTIVE COMPLETE // CLEAR REMAINING HOSTILES"; game?.NotifyObjectiveCompleted(); }
        /// <summary>
        /// These completion shortcuts run only when their development scope flags (and, for room
        /// input, one of the listed arguments) are set.
        /// </summary>
        public void DevelopmentCompleteRunLoopObjective() { if (DevelopmentStorageScope.RunLoopValidation) CompleteObjective(); }
        public void DevelopmentCompleteRoomInputObjective() { if (DevelopmentStorageScope.MainCombatValidation && DevelopmentStorageScope.InMemoryValidation && System.Array.Exists(System.Environment.GetCommandLineArgs(),argument=>argument is "-ascentMainRoomInputSmoke" or "-ascentMainBlessingUiSmoke" or "-ascentMainRoleSwitchSmoke" or "-ascentMainRoleResumeSmoke")) CompleteObjective(); }
        public void DevelopmentCompleteMenuObjective() { if (DevelopmentStorageScope.PauseQuitValidation && DevelopmentStorageScope.InMemoryValidation) CompleteObjective(); }
        public void DevelopmentCompleteDiskObjective() { if (DevelopmentStorageScope.CheckpointDiskValidation) CompleteObjective(); }
        /// <summary>
        /// Spreads count segments evenly around a ring. With count 16 and index 4 the angle is 90°,
        /// so the segment sits at (0, 0.055, radius). A yaw of −angle points the segment's local x
        /// axis along the radial direction.
        /// </summary>
        private GameObject CreateSegment(Transform parent,int index,int count,float radius,Color color,bool progress){ float angle=index*Mathf.PI*2f/count; return CreatePrimitive(PrimitiveType.Cube,progress?"Seal Progress":"Objective Range",parent,new Vector3(Mathf.Cos(angle)*radius,0.055f,Mathf.Sin(angle)*radius),progress?new Vector3(0.3f,0.055f,0.11f):new Vector3(0.34f,0.035f,0.08f),color,Quaternion.Euler(0f,-angle*Mathf.Rad2Deg,0f)); }
 /// <summary>
 /// The collider is removed so objective visuals never block or push actors. Rotation defaults to
 /// identity when none is given.
 /// </summary>
 private static GameObject CreatePrimitive(PrimitiveType primitive,string objectName,Transform parent,Vector3 position,Vector3 scale,Color color,Quaternion? rotation=null){ var obj=GameObject.CreatePrimitive(primitive); obj.name=objectName; obj.transform.SetParent(parent,false); obj.transform.localPosition=position; obj.transform.localScale=scale; obj.transform.localRotation=rotation ?? Quaternion.identity; Collider collider=obj.GetComponent<Collider>(); if(collider!=null) Destroy(collider); ApplyObjectiveSurface(obj.GetComponent<Renderer>(),color); return obj; }
 /// <summary>
 /// The tint is always applied. Shadow and material tweaks are skipped on mobile, which is why the
 /// presentation check only inspects them off mobile. renderer.material gives each renderer its own
 /// material copy, so these settings do not leak to shared materials.
 /// </summary>
 private static void ApplyObjectiveSurface(Renderer renderer, Color color) { RuntimeMaterials.ApplyTint(renderer,color); if(Application.isMobilePlatform) return; renderer.shadowCastingMode=ShadowCastingMode.Off; renderer.receiveShadows=false; Material material=renderer.material; material.SetFloat("_Metallic",0f); material.SetFloat("_Smoothness",0.1f); material.SetFloat("_RimStrength",0f); }
        /// <summary>
        /// Returns to the empty state between rooms. Unlike BeginRoom, it builds nothing.
        /// </summary>
        public void ResetObjective() { ClearVisuals(); Type = EncounterObjectiveType.None; IsComplete = false; Progress = 0f; Status = string.Empty; }
        /// <summary>
        /// Also clears the reinforcement state and releases any live rupture telegraph. Vault and
        /// boss step fields are left as they are and are set again by BeginRoom.
        /// </summary>
        private void ClearVisuals(){ combatReinforcementStage=0; combatReinforcementRemaining=0f; foreach(SealNode node in seals) if(node.Root!=null) Destroy(node.Root); seals.Clear(); if(defenseCore!=null) Destroy(defenseCore); defenseCore=null; defenseBeacon=null; if(moonwellZone!=null) Destroy(moonwellZone); moonwellZone=null; bossFloorWarning?.Release(); bossFloorWarning=null; }
        /// <summary>
        /// Makes sure the spawned roots and the telegraph do not outlive this component.
        /// </summary>
        private void OnDestroy() => ClearVisuals();
    } }
