/*
 * Checks four effect features through the game's own spawn calls: a per-second limit on shown
 * effects, logging of effect and projectile names, muting of one heal sound, and switching off the
 * blinding parts of black-hole objects. Each test uses Game to move both clocks, to change a
 * setting only for the length of a using scope, and to capture console output. The two Spawn
 * helpers count how much EffectManager.spawnedEffects grows, so entries left by earlier tests do
 * not matter.
 */
using System;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace LagFix.Tests
{
    public class EffectsTests
    {
        /// <summary>
        /// Same order as the array Spawned returns: light, post-process volume, post-process
        /// duration, distortion renderer, flash-shader renderer, screen-tint renderer, plain ring
        /// renderer. Only the plain ring stays on.
        /// </summary>
        private static readonly bool[] Tamed = { false, false, false, false, false, false, true };
        /// <summary>
        /// The same seven parts with nothing switched off.
        /// </summary>
        private static readonly bool[] Untouched = { true, true, true, true, true, true, true };

        /// <summary>
        /// Game.Load is empty. Calling it runs Game's static constructor, which loads the plug-in
        /// once for the whole process before any test uses it.
        /// </summary>
        public EffectsTests() => Game.Load();

        /// <summary>
        /// Returns how many of the requested spawns were recorded, measured as the growth of
        /// spawnedEffects across the loop.
        /// </summary>
        private static int Spawn(GameObject prefab, int times)
        {
            int before = EffectManager.spawnedEffects.Count;
            for (int spawn = 0; spawn < times; spawn++)
            {
                EffectManager.SpawnEffect(prefab, new EffectData(), false);
            }
            return EffectManager.spawnedEffects.Count - before;
        }

        /// <summary>
        /// This overload spawns by index and not by prefab. The throttle counts these two routes
        /// apart, as the test at 56 shows.
        /// </summary>
        private static int Spawn(EffectIndex effectIndex, int times)
        {
            int before = EffectManager.spawnedEffects.Count;
            for (int spawn = 0; spawn < times; spawn++)
            {
                EffectManager.SpawnEffect(effectIndex, new EffectData(), false);
            }
            return EffectManager.spawnedEffects.Count - before;
        }

        [Fact]
        public void ThrottleEffectsShowsTheLimitEachSecond()
        {
            // The default ten-second step puts every per-second window in the past, so the counts
            // start at zero.
            Game.Advance();
            var prefab = new GameObject("Explosion");
            // All 20 spawns fall in the same second, and with the default settings only 15 of them
            // are shown.
            Assert.Equal(15, Spawn(prefab, 20));
            // One second later a new window begins, so a single spawn is shown again.
            Game.Advance(1f);
            Assert.Equal(1, Spawn(prefab, 1));
        }

        [Fact]
        public void ThrottleEffectsCountsIndexesAndEachPrefabApart()
        {
            Game.Advance();
            // Effect 0's prefab is spawned once directly and once through index 0. Each route
            // still gets its own 15, and so does an unrelated prefab.
            GameObject explosion = EffectCatalog.GetEffectDef(0).prefab;
            Assert.Equal(15, Spawn(explosion, 20));
            Assert.Equal(15, Spawn((EffectIndex)0, 20));
            Assert.Equal(15, Spawn(new GameObject("Spark"), 20));
            using (Game.Set(LagFixPlugin.ThrottleEffects, false))
            {
                // With the throttle off, all 20 spawns are shown, even though this prefab has
                // already used up its 15 in this second.
                Assert.Equal(20, Spawn(explosion, 20));
            }
        }

        [Fact]
        public void LogEffectNamesLogsEveryEffectAndProjectileOnlyWhenOn()
        {
            Game.Advance();
            // Two Spark spawns, one spawn by index 0 and one projectile, so every kind of log line
            // appears.
            Action spawn = () =>
            {
                Spawn(new GameObject("Spark"), 2);
                Spawn((EffectIndex)0, 1);
                ProjectileManager.FireProjectile(new FireProjectileInfo { projectilePrefab = new GameObject("Bolt") });
            };
            using (Game.Set(LagFixPlugin.LogEffectNames, true))
            using (Game.Set(LagFixPlugin.EffectsPerSecond, 1))
            {
                // Only one effect a second is allowed, yet Spark appears twice in the log. Logging
                // therefore covers spawns that the throttle holds back, not only the ones that are
                // shown.
                string log = Game.Logged(spawn);
                Assert.Equal(2, Regex.Matches(log, "Эффект: Spark").Count);
                // A spawn by index is logged under the name of that index's prefab.
                Assert.Contains("Эффект: ExplosionEffect", log);
                Assert.Contains("Снаряд: Bolt", log);
            }
            // With logging back at its default, the same calls write nothing at all.
            Assert.Equal("", Game.Logged(spawn));
        }

        [Fact]
        public void MutePlanulaSilencesTheHealSoundAlone()
        {
            // The heal sound is found through its def, and index 0 is used as another sound that
            // must not be muted.
            NetworkSoundEventIndex heal = LegacyResourcesAPI.Load<NetworkSoundEventDef>("NetworkSoundEventDefs/nseParentEggHeal").index;
            var other = (NetworkSoundEventIndex)0;
            // soundsPlayed is shared across tests, so it is cleared first so that the order checks
            // below see only these calls.
            EntitySoundManager.soundsPlayed.Clear();
            EntitySoundManager.EmitSoundServer(heal, new GameObject("Player"));
            EntitySoundManager.EmitSoundServer(other, new GameObject("Player"));
            // With the default settings the heal sound is dropped and the other sound passes.
            Assert.Equal(new[] { other }, EntitySoundManager.soundsPlayed);
            using (Game.Set(LagFixPlugin.MutePlanula, false))
            {
                EntitySoundManager.EmitSoundServer(heal, new GameObject("Player"));
            }
            // The list keeps call order, so heal follows other once muting is off.
            Assert.Equal(new[] { other, heal }, EntitySoundManager.soundsPlayed);
        }

        /// <summary>
        /// The taming goes by the material name and shader name set here. The test object uses a
        /// distortion material, a flash shader and a screen-tint material, plus a ring that must
        /// stay on.
        /// </summary>
        private static Renderer AddRenderer(GameObject owner, string material, string shader)
        {
            Renderer renderer = owner.AddComponent<Renderer>();
            renderer.sharedMaterial = new Material(new Shader { name = shader }) { name = material };
            return renderer;
        }

        /// <summary>Builds an object with every kind of part, spawns it through T and tells which parts stay on.</summary>
        private static bool[] Spawned<T>(string name) where T : MonoBehaviour, new()
        {
            var root = new GameObject(name);
            var child = new GameObject("Child");
            child.transform.SetParent(root.transform);
            // The child starts inactive, so the taming has to reach parts on inactive children:
            // the light and the flash renderer sit there.
            child.SetActive(false);
            Light light = child.AddComponent<Light>();
            PostProcessVolume volume = root.AddComponent<PostProcessVolume>();
            PostProcessDuration duration = child.AddComponent<PostProcessDuration>();
            Renderer distortion = AddRenderer(root, "matDistortion", "Standard");
            // This flash renderer shares the material name matRing with the ring that stays on.
            // Its shader name is what gets it switched off.
            Renderer flash = AddRenderer(child, "matRing", "Custom/FLASH");
            Renderer screen = AddRenderer(root, "matScreenTint", "Standard");
            Renderer ring = AddRenderer(root, "matRing", "Standard");
            // Adding T runs the spawn hook being tested, so the enabled flags read right after it
            // show what the hook changed.
            root.AddComponent<T>();
            return new[] { light.enabled, volume.enabled, duration.enabled, distortion.enabled, flash.enabled, screen.enabled, ring.enabled };
        }

        [Fact]
        public void TameBlackHolesSwitchesOffTheBlindingParts()
        {
            // The "(Clone)" suffix on the spawned name does not stop it matching.
            Assert.Equal(Tamed, Spawned<EffectComponent>("VoidDeathBomb(Clone)"));
        }

        [Fact]
        public void TameBlackHolesMatchesListedNamesOnEverySpawn()
        {
            // Matching happens on ghosts, projectiles and effects alike, and a name that is not
            // listed is left untouched.
            Assert.Equal(Tamed, Spawned<ProjectileGhostController>("gravsphereGhost(Clone)"));
            Assert.Equal(Tamed, Spawned<ProjectileController>("NULLIFIERDEATHBOMB"));
            Assert.Equal(Untouched, Spawned<EffectComponent>("Explosion"));
            // With the list set to "Explosion", "BigExplosion(Clone)" matches, so a listed name
            // needs only to appear within the object's name.
            using (Game.Set(LagFixPlugin.BlackHoleNames, "Explosion"))
            {
                Assert.Equal(Tamed, Spawned<EffectComponent>("BigExplosion(Clone)"));
            }
            using (Game.Set(LagFixPlugin.TameBlackHoles, false))
            {
                // With the feature off, even a listed name keeps all its parts on.
                Assert.Equal(Untouched, Spawned<EffectComponent>("VoidDeathBomb"));
            }
        }
    }
}
