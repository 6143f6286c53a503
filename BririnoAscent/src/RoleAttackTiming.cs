/*
 * Holds per-role timing and movement tuning for basic attacks, with explicit values for Lumi and
 * Bram and shared defaults for every other role. An attack runs as windup then recovery: the
 * mobility methods scale movement in each phase, and CanDashCancel uses the remaining windup,
 * remaining recovery and PlantWindow to decide when a dash may interrupt.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Shared authored attack timing. Startup is readable telegraph, not lag:
    /// input is buffered and locks the character toward a committed target.
    /// </summary>
    public static class RoleAttackTiming
    {
        public const float InputBufferWindow = .2f;
        public const float DashBufferWindow = .18f;
        public const float SkillAfterDashBufferWindow = .12f;
        public const float MeleeHitTolerance = .65f;

        public static float Windup(HeroRoleId role)=>role switch
        {
            HeroRoleId.Lumi=>.10f,
            HeroRoleId.Bram=>.22f,
            _=>.14f,
        };
        public static float Recovery(HeroRoleId role)=>role switch
        {
            HeroRoleId.Lumi=>.16f,
            HeroRoleId.Bram=>.30f,
            _=>.22f,
        };
        public static float WindupMobility(HeroRoleId role)=>role switch
        {
            HeroRoleId.Lumi=>.78f,
            HeroRoleId.Bram=>.30f,
            _=>.58f,
        };
        /// <summary>
        /// The remaining time divided by the recovery length gives the fraction still left, with
        /// Max guarding a zero length; for example, Bram with 0.15 of 0.30 left has progress 0.5
        /// and mobility 0.48.
        /// </summary>
        public static float RecoveryMobility(HeroRoleId role,float remaining)
        {
            var progress=1f-Mathf.Clamp01(remaining/Mathf.Max(.01f,Recovery(role)));
            return role switch
            {
                HeroRoleId.Lumi=>Mathf.Lerp(.78f,1f,progress),
                HeroRoleId.Bram=>Mathf.Lerp(.24f,.72f,progress),
                _=>Mathf.Lerp(.38f,1f,Mathf.SmoothStep(0f,1f,progress)),
            };
        }
        public static bool CanDashCancel(HeroRoleId role,float windupRemaining,float recoveryRemaining)
        {
            // Only Lumi may dash out of windup, and only before the last PlantWindow seconds: with
            // a 0.10 windup, that allows cancelling while more than 0.045 remains.
            if(windupRemaining>0f)return role==HeroRoleId.Lumi&&windupRemaining>PlantWindow(role);
            if(recoveryRemaining<=0f)return true;
            // In recovery, a dash may cancel only in the final slice: the last 0.13 of Lumi's
            // 0.16, 0.06 of Bram's 0.30, or 0.15 of the default 0.22.
            return recoveryRemaining<=(role==HeroRoleId.Lumi?.13f:role==HeroRoleId.Bram?.06f:.15f);
        }
        public static float PlantWindow(HeroRoleId role)=>role switch{HeroRoleId.Lumi=>.045f,HeroRoleId.Bram=>.09f,_=>.07f};

        /// <summary>
        /// Roles other than Lumi and Bram get 0 here and for the combat step.
        /// </summary>
        public static float VisualContactDistance(HeroRoleId role)=>role switch{HeroRoleId.Lumi=>1.25f,HeroRoleId.Bram=>1.55f,_=>0f};
        public static float MaximumCombatStep(HeroRoleId role)=>role switch{HeroRoleId.Lumi=>.75f,HeroRoleId.Bram=>.42f,_=>0f};
        /// <summary>
        /// For example, Bram steps for 0.22 × 0.78 = 0.1716 s and Lumi for 0.10 × 0.72 = 0.072 s.
        /// </summary>
        public static float CombatStepDuration(HeroRoleId role)=>Windup(role)*(role==HeroRoleId.Bram?.78f:.72f);
        public static float LockTurnSpeed(HeroRoleId role)=>role switch{HeroRoleId.Lumi=>760f,HeroRoleId.Bram=>420f,_=>560f};
    }
}
