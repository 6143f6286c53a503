/*
 * Color vision settings with fixed values: standard plus two assist modes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public enum ColorVisionMode
    {
        Standard = 0,
        RedGreenAssist = 1,
        BlueYellowAssist = 2
    }
}
