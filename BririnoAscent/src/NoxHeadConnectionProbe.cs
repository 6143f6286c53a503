using System;
using System.Collections;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Checks Nox's head-to-collar connection through the collar probe; other roles report nothing.
    /// </summary>
    internal static class NoxHeadConnectionProbe
    {
        public static IEnumerator Run(CharacterVisual visual, Action<bool, string> check)
        {
            if (visual.RoleId != HeroRoleId.Nox) yield break;
            NoxCollarProbe.Run(visual.GetComponentInChildren<Animator>(), check);
        }
    }
}
