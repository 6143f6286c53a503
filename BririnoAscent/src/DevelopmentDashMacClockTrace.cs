/*
 * Keeps a fixed-size, static, in-memory buffer of player snapshots taken around dash,
 * hostile-attack, damage and melee events, and writes them to one log file on export. Record fills
 * a Sample between two clock reads. RecordLine, RecordDamage and RecordMelee each call Record
 * first and then fill extra fields of that same slot. Every recording method and Export return
 * early unless active is set; in the shown code active is only ever cleared, and Begin either
 * returns or throws. A separate pid:session check validates a gate release string.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Bririno.Ascent
{
    /// Native Mac dash trace. Read-only probe: copies hostile history and never authorises damage or movement.
    public static class DevelopmentDashMacClockTrace
    {
        /// <summary>
        /// Evaluated once, when the class is first used: the trace needs manual play review plus
        /// all four command-line flags, so later argument changes have no effect.
        /// </summary>
        static readonly bool Requested = DevelopmentStorageScope.ManualPlayReview && Has("-ascentBossSweepPlayerFloorSmoke") && Has("-ascentBossSweepFollowDash") && Has("-ascentDashFirstStepTrace") && Has("-ascentDashMacClockTrace");
        /// <summary>
        /// Exact, case-sensitive match against a whole argument; a flag with an appended value such
        /// as "=1" does not count.
        /// </summary>
        static bool Has(string flag) => Array.IndexOf(Environment.GetCommandLineArgs(), flag) >= 0;
        const int Capacity = 4096;
        static Sample[] samples;
        static int count, overflow;
        static Timebase timebase;
        /// <summary>
        /// Export measures every sample's fromBeginNs against this calibration's Before value.
        /// </summary>
        static Calibration begin;
        static bool active;

        public static bool Active => active;
        public static bool RecordingGateRequested => Requested && Has("-ascentDashMacClockGate");
        public static bool RecordingGateAccepted { get; private set; }

        /// <summary>
        /// Acceptance is reset first so an earlier result cannot carry into a new wait; when the
        /// gate is requested it only logs that native Mac is required and finishes without
        /// accepting.
        /// </summary>
        public static System.Collections.IEnumerator WaitForRecordingStart()
        {
            RecordingGateAccepted = false;
            if (!RecordingGateRequested) yield break;
            Debug.LogWarning("[DashTraceGateReleased] accepted=False nativeMacRequired=True");
            yield break;
        }

        public static string GatePayload(int pid, string session) => pid + ":" + session;

        /// <summary>
        /// Requires a positive pid and a session of exactly 32 hex digits with no hyphens (Guid "N"
        /// format); the value is trimmed, so a trailing newline still matches, while a null value
        /// yields null and fails.
        /// </summary>
        public static bool GateReleaseMatches(string value, int pid, string session)
        {
            return pid > 0 && Guid.TryParseExact(session, "N", out _) && value?.Trim() == GatePayload(pid, session);
        }

        /// <summary>
        /// Every clock read goes through here and it always throws, so Calibrate and each Record
        /// path throw if reached.
        /// </summary>
        static ulong ReadClock()
        {
            throw new PlatformNotSupportedException("Native Mac player clock required.");
        }
        public static void Begin()
        {
            if (!Requested) return;
            if (active) throw new InvalidOperationException("Clock trace already active.");
            throw new PlatformNotSupportedException("Clock trace is limited to an explicit native Mac player probe.");
        }

        /// <summary>
        /// UTC is read between two clock reads so the pair brackets it; the export reports the
        /// bracket width, not UTC accuracy.
        /// </summary>
        static Calibration Calibrate()
        {
            var before = ReadClock();
            var utc = DateTime.UtcNow.Ticks;
            var after = ReadClock();
            return new Calibration { Before = before, After = after, UtcTicks = utc };
        }

        /// <summary>
        /// Drops the call when inactive or without a player; at capacity it counts the loss in
        /// overflow instead of overwriting older samples.
        /// </summary>
        public static void Record(string phase, PlayerHero player, int source = 0, int sequence = 0, string sequenceKind = "none")
        {
            if (!active || player == null) return;
            if (count == Capacity) { overflow++; return; }
            samples[count] = new Sample {
                Clock = ReadClock(), Frame = Time.frameCount, Phase = phase, Actor = player.GetInstanceID(),
                Source = source, Sequence = sequence, SequenceKind = sequenceKind, Position = player.transform.position,
                Delta = Time.deltaTime, Health = player.Health, Travel = player.DevelopmentDashTravelRemaining,
                Dashing = player.IsDashing, Protected = player.DevelopmentDashInvulnerable
            };
            // The second clock read comes after all fields are gathered, so Clock to After covers
            // the snapshot itself; count advances only once the slot is complete.
            samples[count].After = ReadClock(); count++;
        }

        /// <summary>
        /// Records only when this side is not the network authority, then copies attack geometry
        /// into the slot Record just filled.
        /// </summary>
        public static void RecordLine(string phase, PlayerHero player, HostileAttackRecord attack, bool networkAuthority)
        {
            if (!active || player == null || networkAuthority) return;
            int index = count;
            Record(phase, player, 0, attack.Sequence, "hostile-history");
            // An unchanged count means Record dropped the sample (inactive or full), so there is
            // no slot to extend.
            if (count == index) return;
            // Sample is a struct, so the slot is taken by reference; a plain local would change a
            // copy and leave the buffer untouched.
            ref var sample = ref samples[count - 1];
            sample.Action = (byte)attack.Action; sample.GeometryKnown = true;
            // Contact is the attack's own hit test at the recorded player position; the hit detail
            // is discarded, and After is re-read below so the span includes this test.
            sample.Contact = attack.TryHit(sample.Position, out _);
            sample.Origin = attack.Origin; sample.Direction = attack.DirectionOrEnd;
            sample.Length = attack.Length; sample.Radius = attack.Radius;
            sample.After = ReadClock();
        }

        public static void RecordDamage(PlayerHero player, float amount, Vector3 origin, NetworkEnemyAction action)
        {
            if (!active || player == null) return;
            int index = count;
            Record("take-damage-entry", player);
            if (count == index) return;
            ref var sample = ref samples[count - 1];
            sample.Amount = amount; sample.Origin = origin; sample.Action = (byte)action; sample.After = ReadClock();
        }

        // Authority-side melee exposure. This copies the exact EnemyAgent decision and request values and does not authorise damage.
        public static void RecordMelee(string phase, PlayerHero player, int source, int sequence, int bossSequence, Vector3 origin, float decisionDistance, float decisionRange, float windup, float amount)
        {
            if (!active || player == null) return;
            int index = count;
            Record(phase, player, source, sequence, "enemy-melee");
            if (count == index) return;
            ref var sample = ref samples[count - 1];
            sample.CallSite = "EnemyAgent.DamageLockedTarget"; sample.ObservedAction = 1; sample.Action = 1; sample.BossSequence = bossSequence;
            sample.Origin = origin; sample.Amount = amount; sample.DecisionDistance = decisionDistance; sample.DecisionRange = decisionRange;
            // Contact comes from the copied decision values: distance 2.0 against range 2.5 gives
            // true, and equal values also count as contact.
            sample.Windup = windup; sample.GeometryKnown = true; sample.Contact = decisionDistance <= decisionRange; sample.After = ReadClock();
        }

        public static double IntervalNs(ulong before, ulong after, uint numer, uint denom)
        {
            // Returns -1 as the invalid marker for an unset start (0), a clock that went
            // backwards, or a zero timebase term.
            if (before == 0 || after < before || numer == 0 || denom == 0) return -1;
            // Subtraction happens in ulong before conversion, so ticks near ulong.MaxValue keep
            // exact differences; 10 to 13 with 125/3 gives 3*125/3 = 125 ns.
            return (double)(after - before) * numer / denom;
        }

        /// <summary>
        /// Self-test without a native clock: seven interval cases and six gate cases, matching the
        /// 13 it logs and returns.
        /// </summary>
        public static int ValidateIntervals()
        {
            if (IntervalNs(10, 13, 125, 3) != 125
                || IntervalNs(10, 10, 1, 1) != 0 || IntervalNs(0, 13, 1, 1) != -1
                || IntervalNs(13, 10, 1, 1) != -1 || IntervalNs(10, 13, 0, 1) != -1 || IntervalNs(10, 13, 1, 0) != -1
                || IntervalNs(ulong.MaxValue - 3, ulong.MaxValue, 2, 1) != 6)
                throw new InvalidOperationException("Mac clock synthetic conversion failed.");
            const string session = "1234567890abcdef1234567890abcdef";
            if (!GateReleaseMatches("42:1234567890abcdef1234567890abcdef\n", 42, session)
                || GateReleaseMatches("41:1234567890abcdef1234567890abcdef", 42, session)
                || GateReleaseMatches("42:00000000000000000000000000000000", 42, session)
                || GateReleaseMatches("42:1234567890abcdef1234567890abcdef", 0, session)
                || GateReleaseMatches("42:bad", 42, "bad") || GateReleaseMatches(null, 42, session))
                throw new InvalidOperationException("Mac preparation gate synthetic scope check failed.");
            Debug.Log("[DashMacClockValidation] syntheticChecks=13 nativeClockTest=False presentFrameMatch=False");
            return 13;
        }

        public static void Export()
        {
            if (!active) return;
            var end = Calibrate();
            // Clearing active first makes any further Record call return early instead of writing
            // into the buffer being exported.
            active = false;
            var text = new StringBuilder();
            text.AppendLine(FormattableString.Invariant($"[DashMacClockHeader] schema=1 pid={System.Diagnostics.Process.GetCurrentProcess().Id} count={count} overflow={overflow} numer={timebase.Numer} denom={timebase.Denom} clock=mach_absolute_time utcClock=DateTime.UtcNow readOnly=True buffered=True presentFrameMatch=False utcAccuracyUnknown=True frameTimingClockMatch=False"));
            AppendCalibration("begin", begin, text); AppendCalibration("end", end, text);
            for (int i = 0; i < count; i++)
            {
                var s = samples[i];
                // Spans print -1 wherever IntervalNs rejects its input; invariant formatting with
                // round-trip floats keeps values parseable on any locale.
                text.AppendLine(FormattableString.Invariant($"[DashMacClockSample] index={i} mach={s.Clock} after={s.After} snapshotSpanNs={IntervalNs(s.Clock, s.After, timebase.Numer, timebase.Denom):R} fromBeginNs={IntervalNs(begin.Before, s.Clock, timebase.Numer, timebase.Denom):R} frame={s.Frame} phase={s.Phase} actor={s.Actor} source={s.Source} sequence={s.Sequence} sequenceKind={s.SequenceKind} action={s.Action} position={s.Position:R} delta={s.Delta:R} health={s.Health:R} travel={s.Travel:R} dashing={s.Dashing} protected={s.Protected} geometryKnown={s.GeometryKnown} contact={s.Contact} origin={s.Origin:R} direction={s.Direction:R} length={s.Length:R} radius={s.Radius:R} amount={s.Amount:R} callSite={s.CallSite ?? "none"} observedAction={s.ObservedAction} bossSequence={s.BossSequence} decisionDistance={s.DecisionDistance:R} decisionRange={s.DecisionRange:R} windup={s.Windup:R}"));
            }
            var directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "DashMacClockTrace");
            Directory.CreateDirectory(directory);
            // A fresh GUID name gives each export its own file instead of overwriting an earlier
            // one.
            var path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".log");
            File.WriteAllText(path, text.ToString());
            // The buffer is released after writing; count and overflow are still read by the log
            // line below.
            samples = null;
            Debug.Log($"[DashMacClockExport] count={count} overflow={overflow} path={path} presentFrameMatch=False exportedAfterProbe=True");
        }

        static void AppendCalibration(string label, Calibration value, StringBuilder text) =>
            text.AppendLine(FormattableString.Invariant($"[DashMacClockCalibration] label={label} before={value.Before} after={value.After} utcTicks={value.UtcTicks} utc={new DateTime(value.UtcTicks, DateTimeKind.Utc):O} bracketNs={IntervalNs(value.Before, value.After, timebase.Numer, timebase.Denom):R} bracketOnlyNotUtcAccuracy=True"));
        struct Calibration { public ulong Before, After; public long UtcTicks; }
        /// <summary>
        /// Geometry, damage and melee fields keep their defaults unless a specialised Record method
        /// fills them; GeometryKnown marks samples whose contact was computed.
        /// </summary>
        struct Sample { public ulong Clock, After; public int Frame, Actor, Source, Sequence, Action; public string Phase, SequenceKind; public Vector3 Position, Origin, Direction; public float Delta, Health, Travel, Length, Radius, Amount, DecisionDistance, DecisionRange, Windup; public int BossSequence, ObservedAction; public string CallSite; public bool Dashing, Protected, GeometryKnown, Contact; }
        struct Timebase { public uint Numer, Denom; }
    }
}
