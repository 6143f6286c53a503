/*
 * Tracks each hero role's mastery experience, a shared shard vault and purchasable colour
 * palettes, all kept in one lazily loaded static save that is written back through
 * SaveGameRepository after every change. AwardRun banks shards and experience at the end of a run,
 * and TryAcquireOrEquipCosmetic spends shards, with mastery levels gating palettes and blessings.
 * Mobile helpers pass touch controls to the player, keep a 60/120 frame-rate choice, and force
 * native render scale with MSAA, plus a command-line smoke check. The network structs serialize
 * fields in a fixed order and compare by sequence numbers, while NetworkCombatRules derives combat
 * numbers from a role and a packed build.
 */
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using UnityEngine.Audio;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Vector3 = UnityEngine.Vector3;

namespace Bririno.Ascent
{
    /// <summary>
    /// Cost is the shard price deducted on first acquisition; RequiredMastery is compared against
    /// the role's mastery level before buying or equipping.
    /// </summary>
    public sealed class IxdetraCosmeticDefinition
    {
        public IxdetraCosmeticId Id; public string DisplayName, Description; public int Cost, RequiredMastery;
    }

    public static class IxdetraCosmeticCatalog
    {
        /// <summary>
        /// Get indexes this array by the enum's integer value, so entry order must match
        /// IxdetraCosmeticId, and the entry at index 0 is the one every role owns by default
        /// (ownership bit 0).
        /// </summary>
        public static readonly IReadOnlyList<IxdetraCosmeticDefinition> All = new[] {
            New(IxdetraCosmeticId.Origin, "Origin", "IXDETRA 고유 색상", 0, 1),
            New(IxdetraCosmeticId.Radiant, "Radiant", "백금 광휘 팔레트", 120, 2),
            New(IxdetraCosmeticId.Eclipse, "Eclipse", "심연 공명 팔레트", 300, 3)
        };
        /// <summary>
        /// No bounds check: an id outside the array throws rather than returning null.
        /// </summary>
        public static IxdetraCosmeticDefinition Get(IxdetraCosmeticId id) => All[(int)id];
        /// <summary>
        /// Ids without a Korean label fall back to the catalog's DisplayName.
        /// </summary>
        public static string KoreanName(IxdetraCosmeticId id) => id switch { IxdetraCosmeticId.Origin => "기본", IxdetraCosmeticId.Radiant => "광휘", IxdetraCosmeticId.Eclipse => "월식", _ => Get(id).DisplayName };
        /// <summary>
        /// Radiant moves the role accent 58% toward pale gold and Eclipse 62% toward deep violet.
        /// For a pure blue accent, Radiant gives about (0.58, 0.52, 0.74).
        /// </summary>
        public static Color Accent(HeroRoleDefinition role, IxdetraCosmeticId cosmetic) => cosmetic switch { IxdetraCosmeticId.Radiant => Color.Lerp(role.AccentColor, new Color(1f, .9f, .55f), .58f), IxdetraCosmeticId.Eclipse => Color.Lerp(role.AccentColor, new Color(.32f, .08f, .58f), .62f), _ => role.AccentColor };
        /// <summary>
        /// Origin returns the colour untouched; other palettes pull it 30% (Radiant) or 38% toward
        /// the palette accent.
        /// </summary>
        public static Color Tint(Color original, HeroRoleDefinition role, IxdetraCosmeticId cosmetic)
        {
            if (cosmetic == IxdetraCosmeticId.Origin) return original;
            Color palette = Accent(role, cosmetic);
            float amount = cosmetic == IxdetraCosmeticId.Radiant ? .3f : .38f;
            Color tinted = Color.Lerp(original, palette, amount);
            // Color.Lerp blends alpha too, so the original alpha is restored to keep transparent
            // materials transparent.
            tinted.a = original.a;
            return tinted;
        }
        private static IxdetraCosmeticDefinition New(IxdetraCosmeticId id, string name, string description, int cost, int mastery) => new() { Id = id, DisplayName = name, Description = description, Cost = cost, RequiredMastery = mastery };
    }

