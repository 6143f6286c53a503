/*
 * Plays role-specific combat visual effects for hero skill windups, skill releases, basic attacks,
 * guard hits, network-replicated hit results and a three-role synergy by combining primitives from
 * CombatVfx, NoxStaffConduit, NoxCrystalImpact and CombatCameraFeedback. Most entry points first
 * take a size factor from PresentationScale, then read anchor points from the CharacterVisual, or
 * fall back to fixed offsets from the actor transform when it is null. A presentationAge lets an
 * effect that arrives late start partway through its lifetime, and the methods that return bool
 * reject events older than a cutoff by returning false without spawning anything. Static counters,
 * role masks and a miss log accumulate across calls, and this class only increases or appends to
 * them. DevelopmentLegacySkillVfx switches PlayLumi and PlayBram between compact and full
 * parameter sets.
 */
using UnityEngine;
using Bririno.Ascent;

namespace Bririno.Ascent
{
    public static class RoleSkillVfx
    {
        /// <summary>
        /// When true, PlayLumi and PlayBram pass 1 for every optional multiplier instead of their
        /// compact values.
        /// </summary>
        internal static bool DevelopmentLegacySkillVfx;
        /// <summary>
        /// Read once into a local at the start of PlayLumi and PlayBram, so one effect uses a
        /// single setting for all of its primitives.
        /// </summary>
        private static bool CompactMeleeSkills => !DevelopmentLegacySkillVfx;
        /// <summary>
        /// Incremented by each PlayNoxCast that passes its age cutoff, before anything is spawned.
        /// DevelopmentNoxReleaseTime holds the Time.time of the latest such call.
        /// </summary>
        internal static int DevelopmentNoxReleaseRequests { get; private set; }
        internal static float DevelopmentNoxReleaseTime { get; private set; }
        public static int SkillWindupEvents { get; private set; }
        /// <summary>
        /// One bit per role, 1 &lt;&lt; (int)role, ORed in for every windup that passes the late
        /// check. Role values must stay below 31 for the bit to fit in an int.
        /// </summary>
        public static int SkillWindupRoleMask { get; private set; }
        /// <summary>
        /// A role's bit is set here only when a windup found all six anchors within range of the
        /// actor, as tested in PlayWindup.
        /// </summary>
        public static int SkillWindupAnchorMask { get; private set; }
        public static float MaximumSkillWindupScale { get; private set; }
        /// <summary>
        /// Counts windups that started with an age above 0.001, meaning they were shown partway
        /// through their lifetime.
        /// </summary>
        public static int SkillWindupTimelineSeeks { get; private set; }
        public static int SkillWindupLateSkipped { get; private set; }
        public static float MaximumSkillWindupPresentationAge { get; private set; }
        /// <summary>
        /// Append-only diagnostic log of windups whose anchors were out of range. Appending stops
        /// once the length reaches 600, but the last entry can push the string past that.
        /// </summary>
        internal static string DevelopmentSkillWindupAnchorMisses { get; private set; } = "";
        /// <summary>
        /// Companions are drawn smaller: 0.72 on desktop and 0.64 on mobile. A null actor, or any
        /// actor without CoopCompanion, gets 1.
        /// </summary>
        public static float PresentationScale(Transform actor)
        {
            return actor != null && actor.GetComponent<CoopCompanion>() != null
                ? (Application.isMobilePlatform ? 0.64f : 0.72f) : 1f;
        }
        /// <summary>
        /// Picks the effect by hit result first, then by role. RiftMarkConsumed and Knockback take
        /// priority over every role. After that, Nox and Bram have their own effects, and any other
        /// role gets the default slash. A negative age is clamped to 0, and ages of 0.72 or more
        /// return false.
        /// </summary>
        public static bool PlayNetworkHitResult(HeroRoleId role, NetworkRoleSkillHitResult result, Vector3 position, Vector3 direction, Color color, float presentationAge = 0f)
        {
            presentationAge = Mathf.Max(0f, presentationAge);
            if (presentationAge >= 0.72f) return false;
            // The direction is flattened to the ground plane. A remainder shorter than 0.1 falls
            // back to world forward, so that LookRotation and Cross always get a usable vector.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward;
            else direction.Normalize();
            // Rings are placed 0.55 below the hit point, presumably near the target's feet.
            var impact = position - Vector3.up * 0.55f;
            if (result == NetworkRoleSkillHitResult.RiftMarkConsumed)
            {
                CombatVfx.Ring(impact, new Color(0.28f, 0.92f, 1f), 2.4f, 0.28f, presentationAge, true);
                CombatVfx.Burst(position, Color.white,
                    Application.isMobilePlatform ? 5 : 7, 2f, 0.24f, presentationAge, true);
                // This is a horizontal vector 0.72 long at a right angle to the hit direction, so
                // the trail cuts 1.44 units across the hit point.
                var perpendicular = Vector3.Cross(Vector3.up, direction).normalized * 0.72f;
                CombatVfx.WeaponTrail(position - perpendicular, position + perpendicular, color, 0.08f, 0.3f, presentationAge);
                return true;
            }
            if (result == NetworkRoleSkillHitResult.Knockback)
            {
                CombatVfx.RoleEffect(CombatVfxSlot.BramAegis, position, Quaternion.LookRotation(direction), 0.72f,
                    color, 0.38f, presentationAge);
                CombatVfx.Impact(position, Color.Lerp(color, Color.white, 0.42f), 0.62f, 0.18f, presentationAge, true);
                CombatVfx.Ring(impact, color, 1.3f, 0.24f, presentationAge, true);
                return true;
            }
            // Nox hits without a special result are delegated entirely to the crystal detonation,
            // always in the empowered form.
            if (role == HeroRoleId.Nox)
            {
                PlayNoxDetonation(position, direction, color, true, presentationAge);
                return true;
            }
            if (role == HeroRoleId.Bram)
            {
                CombatVfx.RoleEffect(CombatVfxSlot.BramAegis, position, Quaternion.LookRotation(direction), 0.82f, color, 0.42f, presentationAge);
                CombatVfx.Impact(position, Color.Lerp(color, Color.white, 0.38f), 0.68f, 0.18f, presentationAge, true);
                CombatVfx.Ring(impact, color, 1.45f, 0.26f, presentationAge, true);
                return true;
            }
            // This is the fallback for every role not handled above, such as Lumi.
            CombatVfx.Slash(position, color, 2, 1.55f, 0.18f, presentationAge, true);
            CombatVfx.Burst(position, Color.Lerp(color, Color.white, 0.58f),
                Application.isMobilePlatform ? 4 : 6, 1.5f, 0.22f, presentationAge, true);
            return true;
        }

