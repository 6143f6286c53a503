using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>Receives optional animation events and forwards them to the CharacterVisual; these methods are the attachment points for authored clip events.</summary>
    public sealed class CharacterAnimationEventRelay : MonoBehaviour
    {
        private CharacterVisual target;
        /// <summary>
        /// Until Initialize runs, every event method is a no-op through the null-conditional, so
        /// clips can fire events before the visual is bound.
        /// </summary>
        public bool Ready => target != null;
        public void Initialize(CharacterVisual visual) => target = visual;
        public void ASCENT_FootstepLeft() { target?.OnAuthoredFootstep(false); }
        public void ASCENT_FootstepRight() { target?.OnAuthoredFootstep(true); }
        public void ASCENT_AttackContact() { target?.OnAuthoredAttackContact(); }
        public void ASCENT_SkillRelease() { target?.OnAuthoredSkillRelease(); }
        /// <summary>
        /// Fires left footstep, attack contact and skill release in order; the right footstep is
        /// not included.
        /// </summary>
        public void DevelopmentTriggerContract() { ASCENT_FootstepLeft(); ASCENT_AttackContact(); ASCENT_SkillRelease(); }
    }
}
