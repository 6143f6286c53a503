/*
 * A development coroutine that runs only when the game is launched with the
 * "-ascentDeathCrowdReview" argument and checks how crowded enemy deaths are presented, reporting
 * each result through the check callback. It first tests the death-density value, then runs the
 * pooled-burst reuse check. Next it renders the same six deaths twice, legacy then compact, with
 * the camera held still and time frozen at the same age, and compares particle counts and budget
 * use. It also saves a screenshot of each pass. Last, it checks that the opt-out death and reward
 * paths and the player's currency and kill counts are unchanged, and the finally block restores
 * time, camera components, the debug flag and the marker.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    static class DeathCrowdReadabilityProbe
    {
        public static IEnumerator Run(AscentGame game, System.Action<bool, string> check)
        {
            // The flag test runs before any state is touched, so without the argument the
            // coroutine ends with nothing to restore.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentDeathCrowdReview") < 0) yield break;
            var camera = Camera.main;
            var follow = camera.GetComponent<FollowCamera>(); var feedback = camera.GetComponent<CombatCameraFeedback>();
            // The enabled states of the follow and feedback components are captured so the finally
            // block can put them back after they are disabled for the comparison.
            bool followed = follow.enabled, shaken = feedback != null && feedback.enabled;
            float delta = Time.captureDeltaTime, scale = Time.timeScale;
            Vector3 ground = game.Player.transform.position + game.Player.transform.forward * 3f;
            Vector3 right = game.Player.transform.right;
            // The marker is a real attack telegraph placed inside the death area, 3 units ahead of
            // the player, with radius 1.35 and progress 0.75. Its scale is recorded so each pass
            // can check that crowded deaths did not shrink, hide or suppress it.
            var marker = EnemyAttackTelegraph.ShowCircle(ground, 1.35f, EnemyRunePresentation.Ember, "AREA", 4);
            marker.SetProgress(.75f);
            var markerScale = marker.transform.localScale;
            // These counts are compared at the end to show that the decorative deaths and bursts
            // changed no game totals.
            int shards = game.Shards;
            int defeated = game.DefeatedEnemies;
            try
            {
                // A fixed capture step makes every frame advance game time by 1/60 s, so the
                // frame-count waits below are exact: 60 frames is one second.
                Time.captureDeltaTime = 1f / 60f;
                Time.timeScale = 1f;
                CombatVfx.DevelopmentResetDeathExposure();
                // After a reset, the first death at a point must give full density, 1.
                check(CombatVfx.RegisterDeathExposure(Vector3.zero, 10f) == 1f, "Isolated death retains full compact density");
                float previous = 1f;
                // The 40 deaths at the same spot must give a density that never rises and never
                // drops below 0.35.
                for (int i = 0; i < 40; i++)
                {
                    float value = CombatVfx.RegisterDeathExposure(Vector3.zero, 10f);
                    check(value <= previous && value >= .35f, "Bounded local death density, including ring-buffer wrap: " + i);
                    previous = value;
                }
                check(CombatVfx.RegisterDeathExposure(Vector3.right * 20f, 10f) == 1f, "Distant deaths do not dim each other");
                // The same point with a later second argument (10.23 against 10) must return full
                // density again.
                check(CombatVfx.RegisterDeathExposure(Vector3.zero, 10.23f) == 1f, "Death density recovers after short window");
                bool reusePassed = false;
                // The nested coroutine is stepped by hand and its yields are forwarded, so this
                // probe waits for it to finish, and its result arrives through the callback.
                var reuse = AuthoredCombatVfx.DevelopmentValidateCompactBurstReuse(value => reusePassed = value, CombatVfxSlot.Burst);
                while (reuse.MoveNext()) yield return reuse.Current;
                check(reusePassed, "Compact bursts restore density/speed/lifetime on pooled reuse");
                for (int i = 0; i < 60; i++) yield return null;
                // Before the camera is frozen, it must still be in normal follow mode: field of
                // view at least 45 and more than 6 units above the player.
                check(follow.enabled && camera.fieldOfView >= 45f && camera.transform.position.y - game.Player.transform.position.y > 6f, "Death comparison uses ordinary combat camera");
                follow.enabled = false; if (feedback != null) feedback.enabled = false;
                Vector3 viewPosition = camera.transform.position; Quaternion viewRotation = camera.transform.rotation; float fov = camera.fieldOfView;
                int legacyParticles = 0, legacyBudget = 0;
                // Pass 0 turns the legacy death effect on and pass 1 uses the compact one.
                // Everything else is repeated the same way, so the two results can be compared.
                for (int pass = 0; pass < 2; pass++)
                {
                    Time.timeScale = 1f;
                    // Two seconds at the fixed step let effects from earlier steps fade before the
                    // counters are read.
                    for (int i = 0; i < 120; i++) yield return null;
                    CombatVfx.DevelopmentResetDeathExposure();
                    CombatVfx.DevelopmentLegacyDeathVfx = pass == 0;
                    int compactBefore = CombatVfx.DevelopmentCompactDeaths;
                    int rewardBefore = RiftShardReward.DevelopmentCompactBursts;
                    for (int i = 0; i < 6; i++)
                    {
                        // This lays out a 3 by 2 grid with 0.65 spacing. i % 3 - 1 gives -1, 0 or
                        // 1 along the player's right, and integer i / 3 minus 0.5 gives -0.5 or
                        // 0.5 along forward. For example, i = 4 sits at right 0, forward 0.325.
                        var point = ground + right * ((i % 3 - 1) * .65f) + game.Player.transform.forward * ((i / 3 - .5f) * .65f);
                        // Surface types alternate between Flesh and Rift, so both kinds of death
                        // are in the crowd.
                        CombatVfx.SurfaceDeath(point, -game.Player.transform.forward, i % 2 == 0 ? EnemySurfaceType.Flesh : EnemySurfaceType.Rift, false, 0, true);
                        RiftShardReward.SpawnBurst(game, point, false, true);
                    }
                    // Both passes wait the same five frames before measuring, so particles are
                    // compared at equal age.
                    for (int i = 0; i < 5; i++) yield return new WaitForEndOfFrame();
                    // Freezing time keeps the counts, the checks and the screenshot at the same
                    // moment.
                    Time.timeScale = 0f;
                    // Live particles are summed over every particle system under every authored
                    // combat effect in the scene.
                    int particles = Object.FindObjectsByType<AuthoredCombatVfx>(FindObjectsSortMode.None).Sum(v => v.GetComponentsInChildren<ParticleSystem>().Sum(p => p.particleCount));
                    int budget = CombatVfxBudget.ActiveCount;
                    int rewards = Object.FindObjectsByType<RiftShardReward>(FindObjectsSortMode.None).Length;
                    // Only the compact pass should add compact reward bursts, six in all, one per
                    // death.
                    check(RiftShardReward.DevelopmentCompactBursts == rewardBefore + (pass == 0 ? 0 : 6), "Only new normal reward decorations compact: " + pass);
                    // Six deaths must leave 12 reward shards on mobile and 24 elsewhere, in both
                    // passes.
                    check(rewards == (Application.isMobilePlatform ? 12 : 24), "Six deaths preserve visible reward shard count: " + pass);
                    check(marker.gameObject.activeInHierarchy && marker.transform.localScale == markerScale && !marker.OverlapSuppressed, "Crowded deaths preserve real attack boundary: " + pass);
                    check(camera.transform.position == viewPosition && camera.transform.rotation == viewRotation && camera.fieldOfView == fov, "Death comparison holds camera framing: " + pass);
                    // The legacy pass only records the baseline that the compact pass is measured
                    // against.
                    if (pass == 0) { legacyParticles = particles; legacyBudget = budget; }
                    else
                    {
                        check(CombatVfx.DevelopmentCompactDeaths == compactBefore + 6 && CombatVfx.DevelopmentLastDeathDensity < .25f, "All six compact deaths presented with local crowd attenuation");
                        // The compact particle count must be non-zero and under 65% of the legacy
                        // count, for example under 650 when legacy had 1000. The budget count must
                        // also be strictly lower.
                        check(particles > 0 && particles < legacyParticles * .65f && budget < legacyBudget, $"Death particles/budget decrease at same age: {legacyParticles}/{legacyBudget} -> {particles}/{budget}");
                    }
                    yield return new WaitForEndOfFrame();
                    var texture = ScreenCapture.CaptureScreenshotAsTexture();
                    // Screenshots are written per pass, named legacy or compact, for side-by-side
                    // review.
                    File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath, "Death-crowd-" + (pass == 0 ? "legacy" : "compact") + ".png"), texture.EncodeToPNG());
                    Object.Destroy(texture);
                }
                Time.timeScale = 1f;
                // Time is resumed for 2.5 seconds so the spawned shards can home in and despawn
                // before the empty-scene check.
                for (int i = 0; i < 150; i++) yield return null;
                check(Object.FindObjectsByType<RiftShardReward>(FindObjectsSortMode.None).Length == 0, "Reward shards still home to player and release");
                int compactEnd = CombatVfx.DevelopmentCompactDeaths;
                int rewardEnd = RiftShardReward.DevelopmentCompactBursts;
                // Three boss-stage deaths, a Stone death with the last flag false, and two reward
                // bursts with other flag values must leave both compact counters unchanged.
                for (int stage = 0; stage < 3; stage++) CombatVfx.SurfaceDeath(ground, Vector3.forward, EnemySurfaceType.Rift, true, stage, true);
                CombatVfx.SurfaceDeath(ground, Vector3.forward, EnemySurfaceType.Stone, false, 0, false);
                RiftShardReward.SpawnBurst(game, ground, true, true);
                RiftShardReward.SpawnBurst(game, ground, false, false);
                check(CombatVfx.DevelopmentCompactDeaths == compactEnd && RiftShardReward.DevelopmentCompactBursts == rewardEnd, "Boss stages and specialist opt-out retain original death and reward decoration paths");
                for (int i = 0; i < 150; i++) yield return null;
                check(game.Shards == shards && game.DefeatedEnemies == defeated, "Decorative replay does not award or remove currency/kills");
            }
            finally { CombatVfx.DevelopmentLegacyDeathVfx = false; CombatVfx.DevelopmentResetDeathExposure(); marker.Release(); Time.timeScale = scale; Time.captureDeltaTime = delta; follow.enabled = followed; if (feedback != null) feedback.enabled = shaken; }
        }
    }
}