        /// <summary>
        /// Shows the charge-up before a skill. The effects last for the windup duration plus a
        /// margin. Windups already older than that lifetime are counted and skipped, and all others
        /// update the counters and the anchor-quality diagnostics before spawning the role's
        /// effects.
        /// </summary>
        public static bool PlayWindup(CharacterVisual visual, Transform actor, HeroRoleId role,
            Color color, Vector3 direction, float duration, float presentationAge = 0f)
        {
            if (actor == null) return false;
            direction.y = 0f;
            // A flat direction shorter than 0.1 falls back to the actor's own facing rather than
            // world forward.
            if (direction.sqrMagnitude < 0.01f) direction = actor.forward; else direction.Normalize();
            float scale = PresentationScale(actor);
            // Without a visual, the center is one unit above the actor, the hands are 0.38 to
            // either side of it, and the weapon points equal the hands.
            var center = visual != null ? visual.CenterVfxPosition : actor.position + Vector3.up;
            var ground = visual != null ? visual.GroundVfxPosition : actor.position;
            var diagonal = Vector3.Cross(Vector3.up, direction).normalized;
            var leftHand = visual != null ? visual.GetHandVfxPosition(false) : center - actor.right * 0.38f;
            var rightHand = visual != null ? visual.GetHandVfxPosition(true) : center + actor.right * 0.38f;
            var weaponLeft = visual != null ? visual.GetWeaponVfxPosition(false) : leftHand;
            var weaponRight = visual != null ? visual.GetWeaponVfxPosition(true) : rightHand;
            // Example: a duration of 0.4 gives a life of 0.5, while a duration of 0 gives 0.16
            // because 0.1 is below the minimum.
            float life = Mathf.Max(0.16f, duration + 0.1f);
            int roleBit = 1 << (int)role;
            presentationAge = Mathf.Max(0f, presentationAge);
            // The maximum age is recorded before the late check, so skipped events also raise it.
            MaximumSkillWindupPresentationAge = Mathf.Max(MaximumSkillWindupPresentationAge, presentationAge);
            // A late event is omitted completely rather than shown at its terminal age.
            if (presentationAge >= life)
            {
                SkillWindupLateSkipped++;
                return false;
            }
            if (presentationAge > 0.001f) SkillWindupTimelineSeeks++;
            SkillWindupEvents++;
            SkillWindupRoleMask |= roleBit;
            MaximumSkillWindupScale = Mathf.Max(MaximumSkillWindupScale, scale);
            // A windup counts as anchored only with a visual whose center, ground and hand points
            // are each within 3 units of the actor and whose weapon points are within 3.5. Without
            // a visual this is always false, so a miss is logged.
            bool anchoredVisual = visual != null &&
                Vector3.Distance(center, actor.position) < 3f &&
                Vector3.Distance(ground, actor.position) < 3f &&
                Vector3.Distance(leftHand, actor.position) < 3f &&
                Vector3.Distance(rightHand, actor.position) < 3f &&
                Vector3.Distance(weaponLeft, actor.position) < 3.5f &&
                Vector3.Distance(weaponRight, actor.position) < 3.5f;
            if (anchoredVisual) SkillWindupAnchorMask |= roleBit;
            else if (DevelopmentSkillWindupAnchorMisses.Length < 600)
                DevelopmentSkillWindupAnchorMisses +=
                    $"{role}:visual={visual != null}/center={Vector3.Distance(center, actor.position):F2}/ground={Vector3.Distance(ground, actor.position):F2}/hands={Vector3.Distance(leftHand, actor.position):F2},{Vector3.Distance(rightHand, actor.position):F2}/tips={Vector3.Distance(weaponLeft, actor.position):F2},{Vector3.Distance(weaponRight, actor.position):F2}/age={presentationAge:F2}/frame={Time.frameCount}; ";

            // Lumi gets a ground sigil under the actor, two weapon trails converging on a marker
            // ahead, and a ground ring.
            if (role == HeroRoleId.Lumi)
            {
                // The marker sits 0.48 ahead of the center and 0.08 higher. The two trails end
                // 0.18 to either side of it, so they converge without overlapping.
                var targetMarker = center + direction * 0.48f + Vector3.up * 0.08f;
                CombatVfx.RoleEffect(CombatVfxSlot.LumiMoonfall, ground + Vector3.up * 0.06f,
                    Quaternion.Euler(90f, actor.eulerAngles.y, 0f), 1.12f * scale, color, life, presentationAge);
                CombatVfx.WeaponTrail(weaponLeft, targetMarker - diagonal * 0.18f, color,
                    0.085f * scale, life, presentationAge);
                CombatVfx.WeaponTrail(weaponRight, targetMarker + diagonal * 0.18f,
                    Color.Lerp(color, Color.white, 0.42f), 0.085f * scale, life, presentationAge);
                CombatVfx.Ring(ground, color, 1.15f * scale, life, presentationAge);
            }
            else if (role == HeroRoleId.Bram)
            {
                // Bram's guard face is 0.62 in front of the center. The left hand draws a trail to
                // it, and a crosspiece of width 0.84 × scale lies across it.
                var guardFace = center + direction * 0.62f + Vector3.up * 0.02f;
                var faceHalfWidth = diagonal * 0.42f * scale;
                CombatVfx.RoleEffect(CombatVfxSlot.BramAegis, guardFace,
                    Quaternion.LookRotation(direction), 0.82f * scale, color, life, presentationAge);
                CombatVfx.WeaponTrail(leftHand, guardFace, color, 0.13f * scale, life, presentationAge);
                CombatVfx.WeaponTrail(guardFace - faceHalfWidth, guardFace + faceHalfWidth,
                    Color.Lerp(color, Color.white, 0.35f), 0.07f * scale, life, presentationAge);
                CombatVfx.Ring(ground, color, 1.05f * scale, life, presentationAge);
            }
            else
            {
                // This branch serves Nox and any other role that is neither Lumi nor Bram.
                var magicPoint = rightHand + direction * 0.18f;
                // With a visual, the staff conduit draws the windup. Without one, a rune is placed
                // just ahead of the fallback right-hand point instead.
                if (visual != null)
                    NoxStaffConduit.Windup(visual, direction, color, life, presentationAge);
                else
                    CombatVfx.RoleEffect(CombatVfxSlot.NoxVoidRune, magicPoint,
                        Quaternion.LookRotation(direction), 0.72f * scale, color, life, presentationAge);
                CombatVfx.Ring(ground, color, 0.82f * scale, life, presentationAge);
            }
            return true;
        }

