/*
 * Builds the demo scene through the bootstrap's private CreateDemo and picks a hero. It then
 * checks that the world HUD shows health bars for living enemies and hides them all once every
 * enemy has taken lethal damage.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Bririno.Ascent.Tests
{
    /// <summary>The in-world HUD over a room in play, as the bootstrap builds it.</summary>
    public sealed class WorldHudTests : EngineTest
    {
        [Fact]
        public void EnemyHealthBarsFollowTheRoomsLivingEnemies()
        {
            // CreateDemo is static and non-public, so it is reached by reflection with no instance
            // and no arguments.
            typeof(AscentBootstrap).GetMethod("CreateDemo", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            var game = Object.FindFirstObjectByType<AscentGame>();
            var hud = Object.FindFirstObjectByType<AscentWorldUi>();
            Assert.NotNull(hud);
            game.SelectHero(HeroRoleId.Nox);
            RunPaced(() => game.Enemies.Count(enemy => enemy != null && !enemy.IsDying) > 0 && hud.EnemyBarsVisible > 0, 20);
            int living = game.Enemies.Count(enemy => enemy != null && !enemy.IsDying);
            // At least one bar must show, and never more bars than there are living enemies.
            Assert.InRange(hud.EnemyBarsVisible, 1, living);

            // The loop runs over a copy, so it is unaffected if damage changes game.Enemies.
            foreach (var enemy in game.Enemies.ToArray())
            {
                enemy.TakeDamage(100000f, NetworkDamageKind.Basic, 0, game.Player.transform.position);
            }
            RunUntil(() => hud.EnemyBarsVisible == 0, 120);
        }
    }
}
