/*
 * Lets a danger indicator keep its placement steady across frames: each frame records the key,
 * desired point and placed position, and the next frame can reuse that position shifted by the
 * desired point's movement; forgetting clears it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        private sealed partial class DangerIndicator
        {
            /// <summary>
            /// -1 means nothing is remembered, so following fails.
            /// </summary>
            private int placementFrame = -1;

            public DangerIndicator(RectTransform root, Image accent, Text label)
            {
                Root = root;
                Accent = accent;
                Label = label;
            }

            public bool TryFollowPlacement(WarningPlacementKey key, int frame, Vector2 desired, out Vector2 followed)
            {
                followed = default(Vector2);
                // Follows only on the very next frame, with a matching key, and when the desired
                // point moved at most 16 units (256 is 16 squared).
                if (placementFrame < 0 || placementFrame != frame - 1 || !placementKey.Matches(key) ||
                    (desired - placementDesired).sqrMagnitude > 256f) return false;
                // Example: desired moved from (100,50) to (105,50) and the old position was
                // (110,60), so followed is (115,60).
                followed = placementPosition + desired - placementDesired;
                return true;
            }

            public void RememberPlacement(WarningPlacementKey key, int frame, Vector2 desired, Vector2 position)
            {
                placementKey = key;
                placementFrame = frame;
                placementDesired = desired;
                placementPosition = position;
            }

            public void ForgetPlacement()
            {
                placementKey = default(WarningPlacementKey);
                placementFrame = -1;
            }
        }
    }
}