    /// <summary>
    /// Serialized by JsonUtility through the public fields. ownedCosmeticsMask holds one bit per
    /// catalog index and starts at 1 so the first palette is owned; equippedCosmetic is a catalog
    /// index.
    /// </summary>
    [Serializable] public sealed class RoleMasterySave { public int roleId, experience, runs, clears, equippedCosmetic, ownedCosmeticsMask = 1; }
    /// <summary>
    /// version defaults to the same value as CurrentSaveVersion.
    /// </summary>
    [Serializable] public sealed class MetaProgressionSave { public int bankedShards, version = 3; public RoleMasterySave[] roles = Array.Empty<RoleMasterySave>(); }
    /// <summary>
    /// Before/after snapshot of one run's payout, so a results screen can show the vault and
    /// experience changes and detect a level-up.
    /// </summary>
    public readonly struct MetaProgressionReward
    {
        public readonly int Shards, RunShards, RelicShards, Experience, PreviousExperience, NewExperience, PreviousLevel, NewLevel, PreviousVault, NewVault;
        public bool LeveledUp => NewLevel > PreviousLevel;
        public MetaProgressionReward(int runShards, int relicShards, int experience, int previousExperience, int newExperience, int previousLevel, int newLevel, int previousVault, int newVault)
        {
            // Shards is derived as the run part plus the relic part rather than passed in.
            RunShards = runShards; RelicShards = relicShards; Shards = runShards + relicShards; Experience = experience;
            PreviousExperience = previousExperience; NewExperience = newExperience; PreviousLevel = previousLevel; NewLevel = newLevel; PreviousVault = previousVault; NewVault = newVault;
        }
        /// <summary>
        /// The mastery-unlock segment is appended only when the level increased.
        /// </summary>
        public string Summary => $"원정 +{RunShards}  ·  승천 유물 +{RelicShards}  ·  금고 +{Shards} SHARDS  ·  숙련도 +{Experience} XP" + (LeveledUp ? $"  ·  MASTERY {NewLevel} 해금" : string.Empty);
    }

