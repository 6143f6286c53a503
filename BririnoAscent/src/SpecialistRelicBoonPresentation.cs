/*
 * Plays a one-shot display of the winning relic blessing at every spawned player, plus a single
 * sound and haptic pulse at the party's centre. Present filters unresolved votes and repeats,
 * drops displays already past their lifetime, and tints each player's effects. It then passes the
 * mean player position to PresentSensory. Audio and haptics have shorter cut-offs than the
 * visuals, so a late arrival can show effects with no sound or rumble. The counters and masks are
 * static and accumulate across calls for development checks.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    // Presents the replicated relic winner on every spawned participant, once
    // per source instance and vote sequence.
    public static class SpecialistRelicBoonPresentation
    {
        const float Lifetime = 1.15f;
        /// <summary>
        /// Keys of every presentation attempted; nothing in this class removes them.
        /// </summary>
        static readonly HashSet<long> presented = new HashSet<long>();
        public static int Presentations { get; private set; }
        public static int CharactersPresented { get; private set; }
        public static int LateSkipped { get; private set; }
        public static int BlessingMask { get; private set; }
        public static float LastPresentationAge { get; private set; }
        public static int SensorySignals { get; private set; }
        public static int SensoryBlessingMask { get; private set; }
        public static int DedicatedAudioCueMask { get; private set; }
        public static int AudioLateSkipped { get; private set; }
        public static int HapticRequests { get; private set; }
        public static int HapticsPlayed { get; private set; }
        public static int HapticsLateSkipped { get; private set; }
        public static CombatCue LastAudioCue { get; private set; }
        public static CombatHaptic LastHaptic { get; private set; }

        public static bool Present(int sourceInstanceId, NetworkSpecialistRelicVoteState state, float presentationAge)
        {
            // Only a resolved vote with winner 0 to 2 is presented. Anything else returns before a
            // key is recorded, so the same vote can still be presented once it resolves.
            if (!state.Resolved || state.Winner < 0 || state.Winner > 2) return false;
            // The source id fills the high 32 bits and the sequence the low 32, both cast through
            // uint so negative values do not sign-extend across halves. For example, id 1 with
            // sequence 5 gives 0x0000000100000005.
            long key = ((long)(uint)sourceInstanceId << 32) | (uint)state.Sequence;
            // The key is recorded before the age check, so a late skip also consumes the key, and
            // later calls with the same pair return false.
            if (!presented.Add(key)) return false;
            // Negative ages clamp to 0. At 1.15 or older, the whole presentation counts as late
            // and nothing plays.
            presentationAge = Mathf.Max(0f, presentationAge);
            LastPresentationAge = presentationAge;
            if (presentationAge >= Lifetime)
            {
                LateSkipped++;
                return false;
            }

            BlessingId blessing = state.Offer(state.Winner);
            Color color = BoonColor(blessing);
            int targets = 0;
            Vector3 center = Vector3.zero;
            // Each player's tint is the boon colour moved 18% toward that hero role's accent
            // colour.
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
            {
                if (player == null || !player.IsSpawned) continue;
                // Derived only from locally spawned, locally resolved hero data.
                PresentAt(player.transform.position, blessing,
                    Color.Lerp(color, HeroRoleCatalog.Get(player.RoleId).AccentColor, .18f),
                    presentationAge);
                center += player.transform.position;
                targets++;
            }
            // The sensory cue sits at the mean player position, raised 0.75. With no spawned
            // players nothing sensory plays, yet Presentations still increments and false is
            // returned.
            if (targets > 0) PresentSensory(center / targets + Vector3.up * .75f, blessing, presentationAge);
            Presentations++;
            CharactersPresented += targets;
            // The mask bit is 1 shifted by the blessing's enum value.
            BlessingMask |= 1 << (int)blessing;
            return targets > 0;
        }

        static void PresentSensory(Vector3 position, BlessingId blessing, float age)
        {
            LastAudioCue = AudioCue(blessing);
            // VitalWeave maps to a medium pulse, RiftEdge to heavy, and any other blessing to
            // light.
            LastHaptic = blessing == BlessingId.VitalWeave
                ? CombatHaptic.Medium : blessing == BlessingId.RiftEdge
                ? CombatHaptic.Heavy : CombatHaptic.Light;
            SensorySignals++;
            SensoryBlessingMask |= 1 << (int)blessing;
            if (IsDedicatedAudioCue(blessing, LastAudioCue))
                DedicatedAudioCueMask |= 1 << (int)blessing;
            // Audio is dropped at age 0.6 or older and haptics at 0.18 or older, and each drop is
            // counted.
            if (age < .6f)
                CombatFeedback.PlayAt(LastAudioCue, position, false);
            else AudioLateSkipped++;
            HapticRequests++;
            if (age < .18f)
            {
                HapticsPlayed++;
                CombatFeedback.Pulse(LastHaptic);
            }
            else HapticsLateSkipped++;
        }

        /// <summary>
        /// Presents a resolved vote with winner 0 just past Lifetime, expecting a false return and
        /// exactly one more late skip.
        /// </summary>
        public static bool DevelopmentProbeLateSkip()
        {
            int before = LateSkipped;
            var stale = new NetworkSpecialistRelicVoteState
            { Resolved = true, Winner = 0, Offer0 = 2, Sequence = int.MaxValue };
            return !Present(int.MinValue, stale, Lifetime + .05f) && LateSkipped == before + 1;
        }

        public static bool DevelopmentDedicatedAudioCueContract()
        {
            return AudioCue(BlessingId.VitalWeave) == CombatCue.VitalWeaveBoon
                && AudioCue(BlessingId.RiftEdge) == CombatCue.RiftEdgeBoon
                && AudioCue(BlessingId.Windstep) == CombatCue.WindstepBoon;
        }

        /// <summary>
        /// Shows the effects on the given visuals at age 0, without deduplication or the Present
        /// counters, though the sensory counters still change. Returns how many non-null visuals
        /// were used.
        /// </summary>
        public static int DevelopmentPresentParty(IReadOnlyList<CharacterVisual> visuals, BlessingId blessing)
        {
            if (visuals == null) return 0;
            Color color = BoonColor(blessing);
            int count = 0;
            Vector3 center = Vector3.zero;
            foreach (CharacterVisual visual in visuals)
            {
                if (visual == null) continue;
                PresentAt(visual.transform.position, blessing,
                    Color.Lerp(color, HeroRoleCatalog.Get(visual.RoleId).AccentColor, .18f), 0f);
                center += visual.transform.position;
                count++;
            }
            if (count > 0) PresentSensory(center / count + Vector3.up * .75f, blessing, 0f);
            return count;
        }

        /// <summary>
        /// Ground effects sit 0.06 above the position and air effects 0.92 above it. VitalWeave and
        /// RiftEdge have their own patterns, and every other blessing uses the third pattern.
        /// </summary>
        static void PresentAt(Vector3 position, BlessingId blessing, Color color, float age)
        {
            Vector3 vfxPosition = position + Vector3.up * .06f;
            Vector3 airPosition = position + Vector3.up * .92f;
            switch (blessing)
            {
                case BlessingId.VitalWeave:
                    CombatVfx.Ring(vfxPosition, color, 1.65f, .72f, age);
                    CombatVfx.Ring(vfxPosition + Vector3.up * .08f,
                        Color.Lerp(color, Color.white, .3f), 1.05f, .62f, age, false);
                    CombatVfx.Burst(airPosition, color, Application.isMobilePlatform ? 5 : 8,
                        1.05f, .68f, age);
                    break;
                case BlessingId.RiftEdge:
                    CombatVfx.Slash(airPosition, color, 1, 2.1f, .62f, age);
                    CombatVfx.Slash(airPosition + Vector3.up * .08f,
                        Color.Lerp(color, Color.white, .28f), 2, 2.1f, .62f, age, false);
                    CombatVfx.Ring(vfxPosition, color, 1.35f, .56f, age);
                    break;
                default:
                    CombatVfx.Ring(vfxPosition, color, 1.45f, .5f, age);
                    CombatVfx.Burst(airPosition, color, Application.isMobilePlatform ? 4 : 7,
                        1.2f, .58f, age);
                    int trail = Application.isMobilePlatform ? 3 : 5;
                    // Trails are spaced evenly around the circle, 3 on mobile and 5 elsewhere,
                    // each rising to a point above the air position.
                    for (int segment = 0; segment < trail; segment++)
                    {
                        float angle = segment * Mathf.PI * 2f / trail;
                        Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                        CombatVfx.WeaponTrail(vfxPosition + direction * Lifetime,
                            airPosition + direction * .28f + Vector3.up * .65f, color, .1f, .5f, age);
                    }
                    break;
            }
        }

        /// <summary>
        /// These match the persistent aura line colours, so the relic burst and the lasting aura
        /// share a tint.
        /// </summary>
        static Color BoonColor(BlessingId blessing)
        {
            switch (blessing)
            {
                case BlessingId.VitalWeave: return new Color(.28f, 1f, .58f);
                case BlessingId.RiftEdge: return new Color(.92f, .3f, 1f);
                default: return new Color(.25f, .88f, 1f);
            }
        }

        static CombatCue AudioCue(BlessingId blessing)
        {
            switch (blessing)
            {
                case BlessingId.VitalWeave: return CombatCue.VitalWeaveBoon;
                case BlessingId.RiftEdge: return CombatCue.RiftEdgeBoon;
                default: return CombatCue.WindstepBoon;
            }
        }

        /// <summary>
        /// A cue counts as dedicated only when it equals this blessing's mapping and the full
        /// three-blessing mapping check also passes.
        /// </summary>
        static bool IsDedicatedAudioCue(BlessingId blessing, CombatCue cue)
            => cue == AudioCue(blessing) && DevelopmentDedicatedAudioCueContract();
    }
}
