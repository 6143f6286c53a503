/*
 * Gathers contact reports for one action, keyed by source client and action sequence, and presents
 * them as a single ring pulse followed by one impact per target. Enqueue creates or extends a
 * batch in a static table and creates a persistent host object on first use. That host's
 * LateUpdate flushes batches whose short hold has passed, ordered by client then sequence, and
 * Flush draws each batch's targets in ascending id order. Contacts that arrive after the pulse are
 * drawn on the next LateUpdate without a second pulse, and emptied batches are dropped once their
 * expiry passes. Static counters record each outcome for the development probe and reset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Local presentation barrier for Bram's one action ordinal. Authoritative
    /// contacts may arrive in any transport order; all contacts converge on one
    /// pulse, then present in deterministic target-entity order.
    /// </summary>
    public sealed class BramSecondaryImpactCoordinator : MonoBehaviour
    {
        /// <summary>
        /// Identifies a batch by value; Equals and GetHashCode both combine the two fields, so the
        /// struct works as a dictionary key.
        /// </summary>
        private readonly struct BatchKey : System.IEquatable<BatchKey>
        {
            public readonly ulong ClientId; public readonly int ActionSequence;
            public BatchKey(ulong clientId, int actionSequence)
            { ClientId = clientId; ActionSequence = actionSequence; }
            public bool Equals(BatchKey other) => ClientId == other.ClientId && ActionSequence == other.ActionSequence;
            public override bool Equals(object obj) => obj is BatchKey key && Equals(key);
            public override int GetHashCode() => System.HashCode.Combine(ClientId, ActionSequence);
        }
        private readonly struct Contact
        {
            public readonly ulong TargetId; public readonly Vector3 Point;
            public Contact(ulong targetId, Vector3 point) { TargetId = targetId; Point = point; }
        }
        /// <summary>
        /// Mutable per-action state. Origin, Direction and Color come from the first contact and
        /// are not updated by later ones. Pending holds contacts not yet drawn and Presented holds
        /// target ids already drawn, so a target is accepted at most once per batch.
        /// </summary>
        private sealed class Batch
        {
            public Vector3 Origin, Direction;
            public Color Color;
            public float DueAt, ExpiresAt, MaximumAge;
            public bool PulsePresented;
            public readonly Dictionary<ulong, Contact> Pending = new Dictionary<ulong, Contact>();
            public readonly HashSet<ulong> Presented = new HashSet<ulong>();
        }

        /// <summary>
        /// Static, so every caller shares one table with the single host instance.
        /// </summary>
        private static readonly Dictionary<BatchKey, Batch> Batches = new Dictionary<BatchKey, Batch>();
        private static BramSecondaryImpactCoordinator instance;

        public static int BatchesCreated { get; private set; }
        public static int PulsesPresented { get; private set; }
        public static int ContactsPresented { get; private set; }
        public static int DuplicateContactsRejected { get; private set; }
        public static int OrderedFlushes { get; private set; }
        public static int LateContactsPresented { get; private set; }
        public static int LateBatchesSkipped { get; private set; }
        /// <summary>
        /// Largest age seen across all accepted contacts since the last reset.
        /// </summary>
        public static float MaximumPresentationAge { get; private set; }
        /// <summary>
        /// Comma-joined target ids from the most recent flush, in drawn order.
        /// </summary>
        public static string LastOrderedTargetSignature { get; private set; } = string.Empty;

        /// <summary>
        /// Returns true only when the contact is newly queued. The age is folded into the batch and
        /// global maxima; for example, ages 0.02 then 0.04 leave MaximumAge at 0.04.
        /// </summary>
        public static bool Enqueue(ulong sourceClientId, int actionSequence,
            ulong targetNetworkObjectId, Vector3 origin, Vector3 point,
            Vector3 direction, Color color, float age)
        {
            // Sequences of zero or below, and ages of 0.72 or more, are counted as skipped before
            // any batch or host exists.
            if (actionSequence <= 0 || age >= 0.72f)
            {
                LateBatchesSkipped++;
                return false;
            }
            EnsureInstance();
            var key = new BatchKey(sourceClientId, actionSequence);
            // The first contact for a key fixes the pulse origin, direction and color. It sets
            // DueAt 0.045 later, so contacts from the same action that arrive within that window
            // are drawn in the same sorted flush; ExpiresAt is set 1.5 after creation.
            if (!Batches.TryGetValue(key, out Batch batch))
            {
                batch = new Batch
                {
                    Origin = origin, Direction = direction, Color = color,
                    DueAt = Time.realtimeSinceStartup + 0.045f,
                    ExpiresAt = Time.realtimeSinceStartup + 1.5f,
                    MaximumAge = age
                };
                Batches[key] = batch;
                BatchesCreated++;
            }
            // Checking both sets rejects a repeat whether the earlier copy is still pending or
            // already drawn.
            if (batch.Pending.ContainsKey(targetNetworkObjectId)
                || batch.Presented.Contains(targetNetworkObjectId))
            {
                DuplicateContactsRejected++;
                return false;
            }
            batch.Pending[targetNetworkObjectId] = new Contact(targetNetworkObjectId, point);
            batch.MaximumAge = Mathf.Max(batch.MaximumAge, age);
            MaximumPresentationAge = Mathf.Max(MaximumPresentationAge, age);
            // Once the pulse has been drawn, a newcomer is made due immediately, so the next
            // LateUpdate draws it alone without waiting out a new hold window.
            if (batch.PulsePresented)
            {
                batch.DueAt = Time.realtimeSinceStartup;
                LateContactsPresented++;
            }
            return true;
        }

        /// <summary>
        /// Creates the host on first use and keeps it across scene loads so LateUpdate keeps
        /// flushing. A destroyed host compares equal to null and is recreated.
        /// </summary>
        private static void EnsureInstance()
        {
            if (instance != null) return;
            var host = new GameObject("Bram Secondary Impact Coordinator");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<BramSecondaryImpactCoordinator>();
        }

        /// <summary>
        /// Keys are collected first because removing entries while enumerating the dictionary would
        /// throw.
        /// </summary>
        private void LateUpdate()
        {
            float now = Time.realtimeSinceStartup;
            var due = new List<BatchKey>();
            var expired = new List<BatchKey>();
            foreach (var item in Batches)
            {
                // A batch is either due (contacts pending past DueAt) or expired (nothing pending
                // past ExpiresAt), never both in one pass. So a batch flushed now can only be
                // removed on a later frame.
                if (item.Value.Pending.Count > 0 && item.Value.DueAt <= now) due.Add(item.Key);
                if (item.Value.Pending.Count == 0 && item.Value.ExpiresAt <= now) expired.Add(item.Key);
            }
            // Sorting by client then sequence gives a fixed draw order across batches that became
            // due in the same frame, independent of dictionary order.
            due.Sort((left, right) => left.ClientId != right.ClientId
                ? left.ClientId.CompareTo(right.ClientId)
                : left.ActionSequence.CompareTo(right.ActionSequence));
            foreach (var key in due) Flush(Batches[key]);
            foreach (var key in expired) Batches.Remove(key);
        }

        /// <summary>
        /// Draws the pulse once per batch, then every pending contact in ascending target id order.
        /// Each id moves to Presented and Pending is emptied. An empty batch is a no-op and counts
        /// no flush.
        /// </summary>
        private static void Flush(Batch batch)
        {
            if (batch.Pending.Count == 0) return;
            var order = new List<ulong>(batch.Pending.Keys);
            // Ids sort numerically; for example, pending 91, 17, 42 are drawn and recorded as
            // 17,42,91.
            order.Sort();
            if (!batch.PulsePresented)
            {
                // The pulse sits 0.055 above the batch origin; PulsePresented keeps later flushes
                // of late contacts from drawing it again.
                var pulse = batch.Origin + Vector3.up * 0.055f;
                CombatVfx.Ring(pulse, batch.Color, 1.8f, 0.2f, 0f, false, 1f, 1f, 1f);
                batch.PulsePresented = true;
                PulsesPresented++;
            }
            foreach (ulong targetId in order)
            {
                Contact contact = batch.Pending[targetId];
                CombatVfx.RoleImpact(HeroRoleId.Bram, contact.Point, contact.Point, batch.Direction,
                    batch.Color, 0.72f, false);
                batch.Presented.Add(contact.TargetId);
                ContactsPresented++;
            }
            LastOrderedTargetSignature = string.Join(",", order);
            batch.Pending.Clear();
            OrderedFlushes++;
        }

        /// <summary>
        /// Runs one synthetic batch through Enqueue and Flush and checks that the counters moved by
        /// the expected deltas: three distinct targets accepted, the repeated target 42 rejected as
        /// a duplicate, one pulse, one flush and the signature 17,42,91. The action sequence is
        /// offset by the current batch count, so each run makes a fresh key instead of colliding
        /// with an earlier run.
        /// </summary>
        public static bool DevelopmentProbeLifecycle()
        {
            int batches = BatchesCreated, pulses = PulsesPresented,
                contacts = ContactsPresented, duplicates = DuplicateContactsRejected,
                flushes = OrderedFlushes;
            int action = 88001 + batches;
            Vector3 origin = new Vector3(2f, 0f, -3f);
            Color color = HeroRoleCatalog.Get(HeroRoleId.Bram).AccentColor;
            Enqueue(unchecked((ulong)-20L), action, 91, origin, origin + Vector3.right,
                Vector3.forward, color, 0.02f);
            Enqueue(unchecked((ulong)-20L), action, 17, origin, origin + Vector3.left,
                Vector3.forward, color, 0.03f);
            Enqueue(unchecked((ulong)-20L), action, 42, origin, origin + Vector3.forward,
                Vector3.forward, color, 0.04f);
            Enqueue(unchecked((ulong)-20L), action, 42, origin, origin + Vector3.forward,
                Vector3.forward, color, 0.04f);
            // Flushed directly instead of waiting for LateUpdate, so the result is known on
            // return; the emptied batch is later removed by expiry.
            Flush(Batches[new BatchKey(unchecked((ulong)-20L), action)]);
            return BatchesCreated == batches + 1 && PulsesPresented == pulses + 1
                && ContactsPresented == contacts + 3 && DuplicateContactsRejected == duplicates + 1
                && OrderedFlushes == flushes + 1 && LastOrderedTargetSignature == "17,42,91";
        }

        /// <summary>Development-only deterministic reset.</summary>
        public static void DevelopmentResetMetrics()
        {
            // Clears queued batches as well as counters, so any pending contacts are dropped
            // without being drawn.
            Batches.Clear();
            BatchesCreated = PulsesPresented = ContactsPresented = DuplicateContactsRejected = 0;
            OrderedFlushes = LateContactsPresented = LateBatchesSkipped = 0;
            MaximumPresentationAge = 0f;
            LastOrderedTargetSignature = string.Empty;
        }
    }
}