    /// <summary>
    /// All reads and writes go through one cached save object; EnsureLoaded fills it on first
    /// access and Persist writes it back after each mutation.
    /// </summary>
    public static class MetaProgression
    {
        private static MetaProgressionSave save;
        public const int CurrentSaveVersion = 3;
        /// <summary>
        /// The next access rereads SaveGameRepository.Data and runs normalization again.
        /// </summary>
        internal static void InvalidateCache() => save = null;
        public static int BankedShards { get { EnsureLoaded(); return save.bankedShards; } }
        public static int SaveVersion { get { EnsureLoaded(); return save.version; } }
        /// <summary>
        /// Only a clear pays out, and difficulty is clamped to 0..2, giving 25, 40 or 55 shards.
        /// Difficulties above 2 still pay 55.
        /// </summary>
        public static int GetAscendantRelicReward(ExpeditionDifficultyId difficulty, bool cleared) => cleared ? 25 + Mathf.Clamp((int)difficulty, 0, 2) * 15 : 0;
        /// <summary>
        /// Example: 40 shards, 10 kills, cleared on difficulty 1 gives 40 relic shards, 80
        /// deposited, and 80 + 30 + 60 + 30 = 200 XP. From 0 XP that moves the role from level 1 to
        /// 2. Negative shards count as 0, and experience is floored at 1.
        /// </summary>
        public static MetaProgressionReward AwardRun(HeroRoleId role, int shards, int kills, bool cleared, ExpeditionDifficultyId difficulty)
        {
            EnsureLoaded(); RoleMasterySave r = GetRole(role);
            int before = r.experience, beforeLevel = LevelForExperience(before), beforeVault = save.bankedShards;
            int runShards = Mathf.Max(0, shards), relicShards = GetAscendantRelicReward(difficulty, cleared), depositedShards = runShards + relicShards;
            int xp = Mathf.Max(1, depositedShards + kills * 3 + (cleared ? 60 + (int)difficulty * 30 : 0));
            // All counters are updated before the single Persist, so the save never holds a
            // half-applied reward.
            save.bankedShards += depositedShards; r.experience += xp; r.runs++; if (cleared) r.clears++; Persist();
            return new MetaProgressionReward(runShards, relicShards, xp, before, r.experience, beforeLevel, LevelForExperience(r.experience), beforeVault, save.bankedShards);
        }
        /// <summary>
        /// These getters load lazily through GetRole; an unknown role id reads the first role's
        /// record.
        /// </summary>
        public static int GetRoleLevel(HeroRoleId role) => LevelForExperience(GetRole(role).experience);
        public static int GetRoleExperience(HeroRoleId role) => GetRole(role).experience;
        public static int GetRoleRuns(HeroRoleId role) => GetRole(role).runs;
        /// <summary>
        /// Returns the fraction between the current level's threshold and the next. For 200 XP:
        /// level 2, floor 120, next 300, so (200-120)/180 ≈ 0.44. At 900 XP or more (max level) it
        /// returns 1.
        /// </summary>
        public static float GetMasteryProgress(int experience)
        {
            int level = LevelForExperience(Mathf.Max(0, experience));
            if (level >= LevelThresholds.Length) return 1f;
            int floor = LevelThresholds[Mathf.Max(0, level - 1)], next = LevelThresholds[level];
            return Mathf.InverseLerp(floor, next, experience);
        }
        /// <summary>
        /// Level 3 is reached at 300 XP.
        /// </summary>
        public static bool HasMasteryAura(HeroRoleId role) => GetRoleLevel(role) >= 3;
        public static IxdetraCosmeticId GetEquippedCosmetic(HeroRoleId role) => (IxdetraCosmeticId)GetRole(role).equippedCosmetic;
        /// <summary>
        /// Tests the bit at the cosmetic's enum value in the role's ownership mask.
        /// </summary>
        public static bool OwnsCosmetic(HeroRoleId role, IxdetraCosmeticId cosmetic) => (GetRole(role).ownedCosmeticsMask & (1 << (int)cosmetic)) != 0;
        /// <summary>
        /// Checks mastery first, then ownership and price. Any failure returns before changing or
        /// saving anything. Buying deducts the cost, sets the ownership bit and equips; an owned
        /// palette is just equipped. Example: a 300-shard palette with 250 banked reports 50 short.
        /// </summary>
        public static bool TryAcquireOrEquipCosmetic(HeroRoleId role, IxdetraCosmeticId cosmetic, out string message)
        {
            EnsureLoaded(); RoleMasterySave r = GetRole(role); IxdetraCosmeticDefinition definition = IxdetraCosmeticCatalog.Get(cosmetic);
            if (GetRoleLevel(role) < definition.RequiredMastery) { message = $"숙련 {definition.RequiredMastery} 필요"; return false; }
            if (!OwnsCosmetic(role, cosmetic)) { if (save.bankedShards < definition.Cost) { message = $"파편 {definition.Cost - save.bankedShards} 부족"; return false; } save.bankedShards -= definition.Cost; r.ownedCosmeticsMask |= 1 << (int)cosmetic; message = IxdetraCosmeticCatalog.KoreanName(cosmetic) + " 해금 및 장착"; }
            else message = IxdetraCosmeticCatalog.KoreanName(cosmetic) + " 장착";
            r.equippedCosmetic = (int)cosmetic; Persist(); return true;
        }
        /// <summary>
        /// A null or role-incompatible blessing is never unlocked. Epic needs level 3 (300 XP),
        /// Rare level 2 (120 XP); any other rarity needs level 1, which every role has.
        /// </summary>
        public static bool IsBlessingUnlocked(BlessingDefinition blessing, HeroRoleId activeRole)
        {
            if (blessing == null || !blessing.IsCompatible(activeRole)) return false;
            int required = blessing.Rarity switch { BlessingRarity.Epic => 3, BlessingRarity.Rare => 2, _ => 1 };
            return GetRoleLevel(activeRole) >= required;
        }
        /// <summary>
        /// Builds a two-line label. The first line gives the level and progress toward the next
        /// threshold, or the max marker; the second names the next unlock from the same level gates
        /// as the blessing rules.
        /// </summary>
        public static string RoleSummary(HeroRoleId role)
        {
            RoleMasterySave r = GetRole(role); int level = LevelForExperience(r.experience);
            string nextLevel = level >= LevelThresholds.Length ? "최대" : $"{r.experience}/{LevelThresholds[level]} 경험치";
            string benefit = level < 2 ? "다음: 희귀 축복" : level < 3 ? "다음: 영웅 축복·오라" : level < 5 ? "오라 해금" : "최대 숙련";
            return $"숙련 {level}  ·  {nextLevel}\n{benefit}";
        }
        /// <summary>
        /// Index i is the experience needed for level i+1, so levels run 1 to 5 and the array
        /// length is the maximum level.
        /// </summary>
        private static readonly int[] LevelThresholds = { 0, 120, 300, 560, 900 };
        /// <summary>
        /// Keeps the highest threshold reached: 560 XP passes 120, 300 and 560, giving level 4;
        /// anything below 120 stays level 1.
        /// </summary>
        private static int LevelForExperience(int experience) { int level = 1; for (int index = 1; index < LevelThresholds.Length; index++) if (experience >= LevelThresholds[index]) level = index + 1; return level; }
        /// <summary>
        /// Linear search by roleId. After normalization there is one entry per catalog role, so the
        /// fallback to roles[0] only serves ids outside the catalog.
        /// </summary>
        private static RoleMasterySave GetRole(HeroRoleId role) { EnsureLoaded(); foreach (RoleMasterySave entry in save.roles) if (entry.roleId == (int)role) return entry; return save.roles[0]; }
        /// <summary>
        /// A missing progression block starts a fresh save. Normalization runs on every first load,
        /// not only for old versions.
        /// </summary>
        private static void EnsureLoaded() { if (save != null) return; save = SaveGameRepository.Data.progression ?? new MetaProgressionSave(); MigrateAndNormalize(); }
        /// <summary>
        /// Rebuilds roles with exactly one entry per HeroRoleCatalog index, and the first matching
        /// non-null entry wins. Duplicates and out-of-range roleIds are dropped and missing roles
        /// are created empty. Experience and runs are floored at 0, clears clamped to 0..runs, bit
        /// 0 forced owned, and an out-of-range or unowned equipped palette reset to 0.
        /// </summary>
        private static void MigrateAndNormalize()
        {
            string before = JsonUtility.ToJson(save); RoleMasterySave[] normalized = new RoleMasterySave[HeroRoleCatalog.All.Count];
            for (int role = 0; role < normalized.Length; role++)
            {
                RoleMasterySave entry = null; if (save.roles != null) foreach (RoleMasterySave existing in save.roles) if (existing != null && existing.roleId == role) { entry = existing; break; }
                normalized[role] = entry ?? new RoleMasterySave { roleId = role };
                normalized[role].experience = Mathf.Max(0, normalized[role].experience); normalized[role].runs = Mathf.Max(0, normalized[role].runs); normalized[role].clears = Mathf.Clamp(normalized[role].clears, 0, normalized[role].runs);
                normalized[role].ownedCosmeticsMask |= 1;
                if (normalized[role].equippedCosmetic < 0 || normalized[role].equippedCosmetic >= IxdetraCosmeticCatalog.All.Count || (normalized[role].ownedCosmeticsMask & (1 << normalized[role].equippedCosmetic)) == 0) normalized[role].equippedCosmetic = 0;
            }
            save.roles = normalized; save.bankedShards = Mathf.Max(0, save.bankedShards); save.version = CurrentSaveVersion;
            // The JSON comparison writes to disk only when normalization changed something, so a
            // clean save is not rewritten on every load.
            if (before != JsonUtility.ToJson(save)) Persist();
        }
        /// <summary>
        /// Puts the cached object back into the shared save data before saving, so changes survive
        /// even if Data.progression was still null.
        /// </summary>
        private static void Persist() { SaveGameRepository.Data.progression = save; SaveGameRepository.Save(); }
    }

