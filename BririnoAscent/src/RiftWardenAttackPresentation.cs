/*
 * Plays the visual and feedback cues for the two prism boss attacks as a windup call followed
 * later by a resolution call, each given an action kind, an origin, a direction and an age in
 * seconds that CombatVfx receives so effects can start partway through. Both methods clamp
 * negative ages to zero and record per-attack counts and the largest age seen in static
 * properties. These counts are shared across all callers and nothing here resets them. Any action
 * other than the two prism attacks only updates the age maximum.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public static class RiftWardenAttackPresentation
    {
        public static int SweepWindups { get; private set; }
        public static int CageWindups { get; private set; }
        public static int SweepResolutions { get; private set; }
        public static int CageResolutions { get; private set; }
        public static float MaximumWindupAge { get; private set; }
        public static float MaximumResolutionAge { get; private set; }
        /// <summary>
        /// Counts resolutions dropped for arriving 0.9 seconds or more late; those add nothing to
        /// the sweep or cage counters.
        /// </summary>
        public static int ExpiredResolutionsSkipped { get; private set; }

        public static void PlayWindup(NetworkEnemyAction action, Vector3 origin, Vector3 direction, float presentationAge = 0f)
        {
            presentationAge=Mathf.Max(0f,presentationAge);
            MaximumWindupAge=Mathf.Max(MaximumWindupAge,presentationAge);
            if (action==NetworkEnemyAction.BossPrismSweep)
            {
                SweepWindups++;
                var color=new Color(.18f,.9f,1f);
                CombatVfx.Ring(origin+Vector3.up*.08f,color,2.15f,.32f,presentationAge);
                CombatVfx.WardenCoreAccent(origin+Vector3.up*1.35f,color,presentationAge);
            }
            else if (action==NetworkEnemyAction.BossPrismCage)
            {
                CageWindups++;
                var color=new Color(.9f,.3f,1f);
                CombatVfx.Ring(origin+Vector3.up*.08f,color,3.7f,.34f,presentationAge);
                CombatVfx.WardenCoreAccent(origin+Vector3.up*1.45f,color,presentationAge);
            }
        }

        public static void PlayResolution(NetworkEnemyAction action, Vector3 origin, Vector3 direction, float presentationAge = 0f)
        {
            presentationAge=Mathf.Max(0f,presentationAge);
            MaximumResolutionAge=Mathf.Max(MaximumResolutionAge,presentationAge);
            // A resolution at least 0.9 s old draws nothing at all, while a younger late one still
            // plays, with its age handed to every CombatVfx call.
            if (presentationAge>=.9f)
            {
                ExpiredResolutionsSkipped++;
            }
            else if (action==NetworkEnemyAction.BossPrismSweep)
            {
                SweepResolutions++;
                var color=new Color(.22f,.94f,1f);
                for(var i=0;i<4;i++)
                {
                    // Turning direction by 0, 90, 180 and 270 degrees about the vertical axis
                    // places four impacts 8.8 units out in a cross, with even spokes cyan and odd
                    // spokes white; direction is not normalized, so its length scales that
                    // distance.
                    var spoke=Quaternion.Euler(0f,i*90f,0f)*direction;
                    var center=origin+spoke*8.8f;
                    CombatVfx.Impact(center+Vector3.up*.12f,i%2==0?color:Color.white,.42f,.16f,presentationAge);
                }
                CombatVfx.Ring(origin+Vector3.up*.1f,color,3.15f,.24f,presentationAge);
                // Feedback fires only when the age is under 0.15 s, so a stale resolution still
                // shows its visuals but stays silent.
                if(presentationAge<.15f)CombatFeedback.PlayPrismResolution(action,origin);
            }
            else if (action==NetworkEnemyAction.BossPrismCage)
            {
                CageResolutions++;
                var color=new Color(.92f,.28f,1f);
                for(var i=0;i<4;i++)
                {
                    // Wall geometry comes from EnemyAgent.PrismCageWall for indices 0 to 3 with a
                    // factor of 1, and each impact lands halfway along that wall's range.
                    EnemyAgent.PrismCageWall(origin,direction,i,1f,out var wallCenter,out var wallForward,out var wallRange);
                    CombatVfx.Impact(wallCenter+wallForward*(wallRange*.5f)+Vector3.up*.12f,i%2==0?color:new Color(.28f,1f,.86f),.52f,.16f,presentationAge);
                }
                CombatVfx.Ring(origin+Vector3.up*.1f,color,4.05f,.3f,presentationAge);
                if(presentationAge<.15f)CombatFeedback.PlayPrismResolution(action,origin);
            }
        }
    }
}