        /// <summary>
        /// This method has no age parameter, so it always plays from the start. Three concentric
        /// rings in the role colors are stacked 0.08 apart in height, with radii of 1, 0.76 and 0.5
        /// times the base radius. A triangle of trails is traced around the point, followed by a
        /// flash, a burst and a camera impulse.
        /// </summary>
        public static void PlayTriadSynergy(Vector3 position, float scale = 1f)
        {
            var lumi = HeroRoleCatalog.Get(HeroRoleId.Lumi).AccentColor;
            var bram = HeroRoleCatalog.Get(HeroRoleId.Bram).AccentColor;
            var nox = HeroRoleCatalog.Get(HeroRoleId.Nox).AccentColor;
            var center = position - Vector3.up * 0.55f;
            float radius = 2.15f * scale;
            CombatVfx.Ring(center, lumi, radius, 0.34f);
            CombatVfx.Ring(center + Vector3.up * 0.08f, bram, radius * 0.76f, 0.30f);
            CombatVfx.Ring(center + Vector3.up * 0.16f, nox, radius * 0.5f, 0.26f);
            for (int i = 0; i < 3; ++i)
            {
                // Vertices lie at 0, 120 and 240 degrees around the vertical axis at the ring
                // radius. For i = 2, the end angle of 360 wraps back to the first vertex, which
                // closes the triangle. At scale 1 each vertex is 2.15 from the center.
                var from = position + Quaternion.Euler(0f, i * 120f, 0f) * Vector3.forward * radius;
                var to = position + Quaternion.Euler(0f, (i + 1) * 120f, 0f) * Vector3.forward * radius;
                // Edge 0 is Lumi's color, edge 1 Bram's and edge 2 Nox's.
                var color = i == 0 ? lumi : i == 1 ? bram : nox;
                CombatVfx.WeaponTrail(from, to, color, 0.11f * scale, 0.5f);
            }
            CombatVfx.Impact(position, Color.white, 1.15f * scale, 0.16f);
            CombatVfx.Burst(position, Color.Lerp(nox, Color.white, 0.55f),
                Application.isMobilePlatform ? 8 : 14, 2.8f * scale, 0.22f);
            CombatCameraFeedback.Impulse(0.18f, 0.24f, 2.1f * scale, 0.04f);
        }

