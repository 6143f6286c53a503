/*
 * Drives game components through the engine's frame loop and coroutines: a visual effect's
 * timeline check, a finger grip whose closed pose must hold after the per-frame pose is restored,
 * and elite adornment parts that follow their owner's transform and orbit each frame. Each fact
 * builds its objects directly and runs one frame with EngineLoop.RunFrame or a routine with
 * RunRoutine. It then checks transforms within small angle or distance tolerances.
 */
using UnityEngine;
using Xunit;

namespace Bririno.Ascent.Tests
{
    public sealed class PlayerLoopTests : EngineTest
    {
        [Fact]
        public void GroundFissureTimelineRunsThroughUpdateAndCoroutines()
        {
            // Stays null if the routine never invokes its callback, and Assert.True on a null
            // bool? fails, so a timeline that ends without reporting cannot pass.
            bool? passed = null;
            RunRoutine(GroundFissureVfx.DevelopmentValidateTimeline(result => passed = result));
            Assert.True(passed);
        }

        [Fact]
        public void StaffGripClosesInLateUpdateAfterUpdateRestoresThePose()
        {
            var hand = new GameObject("Hand").transform;
            var staff = new GameObject("Staff").transform;
            staff.SetParent(hand, false);
            // Fifteen fingers, each with its own closed angle about X (40, 41, up to 54 degrees),
            // so a rotation applied to the wrong finger would show.
            var fingers = new Transform[15];
            var closed = new Quaternion[15];
            for (int i = 0; i < fingers.Length; i++)
            {
                fingers[i] = new GameObject("Finger " + i).transform;
                fingers[i].SetParent(hand, false);
                closed[i] = Quaternion.Euler(40f + i, 0f, 0f);
            }
            var grip = hand.gameObject.AddComponent<NoxStaffGrip>();
            grip.Hand = hand;
            grip.Staff = staff;
            grip.Fingers = fingers;
            grip.ClosedRotations = closed;

            // After one frame finger 7 must hold its own closed pose, 47 degrees about X.
            EngineLoop.RunFrame();
            Assert.True(Quaternion.Angle(closed[7], fingers[7].localRotation) < 0.01f);

            // The pose the animator would write between frames is what the grip restores.
            grip.enabled = false;
            Assert.True(Quaternion.Angle(Quaternion.identity, fingers[7].localRotation) < 0.01f);
        }

        [Fact]
        public void EliteAdornmentPartsFollowTheEliteThroughTheHierarchy()
        {
            var elite = new GameObject("Elite");
            // Elite at (10, 0, 5), turned 90 degrees about Y so its forward is +X, and scaled by
            // 2.
            elite.transform.SetPositionAndRotation(new Vector3(10f, 0f, 5f), Quaternion.Euler(0f, 90f, 0f));
            elite.transform.localScale = Vector3.one * 2f;
            elite.AddComponent<EliteEnemyAdornment>().Configure(EliteModifier.Bulwark);
            // Parts live under the elite's first child; Find returns null if no part has this
            // name, and the asserts below then throw.
            var plate = elite.transform.GetChild(0).Find("Aegis Plate 1");

            // Plate 1 sits 1.25 forward and 0.25 up of the elite; the elite faces +X at scale 2.
            Assert.True(Vector3.Distance(new Vector3(12.5f, 0.5f, 5f), plate.position) < 0.001f);
            Assert.True(Vector3.Distance(new Vector3(1.44f, 1.9f, 0.24f), plate.lossyScale) < 0.001f);

            EngineLoop.RunFrame();
            // Bulwark plates orbit at 34 degrees a second: one frame turns them by 34/60 degrees.
            Vector3 expected = elite.transform.TransformPoint(Quaternion.Euler(0f, 34f / 60f, 0f) * new Vector3(0f, 0.25f, 1.25f));
            Assert.True(Vector3.Distance(expected, plate.position) < 0.001f);
        }
    }
}