    /// <summary>
    /// Relays touch-control events to the assigned PlayerHero. Without one, only Move and
    /// ReviveHeld are recorded and the button actions do nothing.
    /// </summary>
    public class MobileCombatInput : MonoBehaviour
    {
        public PlayerHero Player;
        public Vector2 Move { get; private set; }
        public bool ReviveHeld { get; private set; }
        /// <summary>
        /// Clamps the stick vector to length 1: (1, 1) becomes about (0.71, 0.71), so diagonals are
        /// not faster.
        /// </summary>
        public void SetMove(Vector2 move) { Move = Vector2.ClampMagnitude(move, 1f); if (Player != null) Player.SetVirtualMove(Move); }
        public void Attack() { if (Player != null) Player.QueueVirtualAttack(); }
        public void Dash() { if (Player != null) Player.QueueVirtualDash(); }
        public void Skill() { if (Player != null) Player.QueueVirtualSkill(); }
        public void FocusCommand() { if (Player != null) Player.QueueFocusCommand(); }
        public void RallyCommand() { if (Player != null) Player.QueueRallyCommand(); }
        public void DangerCommand() { if (Player != null) Player.QueueDangerCommand(); }
        public void SetReviveHeld(bool held) { ReviveHeld = held; if (Player != null) Player.SetVirtualReviveHeld(held); }
    }

