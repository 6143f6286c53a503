using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Elite enemy modifiers; None is zero and therefore the default.
    /// </summary>
    public enum EliteModifier { None, Charger, Bulwark, Volatile }
}
