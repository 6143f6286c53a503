using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    /// <summary>
    /// Explicit values keep each language's number fixed even if members are reordered.
    /// </summary>
    public enum GameLanguage
    {
        Korean = 0,
        English = 1,
        Japanese = 2,
        Spanish = 3
    }
}