        // A completed melee action can briefly show its own directional arc; the
        // role's broader signature must never carry the ordinary player swing alone.
        public static void PlayLumiBasicFinisher(CharacterVisual visual, Transform actor,
            Vector3 contact, Color color)
        {
            // The actor must be non-null, because the fallbacks and trail endpoints read its
            // position and right vector.
            float scale = PresentationScale(actor);
            var left = visual != null ? visual.GetWeaponVfxPosition(false) : actor.position - actor.right * 0.4f + Vector3.up;
            var right = visual != null ? visual.GetWeaponVfxPosition(true) : actor.position + actor.right * 0.4f + Vector3.up;
            // The trails cross. The left weapon point goes to 0.34 right of the contact and the
            // right one to 0.34 left, forming an X. Their lifetime also shrinks with the scale.
            CombatVfx.WeaponTrail(left, contact + actor.right * 0.34f, Color.Lerp(color, Color.white, 0.45f), 0.14f * scale, 0.2f * scale);
            CombatVfx.WeaponTrail(right, contact - actor.right * 0.34f, color, 0.14f * scale, 0.2f * scale);
            CombatVfx.Slash(contact + Vector3.up * 0.06f, Color.white, 3, 1.95f * scale, 0.13f);
            // The height comes from the actor rather than from the contact, so the ring sits near
            // the actor's floor level even when the contact point is raised.
            var groundFlare = new Vector3(contact.x, actor.position.y + 0.06f, contact.z);
            CombatVfx.Ring(groundFlare, color, 0.82f * scale, 0.14f * scale);
            // The burst count is 8 on desktop or 5 on mobile, times the scale, with a minimum of
            // 3. Example: a desktop companion gets 8 × 0.72 = 5.76, which rounds to 6. A mobile
            // companion gets 5 × 0.64 = 3.2, which rounds to 3.
            CombatVfx.Burst(contact, Color.Lerp(color, Color.white, 0.62f),
                Mathf.Max(3, Mathf.RoundToInt((Application.isMobilePlatform ? 5 : 8) * scale)), 1.7f * scale, 0.22f);
        }