    /// <summary>
    /// Stores a 60 or 120 frame-rate preference, but uses 120 only on mobile devices whose display
    /// can reach it.
    /// </summary>
    public static class MobileFrameRateSettings
    {
        private const string Key = "ascent.mobile.frameRate";
        public const int Standard = 60, High = 120;
        private static bool initialized;
        private static int preferred;
        /// <summary>
        /// The 119 threshold also accepts panels that report a refresh rate slightly below 120.
        /// </summary>
        public static bool Supported => Application.isMobilePlatform && MaximumRefreshRate >= 119f;
        public static int Preferred { get { EnsureInitialized(); return preferred; } }
        /// <summary>
        /// A stored 120 preference falls back to 60 when the device is not Supported.
        /// </summary>
        public static int Target => Supported && Preferred == High ? High : Standard;
        /// <summary>
        /// Takes the highest refresh rate among the current mode and every listed resolution.
        /// </summary>
        public static float MaximumRefreshRate { get { float maximum = (float)Screen.currentResolution.refreshRateRatio.value; foreach (Resolution resolution in Screen.resolutions) maximum = Mathf.Max(maximum, (float)resolution.refreshRateRatio.value); return maximum; } }
        public static void Toggle() => Set(Preferred == High ? Standard : High);
        /// <summary>
        /// Any value other than 120 is stored as 60. Setting initialized stops a later PlayerPrefs
        /// read from overwriting the new choice, and the change is applied at once.
        /// </summary>
        public static void Set(int frameRate) { preferred = frameRate == High ? High : Standard; initialized = true; SettingsPersistence.SetInt(Key, preferred); Apply(); }
        public static void Apply()
        {
            // Desktop builds keep their own vsync and frame-rate settings.
            if (!Application.isMobilePlatform) return;
            // VSync is frame pacing, not a frame-rate ceiling. A device with a 120 Hz panel can otherwise
            // synchronize a 60 FPS-targeted mobile application to 60 Hz. Keep vsync disabled.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = Target;
        }
        private static void EnsureInitialized()
        {
            if (initialized) return;
            // Any stored value other than 120, including a missing key, becomes 60.
            preferred = PlayerPrefs.GetInt(Key, Standard) == High ? High : Standard;
            initialized = true;
        }
    }

