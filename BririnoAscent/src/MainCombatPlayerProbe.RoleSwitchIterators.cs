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
        [StructLayout(LayoutKind.Auto)]
        private struct vv
        {
            public string label;
            public CharacterVisual visual;
            public float maxAuraError;
            public int auraSamples;
        }

        private IEnumerator RoleSwitchSteps(AscentRuntimeUi ui, HeroRoleId from, HeroRoleId to, int mode, string label)
        {
            return new wm(0) { mfl = this, ui = ui, from = from, to = to, mode = mode, label = label };
        }

        private IEnumerator RoleResumeSteps(AscentRuntimeUi ui, string label)
        {
            return new wl(0) { mew = this, ui = ui, label = label };
        }

        [Serializable]
        private sealed class vq
        {
            public static readonly vq lmz = new vq();
            public static Predicate<CoopCompanion> lnb;
            public static Converter<BlessingDefinition, BlessingId> lnc;
            public static Predicate<CoopCompanion> lnd;

            internal bool lnu(CoopCompanion companion) => companion.IsDowned;
            internal BlessingId lnv(BlessingDefinition blessing) => blessing.Id;
            internal bool lnw(CoopCompanion companion) => companion == null;
        }

        private sealed class vr
        {
            public HeroRoleId to;
            public HeroRoleId from;
            public int mode;

            internal bool lon(CoopCompanion companion) => companion.Role.Id == to;
            internal bool loo(BlessingDefinition blessing) => blessing.IsCompatible(to);
            internal bool lop(CheckpointCompanion saved) => saved.role == (int)from && saved.downed == (mode == 1) &&
                                                            Mathf.Abs(saved.healthFraction - (mode == 1 ? 0f : 0.42f)) < 0.001f;
        }

        private sealed class vs
        {
            public MainCombatPlayerProbe loq;
            public BlessingId[] offers;
            public HeroRoleId expectedRole;

            internal bool lor(BlessingDefinition blessing) => Array.IndexOf(offers, blessing.Id) >= 0;
            internal bool los(int index) => index < offers.Length && loq.game.BlessingOffers[index].Id == offers[index];
        }

        private sealed class vt
        {
            public CoopCompanion ally;

            internal bool lot(CheckpointCompanion saved) => saved.role == (int)ally.Role.Id;
        }

        private sealed partial class wl : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int meu;
            private object mev;
            public MainCombatPlayerProbe mew;
            public AscentRuntimeUi ui;
            public string label;
            private vs mex;
            private ExpeditionCheckpointData mey;
            private ExpeditionCheckpointData mez;
            private CoopCompanion[] mfa;
            private float mfb;
            private float mfc;
            private HashSet<HeroRoleId> mfd;
            private List<CoopCompanion>.Enumerator mfe;
            private CoopCompanion mff;
            private List<CoopCompanion>.Enumerator mfg;
            private vt mfh;
            private CheckpointCompanion mfi;

            [DebuggerHidden]
            public wl(int meu)
            {
                this.meu = meu;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get => mev;
            }
            object IEnumerator.Current
            {
                [DebuggerHidden]
                get => mev;
            }
            [DebuggerHidden]
            void IEnumerator.Reset() => throw new NotSupportedException();
            bool IEnumerator.MoveNext()
            {
                switch (meu)
                {
                    case 0:
                        meu = -1;
                        mex = new vs();
                        mex.loq = mew;
                        // If no companion matches the predicate, companion 1 is forced into a
                        // checkpointed state with zero health fraction. The saved checkpoint then
                        // always carries at least one injured or downed ally to verify after
                        // resume.
                        if (!mew.game.Companions.Exists(vq.lnb ?? (vq.lnb = new Predicate<CoopCompanion>(vq.lmz.lnu)))) mew.game.Companions[1].RestoreCheckpoint(0f, true);

                        // Saves at the blessing-selection stage. The resume checks below expect
                        // the blessing menu, the first blessing selected, no enemies and no room
                        // transition.
                        ExpeditionCheckpoint.Save(mew.game, ExpeditionCheckpointStage.BlessingSelection);
                        mew.Check(ExpeditionCheckpoint.TryLoad(out mey), $"{label}: changed-role checkpoint available");
                        // Round-trips the loaded checkpoint through JSON so the resume below works
                        // from a detached, serialized copy rather than the object TryLoad
                        // returned. This matches what a real save file would hand back.
                        mez = JsonUtility.FromJson<ExpeditionCheckpointData>(JsonUtility.ToJson(mey));

                        // Captures offer ids, companion instances, role, damage and move speed
                        // before RestartRun wipes the live run. All later comparisons are against
                        // these snapshots.
                        mex.offers = Array.ConvertAll(mew.game.BlessingOffers, vq.lnc ?? (vq.lnc = new Converter<BlessingDefinition, BlessingId>(vq.lmz.lnv)));
                        mfa = mew.game.Companions.ToArray();
                        mex.expectedRole = mew.player.Role.Id;
                        mfb = mew.player.Damage;
                        mfc = mew.player.MoveSpeed;
                        mew.game.RestartRun();
                        mev = null;
                        meu = 1;
                        return true;

                    case 1:
                        meu = -1;
                        mev = null;
                        meu = 2;
                        return true;

                    case 2:
                        meu = -1;
                        // The companion array captured before restart must contain only destroyed
                        // instances. Otherwise the resume could pass by reusing stale objects
                        // instead of rebuilding them from the checkpoint.
                        mew.Check(mew.game.ChoosingHero && mew.game.Companions.Count == 0 &&
                                  Array.TrueForAll(mfa, vq.lnd ?? (vq.lnd = new Predicate<CoopCompanion>(vq.lmz.lnw))),
                                  $"{label}: restart destroys old companion instances before resume");
                        // Writes the serialized copy back as the stored checkpoint. The cache is
                        // then invalidated so ContinueCheckpoint reads this data rather than a
                        // cached earlier load.
                        SaveGameRepository.SetCheckpoint(mez);
                        ExpeditionCheckpoint.InvalidateCache();
                        mew.Check(mew.game.ContinueCheckpoint(), $"{label}: production ContinueCheckpoint accepts serialized role switch");
                        mfe = mew.game.Companions.GetEnumerator();
                        try
                        {
                            while (mfe.MoveNext())
                            {
                                mff = mfe.Current;
                                // Disables the restored companions so their own updates cannot
                                // change health or downed state during the frames before the
                                // comparison in state 4.
                                mff.enabled = false;
                                mff = null;
                            }
                        }
                        finally
                        {
                            mfe.Dispose();
                        }

                        mfe = default(List<CoopCompanion>.Enumerator);
                        mev = null;
                        meu = 3;
                        return true;

                    case 3:
                        meu = -1;
                        mev = null;
                        meu = 4;
                        return true;

                    case 4:
                        meu = -1;
                        mew.activeResumeSample = new RoleResumeSample
                        {
                            scenario = label,
                            restoredRole = mew.player.Role.Id.ToString(),
                            restoredHealth = mew.player.Health,
                            restoredMaxHealth = mew.player.MaxHealth,
                            restoredWave = mew.game.Wave,
                            restoredCompanions = mew.game.Companions.Count
                        };
                        mew.report.roleResumeSamples.Add(mew.activeResumeSample);
                        mew.Check(mew.player.Role.Id == mex.expectedRole && mew.game.Wave == mez.wave &&
                                  mew.game.RunSeed == mez.seed && mew.game.RouteHistory.Count == mez.route.Length &&
                                  mew.game.Shards == mez.shards,
                                  $"{label}: restored role and expedition identity match saved run");
                        // Damage and speed are compared against pre-restart values, so
                        // blessing-derived stats must be rebuilt, not taken from role defaults.
                        // The RiftEdge stack count must be exactly 1, never doubled by re-applying
                        // blessings on load.
                        mew.Check(Mathf.Abs(mew.player.Health - mez.playerHealth) < 0.01f &&
                                  Mathf.Abs(mew.player.Damage - mfb) < 0.01f &&
                                  Mathf.Abs(mew.player.MoveSpeed - mfc) < 0.01f &&
                                  mew.player.GetBlessingStacks(BlessingId.RiftEdge) == 1,
                                  $"{label}: restored health and blessing-derived stats match");
                        // The set starts with the player's role and adds each companion's role.
                        // Three distinct entries with two companions means no role is duplicated
                        // across the party.
                        mfd = new HashSet<HeroRoleId> { mew.player.Role.Id };
                        mfg = mew.game.Companions.GetEnumerator();
                        try
                        {
                            while (mfg.MoveNext())
                            {
                                mfh = new vt();
                                mfh.ally = mfg.Current;
                                mfd.Add(mfh.ally.Role.Id);
                                // Matches each live companion to its saved entry through the
                                // closure predicate. A missing match fails the check because mfi
                                // is null.
                                mfi = Array.Find(mez.companions, mfh.lot);
                                mew.Check(mfi != null && mfh.ally.IsDowned == mfi.downed &&
                                          Mathf.Abs(mfh.ally.HealthFraction - mfi.healthFraction) < 0.001f,
                                          $"{label}: restored companion state {mfh.ally.Role.Id}");
                                mfi = null;
                                mfh = null;
                            }
                        }
                        finally
                        {
                            mfg.Dispose();
                        }

                        mfg = default(List<CoopCompanion>.Enumerator);
                        mew.Check(mew.game.Companions.Count == 2 && mfd.Count == 3, $"{label}: restored party has three unique roles");
                        mew.Check(mew.player.ShowUpgradeChoices && ui.DevelopmentBlessingPanelVisible &&
                                  ui.DevelopmentSelectedBlessingIndex == 0 && mew.game.Enemies.Count == 0 && !mew.game.IsRoomTransitioning,
                                  $"{label}: resume returns to blessing menu without premature wave");
                        // Offers must match by count and by content. The fixed indices 0 to 2
                        // assume a three-offer menu, consistent with the seeded run producing the
                        // same offers.
                        mew.Check(mew.game.BlessingOffers.Length == mex.offers.Length &&
                                  Array.TrueForAll(mew.game.BlessingOffers, new Predicate<BlessingDefinition>(mex.lor)) &&
                                  Array.TrueForAll(new[] { 0, 1, 2 }, new Predicate<int>(mex.los)), $"{label}: same seeded blessing offers restored");
                        return false;

                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Drives one role-switch scenario through simulated device input. Every input is followed
        /// by yields so the UI can process it. mode selects the input device, and mode 1 also puts
        /// the companion into the downed case.
        /// </summary>
        private sealed class wm : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;

            private object current;

            public AscentRuntimeUi ui;

            public HeroRoleId from;

            public HeroRoleId to;

            public int mode;

            public string label;

            public MainCombatPlayerProbe mfl;

            private vr closure;

            private CoopCompanion companion;

            private RoleSwitchSample sample;

            private float healthBeforeResubmit;

            private ExpeditionCheckpointData checkpoint;

            private int roleStep;

            private List<CoopCompanion>.Enumerator companionEnumerator;

            private CoopCompanion ally;

            private int blessingStep;

            [DebuggerHidden]
            public wm(int state)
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
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        closure = new vr();
                        closure.to = to;
                        closure.from = from;
                        closure.mode = mode;
                        // One RiftEdge blessing and 60% health are set up first. The later checks
                        // then prove that switching neither heals the player nor drops shared
                        // blessings.
                        mfl.player.ApplyBlessing(BlessingCatalog.Get(BlessingId.RiftEdge));
                        mfl.player.ApplyAuthoritativeHealth(mfl.player.MaxHealth * 0.6f, false);
                        companion = mfl.game.Companions.Find(new Predicate<CoopCompanion>(closure.lon));
                        mfl.Check(companion != null, $"{label}: requested role exists in companion roster");
                        // Uses 0.42 as a recognizable health fraction. In mode 1 the companion is
                        // restored downed and is expected to read 0 health fraction after the
                        // swap.
                        companion.RestoreCheckpoint(0.42f, closure.mode == 1);
                        sample = new RoleSwitchSample
                        {
                            scenario = label,
                            fromRole = closure.from.ToString(),
                            toRole = closure.to.ToString(),
                            beforeHealthFraction = mfl.player.Health / mfl.player.MaxHealth
                        };
                        mfl.report.roleSwitchSamples.Add(sample);
                        // Moves down (vertical -1) from the blessing row to the role-switch row.
                        // The button press in state 2 follows two frames later.
                        mfl.MenuDirection(closure.mode, 0, -1);
                        return Wait(1);

                    case 1:
                        state = -1;
                        return Wait(2);

                    case 2:
                        state = -1;
                        mfl.Button(closure.mode, 0, false);
                        return Wait(3);

                    case 3:
                        state = -1;
                        return Wait(4);

                    case 4:
                        state = -1;
                        mfl.Check(ui.DevelopmentSelectedRoleSwitchIndex >= 0, $"{label}: device Down reaches role-switch row");
                        roleStep = 0;
                        return NextRoleStep();

                    case 5:
                        state = -1;
                        return Wait(6);

                    case 6:
                        state = -1;
                        mfl.Button(closure.mode, 0, false);
                        return Wait(7);

                    case 7:
                        state = -1;
                        return Wait(8);

                    case 8:
                        state = -1;
                        roleStep++;
                        return NextRoleStep();

                    case 9:
                        state = -1;
                        return Wait(10);

                    case 10:
                        state = -1;
                        mfl.Button(closure.mode, 0, false);
                        return Wait(11);

                    case 11:
                        state = -1;
                        return Wait(12);

                    case 12:
                        state = -1;
                        sample.afterHealthFraction = mfl.player.Health / mfl.player.MaxHealth;
                        sample.companionHealthFraction = companion.Health / companion.MaxHealth;
                        sample.companionDowned = companion.IsDowned;
                        sample.party.Add(mfl.player.Role.Id.ToString());
                        companionEnumerator = mfl.game.Companions.GetEnumerator();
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
                        mfl.Check(mfl.player.Role.Id == closure.to && mfl.player.ShowUpgradeChoices, $"{label}: actual role button changes player without leaving menu");
                        mfl.Check(new HashSet<string>(sample.party).Count == 3 && companion.Role.Id == closure.from,
                                  $"{label}: player and companions retain unique roles {string.Join("/", sample.party)}");
                        mfl.Check(Mathf.Abs(sample.beforeHealthFraction - sample.afterHealthFraction) < 0.001f, $"{label}: switching does not heal player");
                        mfl.Check(sample.companionDowned == (closure.mode == 1) &&
                                  Mathf.Abs(sample.companionHealthFraction - (closure.mode == 1 ? 0f : 0.42f)) < 0.001f,
                                  $"{label}: companion injury/downed state survives role exchange");
                        // Expected damage is the target role's base damage times 1.2, the single
                        // RiftEdge stack. For example, base damage 10 should give 12. Move speed
                        // takes the role value unchanged.
                        mfl.Check(mfl.player.GetBlessingStacks(BlessingId.RiftEdge) == 1 &&
                                  Mathf.Abs(mfl.player.Damage - HeroRoleCatalog.Get(closure.to).BaseDamage * 1.2f) < 0.01f &&
                                  Mathf.Abs(mfl.player.MoveSpeed - HeroRoleCatalog.Get(closure.to).MoveSpeed) < 0.01f,
                                  $"{label}: new role stats preserve common blessing");
                        mfl.Check(Array.TrueForAll(mfl.game.BlessingOffers, new Predicate<BlessingDefinition>(closure.loo)), $"{label}: offers match new role");
                        // Records health before submitting the role the player now holds.
                        // Re-selecting the current role must leave health exactly unchanged, so
                        // exact equality is used.
                        healthBeforeResubmit = mfl.player.Health;
                        mfl.MenuSubmit(closure.mode);
                        return Wait(13);

                    case 13:
                        state = -1;
                        return Wait(14);

                    case 14:
                        state = -1;
                        mfl.Button(closure.mode, 0, false);
                        return Wait(15);

                    case 15:
                        state = -1;
                        return Wait(16);

                    case 16:
                        state = -1;
                        mfl.Check(mfl.player.Health == healthBeforeResubmit && companion.Role.Id == closure.from, $"{label}: selecting same role does not heal or reshuffle");
                        // The checkpoint is expected to be rewritten by the switch itself: the new
                        // hero id, current health and the swapped companion's state must already
                        // be saved without an explicit Save call.
                        mfl.Check(ExpeditionCheckpoint.TryLoad(out checkpoint) && checkpoint.hero == (int)closure.to &&
                                  Mathf.Abs(checkpoint.playerHealth - mfl.player.Health) < 0.01f &&
                                  Array.Exists(checkpoint.companions, new Predicate<CheckpointCompanion>(closure.lop)),
                                  $"{label}: checkpoint stores new role and companion state");
                        // Moves up (vertical +1) back to the blessing row before the horizontal
                        // steps in NextBlessingStep.
                        mfl.MenuDirection(closure.mode, 0, 1);
                        return Wait(17);

                    case 17:
                        state = -1;
                        return Wait(18);

                    case 18:
                        state = -1;
                        mfl.Button(closure.mode, 0, false);
                        return Wait(19);

                    case 19:
                        state = -1;
                        return Wait(20);

                    case 20:
                        state = -1;
                        mfl.Check(ui.DevelopmentSelectedBlessingIndex >= 0, $"{label}: Up returns to blessing row");
                        blessingStep = 0;
                        return NextBlessingStep();

                    case 21:
                        state = -1;
                        return Wait(22);

                    case 22:
                        state = -1;
                        mfl.Button(closure.mode, 0, false);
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
            /// Every yield returns null, so each resume is one frame later. The next state number
            /// is stored before returning.
            /// </summary>
            private bool Wait(int nextState)
            {
                current = null;
                state = nextState;
                return true;
            }

            /// <summary>
            /// Steps horizontally toward the target role index, at most three presses. The
            /// direction depends on whether the target is right or left of the current selection.
            /// If it is still not reached, the check fails but the run continues and submits
            /// anyway.
            /// </summary>
            private bool NextRoleStep()
            {
                if (roleStep < 3 && ui.DevelopmentSelectedRoleSwitchIndex != (int)closure.to)
                {
                    mfl.MenuDirection(closure.mode, (int)closure.to > ui.DevelopmentSelectedRoleSwitchIndex ? 1 : -1, 0);
                    return Wait(5);
                }

                mfl.Check(ui.DevelopmentSelectedRoleSwitchIndex == (int)closure.to, $"{label}: device navigation reaches requested role");
                mfl.MenuSubmit(closure.mode);
                return Wait(9);
            }

            /// <summary>
            /// Presses left up to three times until the first blessing is selected, then ends the
            /// coroutine with a check instead of looping indefinitely.
            /// </summary>
            private bool NextBlessingStep()
            {
                if (blessingStep < 3 && ui.DevelopmentSelectedBlessingIndex != 0)
                {
                    mfl.MenuDirection(closure.mode, -1, 0);
                    return Wait(21);
                }

                mfl.Check(ui.DevelopmentSelectedBlessingIndex == 0, $"{label}: device returns to first blessing");
                return false;
            }
        }
    }
}