        public static void PlayBramBasicImpact(CharacterVisual visual, Transform actor,
            Vector3 contact, Color color, float scale = 1f)
        {
            // The caller's scale is multiplied by the companion factor. A scale of 1.5 on a
            // desktop companion becomes 1.08.
            scale *= PresentationScale(actor);
            var weapon = visual != null ? visual.GetWeaponVfxPosition(false) : actor.position - actor.right * 0.4f + Vector3.up;
            var stableGround = new Vector3(contact.x, actor.position.y + 0.06f, contact.z);
            CombatVfx.RoleEffect(CombatVfxSlot.BramAegis, contact, actor.rotation, 1.05f * scale, color, 0.32f);
            CombatVfx.WeaponTrail(weapon, contact, color, 0.18f * scale, 0.22f);
            // A crossbar 1.16 units wide is drawn along the actor's right axis through the
            // contact.
            CombatVfx.WeaponTrail(contact - actor.right * 0.58f, contact + actor.right * 0.58f,
                Color.Lerp(color, Color.white, 0.36f), 0.095f * scale, 0.18f);
            CombatVfx.Ring(stableGround, Color.Lerp(color, Color.white, 0.28f), 1.15f * scale, 0.20f);
            CombatVfx.Burst(contact, color,
                Application.isMobilePlatform ? 4 : 6, 1.25f * scale, 0.22f);
        }