    /// <summary>
    /// On mobile, pins rendering to native resolution with at least 2x MSAA, then records and logs
    /// the resulting state.
    /// </summary>
    public static class MobileGraphicsQuality
    {
        public static Snapshot Current { get; private set; }
        public readonly struct Snapshot
        {
            public readonly int Width, Height, Msaa, TargetFrameRate;
            public readonly float RenderScale, BufferWidthScale, BufferHeightScale;
            public Snapshot(int width, int height, float renderScale, float bufferWidthScale, float bufferHeightScale, int msaa, int targetFrameRate)
            { Width = width; Height = height; RenderScale = renderScale; BufferWidthScale = bufferWidthScale; BufferHeightScale = bufferHeightScale; Msaa = msaa; TargetFrameRate = targetFrameRate; }
            /// <summary>
            /// Orientation-independent: the long side must be at least 1920 and the short side at
            /// least 900. Scales use .999 to absorb float error, MSAA must be at least 2, and the
            /// target must be exactly 60 or 120.
            /// </summary>
            public bool IsNativeHighQuality => Mathf.Max(Width, Height) >= 1920 && Mathf.Min(Width, Height) >= 900 && RenderScale >= .999f && BufferWidthScale >= .999f && BufferHeightScale >= .999f && Msaa >= 2 && (TargetFrameRate == 60 || TargetFrameRate == 120);
        }
        public static void Apply()
        {
            if (!Application.isMobilePlatform) return;
            // Frame rate is applied first so the Capture below records the new targetFrameRate.
            MobileFrameRateSettings.Apply();
            ScalableBufferManager.ResizeBuffers(1f, 1f);
            // Only a URP pipeline is adjusted; existing MSAA above 2 is kept.
            if (GraphicsSettings.currentRenderPipeline is UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset urp) { urp.renderScale = 1f; urp.msaaSampleCount = Mathf.Max(2, urp.msaaSampleCount); }
            QualitySettings.antiAliasing = Mathf.Max(2, QualitySettings.antiAliasing);
            // Current is assigned only on mobile and otherwise keeps its default value.
            Current = Capture();
            Debug.Log($"[MobileGraphics] device={SystemInfo.deviceModel} gpu={SystemInfo.graphicsDeviceName} resolution={Current.Width}x{Current.Height} renderScale={Current.RenderScale:0.00} buffer={Current.BufferWidthScale:0.00}x{Current.BufferHeightScale:0.00} msaa={Current.Msaa} targetFps={Current.TargetFrameRate} maxRefresh={MobileFrameRateSettings.MaximumRefreshRate:0} highFrameRateOption={MobileFrameRateSettings.Supported}");
        }
        /// <summary>
        /// Reads live engine values; without URP the render scale reads as 1 and MSAA comes from
        /// QualitySettings.
        /// </summary>
        public static Snapshot Capture()
        {
            UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset urp = GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
            return new Snapshot(Screen.width, Screen.height, urp != null ? urp.renderScale : 1f, ScalableBufferManager.widthScaleFactor, ScalableBufferManager.heightScaleFactor, urp != null ? urp.msaaSampleCount : QualitySettings.antiAliasing, Application.targetFrameRate);
        }
        public static void StartSmokeIfRequested()
        {
            // Only the exact -ascentMobileGraphicsSmoke argument creates the checker object.
            if (Array.Exists(Environment.GetCommandLineArgs(), value => value == "-ascentMobileGraphicsSmoke")) new GameObject("MOBILE_GRAPHICS_SMOKE").AddComponent<MobileGraphicsSmoke>();
        }
        private sealed class MobileGraphicsSmoke : MonoBehaviour
        {
            /// <summary>
            /// Waits 0.6 s of unscaled time before capturing, logs the result, yields one more
            /// frame and quits with exit code 0 on pass or 14 on failure.
            /// </summary>
            private IEnumerator Start()
            {
                yield return new WaitForSecondsRealtime(.6f);
                Snapshot snapshot = Capture();
                bool passed = Application.isMobilePlatform && snapshot.IsNativeHighQuality;
                Debug.Log($"[MobileGraphicsSmoke] resolution={snapshot.Width}x{snapshot.Height} renderScale={snapshot.RenderScale:0.00} buffer={snapshot.BufferWidthScale:0.00}x{snapshot.BufferHeightScale:0.00} msaa={snapshot.Msaa} targetFps={snapshot.TargetFrameRate} passed={passed}");
                yield return null;
                Application.Quit(passed ? 0 : 14);
            }
        }
    }

    /// <summary>
    /// Equality looks only at Sequence, so each new enemy action needs a new Sequence to compare as
    /// different.
    /// </summary>
    public struct NetworkEnemyActionState : INetworkSerializable, IEquatable<NetworkEnemyActionState>
    {
        public NetworkEnemyAction Kind; public Vector3 Origin, Direction, TargetPoint; public ulong TargetClientId; public byte TargetRole; public bool TargetHandoff; public float Duration;
        public double ServerStartTime; public int Sequence; public BossRuneVolleyPlan BossRuneVolley;
        /// <summary>
        /// One method both reads and writes, so the field order here is the wire format; a new
        /// field must be added here to be sent at all. The volley plan is written last through its
        /// own serializer.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T:IReaderWriter
        { serializer.SerializeValue(ref Kind); serializer.SerializeValue(ref Origin); serializer.SerializeValue(ref Direction); serializer.SerializeValue(ref TargetPoint); serializer.SerializeValue(ref TargetClientId); serializer.SerializeValue(ref TargetRole); serializer.SerializeValue(ref TargetHandoff); serializer.SerializeValue(ref Duration); serializer.SerializeValue(ref ServerStartTime); serializer.SerializeValue(ref Sequence); BossRuneVolley.NetworkSerialize(serializer); }
        public bool Equals(NetworkEnemyActionState other) => Sequence == other.Sequence;
    }

