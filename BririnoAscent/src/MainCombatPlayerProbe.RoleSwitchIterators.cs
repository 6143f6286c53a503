/*
 * Runs two scripted checks of hero role changes as Unity coroutines: a role switch driven through
 * the blessing menu with simulated device input, and a checkpoint resume after a full run restart.
 * Each sequence is a hand-written iterator. Every MoveNext call performs one step, stores the
 * state to run next and yields null, so Unity waits one frame between steps. Results go to
 * probe.Check with a scenario label, and samples are appended to probe.report. Small helper
 * classes carry the values that the Array and List predicates need, and RoleResumeQueries caches
 * its delegates in static fields the first time they are used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class MainCombatPlayerProbe : MonoBehaviour
    {
        /// <summary>
        /// LayoutKind.Auto lets the runtime choose the field order, so this struct must not be
        /// passed where a fixed memory layout is expected.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct vv
        {
            public string label;
            public CharacterVisual visual;
            public float maxAuraError;
            public int auraSamples;
        }

        /// <summary>
        /// Returns the switch state machine starting at state 0; nothing runs until the caller's
        /// coroutine first calls MoveNext.
        /// </summary>
        private IEnumerator RoleSwitchSteps(AscentRuntimeUi ui, HeroRoleId from, HeroRoleId to, int mode, string label)
        {
            return new RoleSwitchSequence(0) { probe = this, ui = ui, from = from, to = to, mode = mode, label = label };
        }

        /// <summary>
        /// Returns the resume state machine starting at state 0; like the switch sequence, it does
        /// no work until it is iterated.
        /// </summary>
        private IEnumerator RoleResumeSteps(AscentRuntimeUi ui, string label)
        {
            return new RoleResumeSequence(0) { probe = this, ui = ui, label = label };
        }

        [Serializable]
        private sealed class RoleResumeQueries
        {
            public static readonly RoleResumeQueries Instance = new RoleResumeQueries();
            /// <summary>
            /// Null until the first resume step builds it with ??= from Instance, then reused; the
            /// same pattern fills IdConverter and MissingCheck.
            /// </summary>
            public static Predicate<CoopCompanion> DownedCheck;
            public static Converter<BlessingDefinition, BlessingId> IdConverter;
            public static Predicate<CoopCompanion> MissingCheck;

            internal bool IsDowned(CoopCompanion companion) => companion.IsDowned;
            internal BlessingId GetId(BlessingDefinition blessing) => blessing.Id;
            internal bool IsMissing(CoopCompanion companion) => companion == null;
        }

        /// <summary>
        /// Carries the scenario's roles and mode into the predicates passed to Find, TrueForAll and
        /// Exists.
        /// </summary>
        private sealed class RoleSwitchTarget
        {
            public HeroRoleId to;
            public HeroRoleId from;
            public int mode;

            internal bool HasTargetRole(CoopCompanion companion) => companion.Role.Id == to;
            internal bool IsCompatibleWithTarget(BlessingDefinition blessing) => blessing.IsCompatible(to);
            /// <summary>
            /// Expects the companion saved under the old role to keep its injury. With mode 1 it
            /// must be downed with a fraction within 0.001 of 0; otherwise it must be up with a
            /// fraction near 0.42, so 0.4195 passes and 0.415 fails.
            /// </summary>
            internal bool MatchesSavedSource(CheckpointCompanion saved) => saved.role == (int)from && saved.downed == (mode == 1) &&
                                                            Mathf.Abs(saved.healthFraction - (mode == 1 ? 0f : 0.42f)) < 0.001f;
        }

        /// <summary>
        /// Records the offer ids and the player role before the restart so that case 4 can compare
        /// them with the resumed run.
        /// </summary>
        private sealed class OfferSnapshot
        {
            public MainCombatPlayerProbe probe;
            public BlessingId[] offers;
            public HeroRoleId expectedRole;

            internal bool IsSavedOffer(BlessingDefinition blessing) => Array.IndexOf(offers, blessing.Id) >= 0;
            /// <summary>
            /// Called over indices 0 to 2 only after the lengths have been checked equal, so the
            /// live array is indexed only where a saved entry exists; an index past the saved
            /// length returns false, so fewer than three offers fails the ordered check.
            /// </summary>
            internal bool OfferMatchesAt(int index) => index < offers.Length && probe.game.BlessingOffers[index].Id == offers[index];
        }

        private sealed class SavedAllyMatch
        {
            /// <summary>
            /// The live companion whose role is looked up among the saved checkpoint companions.
            /// </summary>
            public CoopCompanion ally;

            internal bool MatchesAllyRole(CheckpointCompanion saved) => saved.role == (int)ally.Role.Id;
        }

        private sealed partial class RoleResumeSequence : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Holds the step to run next; -1 while a step is running and after the sequence ends.
            /// </summary>
            private int state;
            private object current;
            public MainCombatPlayerProbe probe;
            public AscentRuntimeUi ui;
            public string label;
            private OfferSnapshot snapshot;
            /// <summary>
            /// The checkpoint as TryLoad returned it; it is used only as the source of the JSON
            /// copy below.
            /// </summary>
            private ExpeditionCheckpointData loadedCheckpoint;
            /// <summary>
            /// A JSON round-tripped copy, used both as the data to resume from and as the reference
            /// values for every check after the restart.
            /// </summary>
            private ExpeditionCheckpointData serializedCheckpoint;
            /// <summary>
            /// References taken before the restart, used only to confirm that the old instances
            /// were destroyed.
            /// </summary>
            private CoopCompanion[] companionsBeforeRestart;
            private float damageBefore;
            private float moveSpeedBefore;
            private HashSet<HeroRoleId> restoredRoles;
            /// <summary>
            /// A List enumerator stored in a field so it can persist across the frame boundary; it
            /// is disposed in finally and reset to default after the loop.
            /// </summary>
            private List<CoopCompanion>.Enumerator companionEnumerator;
            private CoopCompanion restoredCompanion;
            private List<CoopCompanion>.Enumerator allyEnumerator;
            private SavedAllyMatch allyMatch;
            private CheckpointCompanion savedCompanion;

            [DebuggerHidden]
            public RoleResumeSequence(int initialState)
            {
                this.state = initialState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get => current;
            }
            object IEnumerator.Current
            {
                [DebuggerHidden]
                get => current;
            }
            [DebuggerHidden]
            void IEnumerator.Reset() => throw new NotSupportedException();
            /// <summary>
            /// Runs a restart and resume over five frames. Case 0 saves and restarts, cases 1 and 3
            /// only wait a frame, case 2 resumes, and case 4 checks the result and ends.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        // Setting -1 first means that an exception thrown inside a step leaves the
                        // enumerator finished, so later calls reach the default branch.
                        state = -1;
                        snapshot = new OfferSnapshot();
                        snapshot.probe = probe;
                        // Makes sure that at least one companion is saved as downed. When none is
                        // downed, the companion at index 1 is restored with fraction 0 and the
                        // downed flag; this needs at least two companions, or the List indexer
                        // throws.
                        if (!probe.game.Companions.Exists(RoleResumeQueries.DownedCheck ?? (RoleResumeQueries.DownedCheck = new Predicate<CoopCompanion>(RoleResumeQueries.Instance.IsDowned)))) probe.game.Companions[1].RestoreCheckpoint(0f, true);

                        // Saves at the BlessingSelection stage so that the resume is expected to
                        // reopen the blessing menu, which case 4 checks.
                        ExpeditionCheckpoint.Save(probe.game, ExpeditionCheckpointStage.BlessingSelection);
                        probe.Check(ExpeditionCheckpoint.TryLoad(out loadedCheckpoint), $"{label}: changed-role checkpoint available");
                        // ToJson followed by FromJson builds a fresh instance from the JSON text,
                        // so later comparisons use only what serialization kept.
                        serializedCheckpoint = JsonUtility.FromJson<ExpeditionCheckpointData>(JsonUtility.ToJson(loadedCheckpoint));

                        // Only the ids are kept, because the live BlessingDefinition objects are
                        // compared by id after the resume.
                        snapshot.offers = Array.ConvertAll(probe.game.BlessingOffers, RoleResumeQueries.IdConverter ?? (RoleResumeQueries.IdConverter = new Converter<BlessingDefinition, BlessingId>(RoleResumeQueries.Instance.GetId)));
                        companionsBeforeRestart = probe.game.Companions.ToArray();
                        snapshot.expectedRole = probe.player.Role.Id;
                        damageBefore = probe.player.Damage;
                        moveSpeedBefore = probe.player.MoveSpeed;
                        // After the restart, the next two frames let the old companions be
                        // destroyed before case 2 looks at them.
                        probe.game.RestartRun();
                        current = null;
                        state = 1;
                        return true;

                    case 1:
                        state = -1;
                        current = null;
                        state = 2;
                        return true;

                    case 2:
                        state = -1;
                        // Unity's overloaded == reports destroyed objects as null, so IsMissing is
                        // true for companions destroyed by the restart even though the array still
                        // holds their references.
                        probe.Check(probe.game.ChoosingHero && probe.game.Companions.Count == 0 &&
                                  Array.TrueForAll(companionsBeforeRestart, RoleResumeQueries.MissingCheck ?? (RoleResumeQueries.MissingCheck = new Predicate<CoopCompanion>(RoleResumeQueries.Instance.IsMissing))),
                                  $"{label}: restart destroys old companion instances before resume");
                        // The copy is stored and the cache invalidated before ContinueCheckpoint,
                        // in that order, so the resume reads the round-tripped data through the
                        // repository.
                        SaveGameRepository.SetCheckpoint(serializedCheckpoint);
                        ExpeditionCheckpoint.InvalidateCache();
                        probe.Check(probe.game.ContinueCheckpoint(), $"{label}: production ContinueCheckpoint accepts serialized role switch");
                        companionEnumerator = probe.game.Companions.GetEnumerator();
                        try
                        {
                            while (companionEnumerator.MoveNext())
                            {
                                restoredCompanion = companionEnumerator.Current;
                                // Disabling each restored companion stops Unity calling its
                                // per-frame methods, which keeps its health and downed state as
                                // restored while the next two frames pass.
                                restoredCompanion.enabled = false;
                                restoredCompanion = null;
                            }
                        }
                        finally
                        {
                            companionEnumerator.Dispose();
                        }

                        companionEnumerator = default(List<CoopCompanion>.Enumerator);
                        current = null;
                        state = 3;
                        return true;

                    case 3:
                        state = -1;
                        current = null;
                        state = 4;
                        return true;

                    case 4:
                        state = -1;
                        // Stored on the probe as well as in the report, so the current resume
                        // sample can be reached outside this sequence.
                        probe.activeResumeSample = new RoleResumeSample
                        {
                            scenario = label,
                            restoredRole = probe.player.Role.Id.ToString(),
                            restoredHealth = probe.player.Health,
                            restoredMaxHealth = probe.player.MaxHealth,
                            restoredWave = probe.game.Wave,
                            restoredCompanions = probe.game.Companions.Count
                        };
                        probe.report.roleResumeSamples.Add(probe.activeResumeSample);
                        // Compares the role with the one captured before the restart, and the
                        // wave, seed, route length and shards with the saved copy.
                        probe.Check(probe.player.Role.Id == snapshot.expectedRole && probe.game.Wave == serializedCheckpoint.wave &&
                                  probe.game.RunSeed == serializedCheckpoint.seed && probe.game.RouteHistory.Count == serializedCheckpoint.route.Length &&
                                  probe.game.Shards == serializedCheckpoint.shards,
                                  $"{label}: restored role and expedition identity match saved run");
                        // Health is compared with the saved value, while damage and move speed are
                        // compared with the values from before the restart, each within 0.01; the
                        // RiftEdge stack count must be exactly 1.
                        probe.Check(Mathf.Abs(probe.player.Health - serializedCheckpoint.playerHealth) < 0.01f &&
                                  Mathf.Abs(probe.player.Damage - damageBefore) < 0.01f &&
                                  Mathf.Abs(probe.player.MoveSpeed - moveSpeedBefore) < 0.01f &&
                                  probe.player.GetBlessingStacks(BlessingId.RiftEdge) == 1,
                                  $"{label}: restored health and blessing-derived stats match");
                        // Seeded with the player role. With two companions and three distinct
                        // roles the count is 3, and any duplicate role leaves it at 2, which fails
                        // the party check below.
                        restoredRoles = new HashSet<HeroRoleId> { probe.player.Role.Id };
                        allyEnumerator = probe.game.Companions.GetEnumerator();
                        try
                        {
                            while (allyEnumerator.MoveNext())
                            {
                                allyMatch = new SavedAllyMatch();
                                allyMatch.ally = allyEnumerator.Current;
                                restoredRoles.Add(allyMatch.ally.Role.Id);
                                // Matches each live companion to its saved entry through the
                                // MatchesAllyRole predicate. A missing match fails the check because
                                // savedCompanion is null.
                                savedCompanion = Array.Find(serializedCheckpoint.companions, allyMatch.MatchesAllyRole);
                                probe.Check(savedCompanion != null && allyMatch.ally.IsDowned == savedCompanion.downed &&
                                          Mathf.Abs(allyMatch.ally.HealthFraction - savedCompanion.healthFraction) < 0.001f,
                                          $"{label}: restored companion state {allyMatch.ally.Role.Id}");
                                savedCompanion = null;
                                allyMatch = null;
                            }
                        }
                        finally
                        {
                            allyEnumerator.Dispose();
                        }

                        allyEnumerator = default(List<CoopCompanion>.Enumerator);
                        // Requires exactly two companions, and together with the player three
                        // different roles.
                        probe.Check(probe.game.Companions.Count == 2 && restoredRoles.Count == 3, $"{label}: restored party has three unique roles");
                        // The resume must land on the first blessing with no enemies spawned and
                        // no room transition in progress.
                        probe.Check(probe.player.ShowUpgradeChoices && ui.DevelopmentBlessingPanelVisible &&
                                  ui.DevelopmentSelectedBlessingIndex == 0 && probe.game.Enemies.Count == 0 && !probe.game.IsRoomTransitioning,
                                  $"{label}: resume returns to blessing menu without premature wave");
                        // Three checks: the same number of offers, every live offer among the
                        // saved ids, and the first three positions in the same order.
                        probe.Check(probe.game.BlessingOffers.Length == snapshot.offers.Length &&
                                  Array.TrueForAll(probe.game.BlessingOffers, snapshot.IsSavedOffer) &&
                                  Array.TrueForAll(new[] { 0, 1, 2 }, snapshot.OfferMatchesAt), $"{label}: same seeded blessing offers restored");
                        // State is already -1, so any further MoveNext returns false through the
                        // default branch.
                        return false;

                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Switches the player to another role through simulated menu input and checks the party,
        /// health, blessing stats, offers and checkpoint after the exchange.
        /// </summary>
        private sealed class RoleSwitchSequence : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;

            private object current;

            public AscentRuntimeUi ui;

            public HeroRoleId from;

            public HeroRoleId to;

            public int mode;

            public string label;

            public MainCombatPlayerProbe probe;

            /// <summary>
            /// Built in case 0 from the public fields and read by every later step and predicate.
            /// </summary>
            private RoleSwitchTarget target;

            private CoopCompanion companion;

            private RoleSwitchSample sample;

            /// <summary>
            /// Player health before the same role is submitted a second time, compared exactly in
            /// case 16.
            /// </summary>
            private float healthBeforeResubmit;

            private ExpeditionCheckpointData checkpoint;

            /// <summary>
            /// The number of horizontal moves made on the role-switch row, capped at 3 in
            /// NextRoleStep.
            /// </summary>
            private int roleStep;

            private List<CoopCompanion>.Enumerator companionEnumerator;

            private CoopCompanion ally;

            /// <summary>
            /// The number of left moves made on the blessing row, capped at 3 in NextBlessingStep.
            /// </summary>
            private int blessingStep;

            [DebuggerHidden]
            public RoleSwitchSequence(int state)
            {
                this.state = state;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get => current;
            }
            object IEnumerator.Current
            {
                [DebuggerHidden]
                get => current;
            }
            [DebuggerHidden]
            void IEnumerator.Reset() => throw new NotSupportedException();
            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }
            /// <summary>
            /// Every input follows one pattern: send the input, wait a frame, call Button(mode, 0,
            /// false), wait two more frames, then read the UI. Each step either ends the sequence
            /// or yields through Wait with the next state.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        target = new RoleSwitchTarget();
                        target.to = to;
                        target.from = from;
                        target.mode = mode;
                        // One RiftEdge stack is the reference point for the damage check in case
                        // 12.
                        probe.player.ApplyBlessing(BlessingCatalog.Get(BlessingId.RiftEdge));
                        // Sets health to 60 percent of the maximum, so with a maximum of 200
                        // health becomes 120 and the fraction 0.6, which the switch must not
                        // change.
                        probe.player.ApplyAuthoritativeHealth(probe.player.MaxHealth * 0.6f, false);
                        // The companion that currently holds the requested role; after the
                        // exchange it is expected to hold the player's old role.
                        companion = probe.game.Companions.Find(target.HasTargetRole);
                        probe.Check(companion != null, $"{label}: requested role exists in companion roster");
                        // Gives the companion a known injury, 0.42 of its health or downed when
                        // mode is 1, so that case 12 can check it survived the exchange.
                        companion.RestoreCheckpoint(0.42f, target.mode == 1);
                        sample = new RoleSwitchSample
                        {
                            scenario = label,
                            fromRole = target.from.ToString(),
                            toRole = target.to.ToString(),
                            beforeHealthFraction = probe.player.Health / probe.player.MaxHealth
                        };
                        probe.report.roleSwitchSamples.Add(sample);
                        // A vertical value of -1 moves toward the role-switch row that case 4
                        // checks; (0, 1) in case 16 moves back to the blessing row.
                        probe.MenuDirection(target.mode, 0, -1);
                        return Wait(1);

                    case 1:
                        state = -1;
                        return Wait(2);

                    case 2:
                        state = -1;
                        probe.Button(target.mode, 0, false);
                        return Wait(3);

                    case 3:
                        state = -1;
                        return Wait(4);

                    case 4:
                        state = -1;
                        probe.Check(ui.DevelopmentSelectedRoleSwitchIndex >= 0, $"{label}: device Down reaches role-switch row");
                        roleStep = 0;
                        // NextRoleStep either yields to case 5 after one move or submits and
                        // yields to case 9.
                        return NextRoleStep();

                    case 5:
                        state = -1;
                        return Wait(6);

                    case 6:
                        state = -1;
                        probe.Button(target.mode, 0, false);
                        return Wait(7);

                    case 7:
                        state = -1;
                        return Wait(8);

                    case 8:
                        state = -1;
                        // Counts the finished move and re-enters NextRoleStep, forming a loop
                        // through cases 5 to 8.
                        roleStep++;
                        return NextRoleStep();

                    case 9:
                        state = -1;
                        return Wait(10);

                    case 10:
                        state = -1;
                        probe.Button(target.mode, 0, false);
                        return Wait(11);

                    case 11:
                        state = -1;
                        return Wait(12);

                    case 12:
                        state = -1;
                        // Both fractions are taken after the exchange has had three frames to
                        // settle.
                        sample.afterHealthFraction = probe.player.Health / probe.player.MaxHealth;
                        sample.companionHealthFraction = companion.Health / companion.MaxHealth;
                        sample.companionDowned = companion.IsDowned;
                        // The party list holds the player role first, then each companion role, as
                        // strings.
                        sample.party.Add(probe.player.Role.Id.ToString());
                        companionEnumerator = probe.game.Companions.GetEnumerator();
                        try
                        {
                            while (companionEnumerator.MoveNext())
                            {
                                ally = companionEnumerator.Current;
                                sample.party.Add(ally.Role.Id.ToString());
                                ally = null;
                            }
                        }
                        finally
                        {
                            companionEnumerator.Dispose();
                        }

                        companionEnumerator = default(List<CoopCompanion>.Enumerator);
                        // The player must take the requested role and still be shown upgrade
                        // choices, so the switch does not close the menu.
                        probe.Check(probe.player.Role.Id == target.to && probe.player.ShowUpgradeChoices, $"{label}: actual role button changes player without leaving menu");
                        // A set of the three party roles must have three members, and the chosen
                        // companion must now hold the player's old role.
                        probe.Check(new HashSet<string>(sample.party).Count == 3 && companion.Role.Id == target.from,
                                  $"{label}: player and companions retain unique roles {string.Join("/", sample.party)}");
                        // A change of 0.001 or more in the health fraction, for example 0.6
                        // becoming 0.65, fails this check.
                        probe.Check(Mathf.Abs(sample.beforeHealthFraction - sample.afterHealthFraction) < 0.001f, $"{label}: switching does not heal player");
                        probe.Check(sample.companionDowned == (target.mode == 1) &&
                                  Mathf.Abs(sample.companionHealthFraction - (target.mode == 1 ? 0f : 0.42f)) < 0.001f,
                                  $"{label}: companion injury/downed state survives role exchange");
                        // The expected damage is the new role's base damage times 1.2 for one
                        // RiftEdge stack, so a base of 10 must give 12; move speed must equal the
                        // role's base value.
                        probe.Check(probe.player.GetBlessingStacks(BlessingId.RiftEdge) == 1 &&
                                  Mathf.Abs(probe.player.Damage - HeroRoleCatalog.Get(target.to).BaseDamage * 1.2f) < 0.01f &&
                                  Mathf.Abs(probe.player.MoveSpeed - HeroRoleCatalog.Get(target.to).MoveSpeed) < 0.01f,
                                  $"{label}: new role stats preserve common blessing");
                        probe.Check(Array.TrueForAll(probe.game.BlessingOffers, target.IsCompatibleWithTarget), $"{label}: offers match new role");
                        // Submitting the row again selects the role the player already has, and
                        // case 16 checks that this changes nothing.
                        healthBeforeResubmit = probe.player.Health;
                        probe.MenuSubmit(target.mode);
                        return Wait(13);

                    case 13:
                        state = -1;
                        return Wait(14);

                    case 14:
                        state = -1;
                        probe.Button(target.mode, 0, false);
                        return Wait(15);

                    case 15:
                        state = -1;
                        return Wait(16);

                    case 16:
                        state = -1;
                        // Health is compared with no tolerance, so even a tiny heal from
                        // resubmitting fails the check.
                        probe.Check(probe.player.Health == healthBeforeResubmit && companion.Role.Id == target.from, $"{label}: selecting same role does not heal or reshuffle");
                        // The checkpoint saved after the switch must name the new hero, match the
                        // current health within 0.01, and hold a companion in the old role with
                        // the injury set in case 0.
                        probe.Check(ExpeditionCheckpoint.TryLoad(out checkpoint) && checkpoint.hero == (int)target.to &&
                                  Mathf.Abs(checkpoint.playerHealth - probe.player.Health) < 0.01f &&
                                  Array.Exists(checkpoint.companions, target.MatchesSavedSource),
                                  $"{label}: checkpoint stores new role and companion state");
                        // Moves back up to the blessing row for the final navigation check.
                        probe.MenuDirection(target.mode, 0, 1);
                        return Wait(17);

                    case 17:
                        state = -1;
                        return Wait(18);

                    case 18:
                        state = -1;
                        probe.Button(target.mode, 0, false);
                        return Wait(19);

                    case 19:
                        state = -1;
                        return Wait(20);

                    case 20:
                        state = -1;
                        // A negative index means the blessing row did not receive the selection.
                        probe.Check(ui.DevelopmentSelectedBlessingIndex >= 0, $"{label}: Up returns to blessing row");
                        blessingStep = 0;
                        return NextBlessingStep();

                    case 21:
                        state = -1;
                        return Wait(22);

                    case 22:
                        state = -1;
                        probe.Button(target.mode, 0, false);
                        return Wait(23);

                    case 23:
                        state = -1;
                        return Wait(24);

                    case 24:
                        state = -1;
                        blessingStep++;
                        return NextBlessingStep();

                    default:
                        return false;
                }
            }

            /// <summary>
            /// Yielding null makes a Unity coroutine resume on the next frame, when the stored
            /// state runs.
            /// </summary>
            private bool Wait(int nextState)
            {
                current = null;
                state = nextState;
                return true;
            }

            /// <summary>
            /// Makes at most three moves toward the index equal to the target role's number. For
            /// example, from index 0 with a target of 2 it moves right twice, then submits at the
            /// third call.
            /// </summary>
            private bool NextRoleStep()
            {
                if (roleStep < 3 && ui.DevelopmentSelectedRoleSwitchIndex != (int)target.to)
                {
                    // Moves right when the target index is higher than the current selection and
                    // left otherwise.
                    probe.MenuDirection(target.mode, (int)target.to > ui.DevelopmentSelectedRoleSwitchIndex ? 1 : -1, 0);
                    return Wait(5);
                }

                // Reached either on the target index or after three moves; the submit happens in
                // both cases, and the check records whether navigation succeeded.
                probe.Check(ui.DevelopmentSelectedRoleSwitchIndex == (int)target.to, $"{label}: device navigation reaches requested role");
                probe.MenuSubmit(target.mode);
                return Wait(9);
            }

            /// <summary>
            /// Moves left up to three times until the first blessing is selected, so an index of 2
            /// reaches 0 after two rounds through cases 21 to 24.
            /// </summary>
            private bool NextBlessingStep()
            {
                if (blessingStep < 3 && ui.DevelopmentSelectedBlessingIndex != 0)
                {
                    probe.MenuDirection(target.mode, -1, 0);
                    return Wait(21);
                }

                probe.Check(ui.DevelopmentSelectedBlessingIndex == 0, $"{label}: device returns to first blessing");
                // Returning false ends the coroutine, and the state left at -1 keeps it finished.
                return false;
            }
        }
    }
}