        /// <summary>
        /// Shows a blocked hit on Bram's shield. The effects sit just short of the weapon point and
        /// face back toward the incoming side. The strength value enlarges only the central flash.
        /// </summary>
        public static void PlayBramGuardImpact(CharacterVisual visual, Transform actor,
            Vector3 awayDirection, Color color, float strength, float presentationAge = 0f)
        {
            float scale = PresentationScale(actor);
            awayDirection.y = 0f;
            if (awayDirection.sqrMagnitude < 0.01f) awayDirection = actor.forward;
            else awayDirection.Normalize();
            var weapon = visual != null
                ? visual.GetWeaponVfxPosition(false)
                : actor.position - actor.right * 0.4f + Vector3.up;
            // The contact is pulled 0.12 against the push direction, and the aegis faces opposite
            // to it.
            var contact = weapon - awayDirection * 0.12f;
            var side = actor.right * 0.34f * scale;
            var vertical = Vector3.up * 0.36f * scale;
            CombatVfx.RoleEffect(CombatVfxSlot.BramAegis, contact,
                Quaternion.LookRotation(-awayDirection), 0.68f * scale,
                Color.Lerp(color, Color.white, 0.3f), 0.24f, presentationAge);
            // Example at scale 1: strength 0 gives a flash size of 0.36, and strength 1 gives
            // 0.58.
            CombatVfx.Impact(contact, Color.Lerp(color, Color.white, 0.68f),
                (0.36f + strength * 0.22f) * scale, 0.16f, presentationAge);
            // A horizontal bar and a vertical bar form a cross over the contact point.
            CombatVfx.WeaponTrail(contact - side, contact + side, color, 0.065f * scale,
                0.16f, presentationAge);
            CombatVfx.WeaponTrail(contact - vertical, contact + vertical, Color.white,
                0.05f * scale, 0.14f, presentationAge);
            CombatVfx.Burst(contact, color,
                Application.isMobilePlatform ? 3 : 5, 0.75f * scale, 0.22f, presentationAge);
        }

        /// <summary>
        /// The age cutoff of 0.72 is tested before clamping, so a negative age passes and is then
        /// treated as 0.
        /// </summary>
        public static bool PlayLumi(CharacterVisual visual, Transform actor, Color color, float radius, float presentationAge = 0f)
        {
            if (actor == null || presentationAge >= 0.72f) return false;
            presentationAge = Mathf.Max(0f, presentationAge);
            bool compact = CompactMeleeSkills;
            float scale = PresentationScale(actor);
            var center = visual != null ? visual.CenterVfxPosition : actor.position + Vector3.up;
            var ground = visual != null ? visual.GroundVfxPosition : actor.position;
            var weaponLeft = visual != null ? visual.GetWeaponVfxPosition(false) : center - actor.right * 0.42f;
            var weaponRight = visual != null ? visual.GetWeaponVfxPosition(true) : center + actor.right * 0.42f;
            // Example: radius 3 at scale 1 gives arcHalf 1.2. Each trail target is 1.2 to one
            // side, 0.696 forward and 0.12 above the center.
            float arcHalf = radius * 0.4f * scale;
            var leftTrailTarget = center - actor.right * arcHalf + actor.forward * (arcHalf * 0.58f) + Vector3.up * 0.12f;
            var rightTrailTarget = center + actor.right * arcHalf + actor.forward * (arcHalf * 0.58f) + Vector3.up * 0.12f;
            // The last three arguments take compact values, or 1 each in legacy mode. The ring and
            // burst below follow the same pattern.
            CombatVfx.RoleEffect(CombatVfxSlot.LumiMoonfall, ground + Vector3.up * 0.08f,
                Quaternion.Euler(90f, actor.eulerAngles.y, 0f), radius * scale, color, 0.68f * scale, presentationAge,
                compact ? 0.5f : 1f, compact ? 1.6f : 1f, compact ? 0.65f : 1f);
            CombatVfx.WeaponTrail(weaponLeft, leftTrailTarget, color, 0.135f * scale, 0.22f * scale, presentationAge);
            CombatVfx.WeaponTrail(weaponRight, rightTrailTarget, color, 0.135f * scale, 0.22f * scale, presentationAge);
            // Desktop adds two thinner trails that cross from each weapon to the opposite side's
            // target, pulled back 0.2.
            if (!Application.isMobilePlatform)
            {
                CombatVfx.WeaponTrail(weaponLeft, rightTrailTarget - actor.forward * 0.2f, Color.Lerp(color, Color.white, 0.3f), 0.085f * scale, 0.18f * scale, presentationAge);
                CombatVfx.WeaponTrail(weaponRight, leftTrailTarget - actor.forward * 0.2f, Color.Lerp(color, Color.white, 0.3f), 0.085f * scale, 0.18f * scale, presentationAge);
            }
            CombatVfx.Slash(center + actor.forward * 0.5f, color, 1, radius * 0.5f * scale, 0.13f, presentationAge);
            CombatVfx.Slash(center + actor.forward * 0.56f, Color.Lerp(color, Color.white, 0.36f), 2, radius * 0.46f * scale, 0.13f, presentationAge);
            CombatVfx.Ring(ground, color, radius * scale, 0.3f * scale, presentationAge, false,
                compact ? 0.45f : 1f, compact ? 2f : 1f, compact ? 0.6f : 1f);
            // In compact mode the burst moves 0.4 ahead of the center, and it is smaller and less
            // whitened.
            var burst = center + (compact ? actor.forward * 0.4f : Vector3.zero);
            CombatVfx.Burst(burst, Color.Lerp(color, Color.white, compact ? 0.28f : 0.72f),
                Mathf.Max(3, Mathf.RoundToInt((Application.isMobilePlatform ? 5 : 8) * scale)),
                radius * (compact ? 0.36f : 0.52f) * scale, 0.22f, presentationAge, false,
                compact ? 0.3f : 1f, compact ? 2.2f : 1f, compact ? 0.5f : 1f);
            return true;
        }