    /// <summary>
    /// Pure functions of role, damage kind and a packed build, decoded per blessing with
    /// NetworkHeroBuildCodec.GetStacks, so any peer computes the same numbers.
    /// </summary>
    public static class NetworkCombatRules
    {
        public const float NoxRiftMarkDuration = 5f;
        public static bool IsSkill(NetworkDamageKind kind) => kind == NetworkDamageKind.Skill || kind == NetworkDamageKind.SkillProjectile;
        /// <summary>
        /// Returns 2 only for a Nox skill projectile with at least one VoidScript stack; everything
        /// else returns 0.
        /// </summary>
        public static int MaximumHitIndex(HeroRoleId role, uint build, NetworkDamageKind kind) => role == HeroRoleId.Nox && kind == NetworkDamageKind.SkillProjectile && NetworkHeroBuildCodec.GetStacks(build, BlessingId.VoidScript) > 0 ? 2 : 0;
        /// <summary>
        /// Skills shrink by 0.85 per ResonantCore stack, so two stacks give 0.7225 of the base;
        /// other kinds use the attack cooldown.
        /// </summary>
        public static float Cooldown(HeroRoleDefinition role, uint build, NetworkDamageKind kind)
        {
            if (!IsSkill(kind)) return role.AttackCooldown;
            float resonant = Mathf.Pow(.85f, NetworkHeroBuildCodec.GetStacks(build, BlessingId.ResonantCore));
            return role.SkillCooldown * resonant;
        }
        /// <summary>
        /// The base is BaseDamage × 1.2^RiftEdge, then the first matching case applies. With base
        /// 10 and one RiftEdge (12), a Lumi skill at combo step 2 deals 12 × 1.65 = 19.8. A Lumi
        /// basic at step 3 with one TwinEdge deals 12 × 1.46 = 17.52. Unlisted role/kind pairs deal
        /// the plain base.
        /// </summary>
        public static float Damage(HeroRoleId roleId, uint build, NetworkDamageKind kind, int lumiComboStep)
        {
            HeroRoleDefinition role = HeroRoleCatalog.Get(roleId); float shard = role.BaseDamage * Mathf.Pow(1.2f, NetworkHeroBuildCodec.GetStacks(build, BlessingId.RiftEdge));
            return kind switch
            {
                NetworkDamageKind.Secondary => shard * .55f,
                NetworkDamageKind.BasicProjectile => shard,
                NetworkDamageKind.Skill when roleId == HeroRoleId.Lumi => shard * (1.45f + Mathf.Clamp(lumiComboStep, 0, 3) * .1f) * Mathf.Pow(1.3f, NetworkHeroBuildCodec.GetStacks(build, BlessingId.MoonfallCrown)),
                NetworkDamageKind.Skill when roleId == HeroRoleId.Bram => shard * 1.2f,
                NetworkDamageKind.SkillProjectile when roleId == HeroRoleId.Nox => shard * (2.2f + NetworkHeroBuildCodec.GetStacks(build, BlessingId.RuneFocus) * .3f),
                NetworkDamageKind.Basic when roleId == HeroRoleId.Bram => shard * 1.18f,
                NetworkDamageKind.Basic when roleId == HeroRoleId.Lumi => shard * (1 + Mathf.Max(0, lumiComboStep - 1) * (.15f + NetworkHeroBuildCodec.GetStacks(build, BlessingId.TwinEdge) * .08f)),
                _ => shard
            };
        }
        /// <summary>
        /// Always uses Lumi's base damage and this build's RiftEdge stacks, at 72% of that base.
        /// </summary>
        public static float RiftMarkBonusDamage(uint build) => HeroRoleCatalog.Get(HeroRoleId.Lumi).BaseDamage * Mathf.Pow(1.2f, NetworkHeroBuildCodec.GetStacks(build, BlessingId.RiftEdge)) * .72f;
        /// <summary>
        /// Adds 25 health per VitalWeave stack.
        /// </summary>
        public static float MaximumHealth(HeroRoleId role, uint build) => HeroRoleCatalog.Get(role).MaxHealth + NetworkHeroBuildCodec.GetStacks(build, BlessingId.VitalWeave) * 25f;
        /// <summary>
        /// Falls by .08 per Fortify stack from .35 (.27, then .19) and is floored at .12 from the
        /// third stack on.
        /// </summary>
        public static float GuardDamageMultiplier(uint build) => Mathf.Max(.12f, .35f - NetworkHeroBuildCodec.GetStacks(build, BlessingId.Fortify) * .08f);
        public static float GuardDuration(uint build) => 2.25f + NetworkHeroBuildCodec.GetStacks(build, BlessingId.IronMarch) * .5f;
        public static float PartyShieldDuration(uint build) => 3.4f + NetworkHeroBuildCodec.GetStacks(build, BlessingId.AegisCovenant) * 1.2f;
        /// <summary>
        /// Windstep scales the role's dash cooldown by 0.92 per stack; Lumi also gets 0.86 per
        /// RiftStep stack, so one of each gives about 0.79.
        /// </summary>
        public static float DashCooldown(HeroRoleId role, uint build)
        {
            float blessing = Mathf.Pow(.92f, NetworkHeroBuildCodec.GetStacks(build, BlessingId.Windstep));
            if (role == HeroRoleId.Lumi) blessing *= Mathf.Pow(.86f, NetworkHeroBuildCodec.GetStacks(build, BlessingId.RiftStep));
            return HeroRoleCatalog.Get(role).DashCooldown * blessing;
        }
    }

