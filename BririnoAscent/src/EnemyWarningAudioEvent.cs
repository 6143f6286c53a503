/*
 * Immutable description of one enemy warning for audio: the action, where it happens, a label, a
 * priority and a sequence, plus the enemy that raised it.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public readonly struct EnemyWarningAudioEvent
    {
        public readonly NetworkEnemyAction Action;
        public readonly Vector3 Position;
        public readonly string Label;
        public readonly int Priority;
        public readonly int Sequence;
        public readonly EnemyAgent Source;
        public readonly int SourceActionRevision;

        public EnemyWarningAudioEvent(
            NetworkEnemyAction action,
            Vector3 position,
            string label,
            int priority,
            int sequence,
            EnemyAgent source = null)
        {
            Action = action;
            Position = position;
            Label = label;
            Priority = priority;
            Sequence = sequence;
            Source = source;
            // A snapshot of the source's warning presentation revision at construction, which
            // doesn't follow later changes; it is 0 without a source.
            SourceActionRevision = source != null ? source.CurrentWarningPresentationRevision : 0;
        }
    }
}