        /// <summary>
        /// Bram's skill has a longer age cutoff of 1 before being rejected.
        /// </summary>
        public static bool PlayBram(CharacterVisual visual, Transform actor, Color color, float radius, float presentationAge = 0f)
        {
            if (actor == null || presentationAge >= 1f) return false;
            presentationAge = Mathf.Max(0f, presentationAge);
            bool compact = CompactMeleeSkills;
            float scale = PresentationScale(actor);
            var center = visual != null ? visual.CenterVfxPosition : actor.position + Vector3.up;
            var ground = visual != null ? visual.GroundVfxPosition : actor.position;
            var rightHand = visual != null ? visual.GetHandVfxPosition(false) : center - actor.right * 0.4f;
            // The guard point comes from the actor transform alone: 0.95 forward and 0.72 up. It
            // does not depend on the visual.
            var guard = actor.position + actor.forward * 0.95f + Vector3.up * 0.72f;
            var horizontalGuide = actor.right * 0.7f * scale;
            var verticalGuide = Vector3.up * 0.72f * scale;
            CombatVfx.RoleEffect(CombatVfxSlot.BramAegis, guard, actor.rotation, 2.15f * scale, color, 0.95f * scale, presentationAge,
                compact ? 0.55f : 1f, compact ? 1.5f : 1f, compact ? 0.65f : 1f);
            CombatVfx.WeaponTrail(rightHand, guard, color, 0.24f * scale, 0.24f * scale, presentationAge);
            CombatVfx.WeaponTrail(guard - horizontalGuide, guard + horizontalGuide, Color.Lerp(color, Color.white, 0.25f), 0.11f * scale, 0.34f * scale, presentationAge);
            CombatVfx.WeaponTrail(guard - verticalGuide, guard + verticalGuide, Color.Lerp(color, Color.white, 0.42f), 0.11f * scale, 0.34f * scale, presentationAge);
            // The desktop-only diagonals use a fixed width and life that do not shrink for
            // companions.
            if (!Application.isMobilePlatform)
            {
                CombatVfx.WeaponTrail(guard - horizontalGuide - verticalGuide * 0.55f, guard + horizontalGuide + verticalGuide * 0.55f, color, 0.07f, 0.28f, presentationAge);
                CombatVfx.WeaponTrail(guard + horizontalGuide - verticalGuide * 0.55f, guard - horizontalGuide + verticalGuide * 0.55f, color, 0.07f, 0.28f, presentationAge);
            }
            CombatVfx.Impact(guard + actor.forward * 0.16f, Color.Lerp(color, Color.white, compact ? 0.25f : 0.48f), (compact ? 0.42f : 0.58f) * scale, 0.16f, presentationAge);
            CombatVfx.Ring(ground, color, radius * scale, 0.45f * scale, presentationAge, false,
                compact ? 0.42f : 1f, compact ? 1.9f : 1f, compact ? 0.6f : 1f);
            // In compact mode the burst comes from the guard point instead of just ahead of the
            // center.
            var burst = compact ? guard : center + actor.forward * 0.35f;
            CombatVfx.Burst(burst, color, Mathf.Max(3, Mathf.RoundToInt((Application.isMobilePlatform ? 5 : 7) * scale)),
                radius * (compact ? 0.32f : 0.5f) * scale, 0.22f, presentationAge, false,
                compact ? 0.35f : 1f, compact ? 2.2f : 1f, compact ? 0.5f : 1f);
            return true;
        }