    /// <summary>
    /// Equality compares SpawnSequence, ResolutionSequence and Active only. Changing other fields
    /// without one of these does not make two states differ.
    /// </summary>
    public struct NetworkRuneProjectileState : INetworkSerializable, IEquatable<NetworkRuneProjectileState>
    {
        public Vector3 Origin, Direction, ResolutionPoint; public float Speed, Lifetime;
        public double ServerStartTime, ResolutionServerTime; public int SpawnSequence, ResolutionSequence, ResolutionSpawnSequence, VolleySequence;
        public ulong TargetClientId, ResolutionClientId;
        public byte TargetRole, ResolutionRole, VolleySlot; public bool Active, Hit, Dodged;
        /// <summary>
        /// Field order is the wire format shared by reading and writing.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T:IReaderWriter
        { serializer.SerializeValue(ref Origin); serializer.SerializeValue(ref Direction); serializer.SerializeValue(ref ResolutionPoint); serializer.SerializeValue(ref Speed); serializer.SerializeValue(ref Lifetime); serializer.SerializeValue(ref ServerStartTime); serializer.SerializeValue(ref ResolutionServerTime); serializer.SerializeValue(ref SpawnSequence); serializer.SerializeValue(ref ResolutionSequence); serializer.SerializeValue(ref ResolutionSpawnSequence); serializer.SerializeValue(ref VolleySequence); serializer.SerializeValue(ref TargetClientId); serializer.SerializeValue(ref ResolutionClientId); serializer.SerializeValue(ref TargetRole); serializer.SerializeValue(ref ResolutionRole); serializer.SerializeValue(ref VolleySlot); serializer.SerializeValue(ref Active); serializer.SerializeValue(ref Hit); serializer.SerializeValue(ref Dodged); }
        public bool Equals(NetworkRuneProjectileState other) => SpawnSequence == other.SpawnSequence && ResolutionSequence == other.ResolutionSequence && Active == other.Active;
    }

    /// <summary>
    /// Equality uses Sequence alone; each clear event needs a fresh Sequence to compare as
    /// different.
    /// </summary>
    public struct NetworkTrinityClearState : INetworkSerializable, IEquatable<NetworkTrinityClearState>
    {
        public int VolleySequence, Sequence; public double ServerTime; public float WeakPointBonus, HealingFraction;
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T:IReaderWriter
        { serializer.SerializeValue(ref VolleySequence); serializer.SerializeValue(ref Sequence); serializer.SerializeValue(ref ServerTime); serializer.SerializeValue(ref WeakPointBonus); serializer.SerializeValue(ref HealingFraction); }
        public bool Equals(NetworkTrinityClearState other) => Sequence == other.Sequence;
    }

    /// <summary>
    /// As with the clear state, only Sequence decides equality.
    /// </summary>
    public struct NetworkTrinityBreakState : INetworkSerializable, IEquatable<NetworkTrinityBreakState>
    {
        public int VolleySequence, Sequence; public double ServerTime; public float HealingFraction, NextPatternDelay;
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T:IReaderWriter
        { serializer.SerializeValue(ref VolleySequence); serializer.SerializeValue(ref Sequence); serializer.SerializeValue(ref ServerTime); serializer.SerializeValue(ref HealingFraction); serializer.SerializeValue(ref NextPatternDelay); }
        public bool Equals(NetworkTrinityBreakState other) => Sequence == other.Sequence;
    }
}
