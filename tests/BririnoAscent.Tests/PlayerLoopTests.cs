using UnityEngine;
using Xunit;

namespace Bririno.Ascent.Tests
{
    public sealed class PlayerLoopTests : EngineTest
    {
        [Fact]
        public void GroundFissureTimelineRunsThroughUpdateAndCoroutines()
        {
            bool? passed = null;
            RunRoutine(GroundFissureVfx.DevelopmentValidateTimeline(result => passed = result));
            Assert.True(passed);
        }
    }
}
