using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Encounter objective kinds, with None as the zero default.
    /// </summary>
    public enum EncounterObjectiveType { None, SealRifts, AttuneMoonwell, DefendCore, TimedVault, HuntBoss }
}
