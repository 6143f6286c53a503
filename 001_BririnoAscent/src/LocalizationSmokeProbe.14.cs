using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class LocalizationSmokeProbe : MonoBehaviour
    {
    }
}
