/*
 * Decides when a preview texture should be reallocated: growth on either axis is allowed at once,
 * but a shrink must request the same size for ShrinkDelay seconds. After a failed allocation,
 * every resize is refused for FailureBackoff seconds. The caller supplies the clock in seconds.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    // Growth remains prompt; a temporary desktop spike cannot trigger
    // shrink-and-reallocate thrash.
    public sealed class PreviewResizeGate
    {
        public const double ShrinkDelay = 2;
        public const double FailureBackoff = 10;
        private Vector2Int pending;
        private double pendingSince;
        private double retryAfter;
        private bool hasPending;

        public void CancelPending() => hasPending = false;

        public void AllocationFailed(double now)
        {
            CancelPending();
            retryAfter = now + FailureBackoff;
        }

        public bool ShouldResize(Vector2Int current, Vector2Int desired, double now)
        {
            if (!double.IsFinite(now) || now < retryAfter || desired.x < 1 || desired.y < 1)
                return false;
            // Reaching the desired size clears any waiting shrink, so a later shrink starts its
            // delay afresh.
            if (current == desired)
            {
                CancelPending();
                return false;
            }
            if (desired.x > current.x || desired.y > current.y)
            {
                CancelPending();
                return true;
            }
            // A new shrink target, or a clock that ran backwards, restarts the wait. For example,
            // if 256x256 is first seen at t=5, the same request returns false at t=6 and true at
            // t=7.
            if (!hasPending || pending != desired || now < pendingSince)
            {
                pending = desired;
                pendingSince = now;
                hasPending = true;
                return false;
            }
            return now - pendingSince >= ShrinkDelay;
        }
    }

}