        /// <summary>
        /// Releases Nox's projectile. Ages of 0.76 or more are rejected. Otherwise the debug
        /// counters are updated, the staff conduit fires, and a rune, a petal ring, a flash and a
        /// ground ring are drawn at the cast point.
        /// </summary>
        public static bool PlayNoxCast(CharacterVisual visual, Transform actor, Vector3 direction, Color color, float scale, float presentationAge = 0f)
        {
            if (actor == null || presentationAge >= 0.76f) return false;
            presentationAge = Mathf.Max(0f, presentationAge);
            DevelopmentNoxReleaseRequests++;
            DevelopmentNoxReleaseTime = Time.time;
            scale *= PresentationScale(actor);
            var hand = visual != null ? visual.GetHandVfxPosition(true) : actor.position + Vector3.up;
            // Unlike the other methods, this direction is not flattened, so a cast may point up or
            // down. A vector shorter than 0.1 falls back to the actor's facing.
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : actor.forward;

            // Originate the projectile in the battlemage's own casting bloom,
            // so the spell reads as released rather than as separate scenery.
            // Client-controlled companions use a simpler local cast beat.
            bool remoteCompanion = actor.GetComponent<CoopCompanion>() != null;
            // The projectile starts 0.6 ahead of the hand for a companion and 0.7 otherwise.
            NoxStaffConduit.Fire(visual,
                hand + direction * (remoteCompanion ? 0.6f : 0.7f), direction, color, true, presentationAge);
            var origin = hand + direction * 0.18f;
            CombatVfx.RoleEffect(CombatVfxSlot.NoxVoidRune, origin, Quaternion.LookRotation(direction), scale, color, 0.72f, presentationAge);
            // If the direction is close to vertical, the cross product nearly vanishes and the
            // actor's right vector is used instead. The side and up vectors then span the plane at
            // a right angle to the cast.
            var side = Vector3.Cross(Vector3.up, direction);
            if (side.sqrMagnitude < 0.01f) side = actor.right;
            side.Normalize();
            var up = Vector3.Cross(direction, side).normalized;
            int petals = Application.isMobilePlatform ? 4 : 6;
            float radius = scale * 0.42f;
            // Each petal is a chord between neighbouring points on a circle of radius 0.42 × scale
            // around the origin. Six petals on desktop make 60-degree steps, and four on mobile
            // make 90-degree steps.
            for (int i = 0; i < petals; ++i)
            {
                float start = i * Mathf.PI * 2f / petals;
                float end = (i + 1) * Mathf.PI * 2f / petals;
                var p0 = origin + (side * Mathf.Cos(start) + up * Mathf.Sin(start)) * radius;
                var p1 = origin + (side * Mathf.Cos(end) + up * Mathf.Sin(end)) * radius;
                CombatVfx.WeaponTrail(p0, p1, color, 0.065f, 0.3f, presentationAge);
            }
            CombatVfx.Impact(origin, Color.Lerp(color, Color.white, 0.38f), scale * 0.48f, 0.16f, presentationAge);
            CombatVfx.Ring(visual != null ? visual.GroundVfxPosition : actor.position, color, scale * 0.82f, 0.18f, presentationAge);
            return true;
        }

        /// <summary>
        /// Forwards all arguments unchanged to NoxCrystalImpact.Play.
        /// </summary>
        public static void PlayNoxDetonation(Vector3 position, Vector3 incomingDirection, Color color, bool empowered, float presentationAge = 0f)
        {
            NoxCrystalImpact.Play(position, incomingDirection, color, empowered, presentationAge);
        }
    }
}
