/*
 * Checks the faster luck roll, the stack cap on thorn-vine orbs and the merging of projectile
 * shots. SuccessRate runs Util.CheckRoll many times from a fixed seed and returns the share that
 * succeeded. The orb and fire helpers build the inputs and read the results back from the game's
 * own lists.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace LagFix.Tests
{
    public class ItemsTests
    {
        private readonly GameObject attacker = new GameObject("Attacker");

        public ItemsTests() => Game.Load();

        private static double SuccessRate(float percentChance, float luck, CharacterMaster master = null)
        {
            // A fixed seed makes the measured rate the same on every run, and with 100000 rolls
            // the ±0.005 ranges below hold comfortably.
            UnityEngine.Random.InitState(1);
            int successes = 0;
            for (int roll = 0; roll < 100000; roll++)
            {
                successes += Util.CheckRoll(percentChance, luck, master) ? 1 : 0;
            }
            return successes / 100000.0;
        }

        [Fact]
        public void FastLuckKeepsTheOddsOfEveryRoll()
        {
            // A 10% roll with luck 2 should succeed if any of three rolls does: 1 − 0.9³ = 0.271,
            // which is inside 0.266–0.276.
            Assert.InRange(SuccessRate(10f, 2f), 0.266, 0.276);
        }

        [Fact]
        public void FastLuckRollsBadLuckAndNoChanceAndMarksOnlyLuckySuccesses()
        {
            // Luck −1 at 50% needs two rolls to both succeed: 0.5² = 0.25. A 0% chance never
            // succeeds, whatever the luck.
            Assert.InRange(SuccessRate(50f, -1f), 0.245, 0.255);
            Assert.Equal(0, SuccessRate(0f, 5f));
            CharacterBody body = Game.Body(out _);
            // A 100% roll succeeds without any extra rolls, so wasLucky stays false.
            SuccessRate(100f, 1f, body.master);
            Assert.False(body.wasLucky);
            // At 10% some successes come only from the extra rolls, and those set wasLucky.
            SuccessRate(10f, 2f, body.master);
            Assert.True(body.wasLucky);

            // wasLucky is reset so the check below sees only the roll made with FastLuck off. That
            // roll gives the same odds and, here, leaves wasLucky false.
            body.wasLucky = false;
            using (Game.Set(LagFixPlugin.FastLuck, false))
            {
                Assert.InRange(SuccessRate(10f, 2f, body.master), 0.266, 0.276);
            }
            Assert.False(body.wasLucky);
        }

        /// <summary>
        /// Builds an orb carrying one debuff entry of count stacks from the shared attacker,
        /// lasting 3 seconds.
        /// </summary>
        private VineOrb Orb(HurtBox target, BuffDef buff, int count)
        {
            var info = new VineOrb.SplitDebuffInformation { attacker = attacker, index = buff.buffIndex, count = count, duration = 3f };
            return new VineOrb { target = target, splitDebuffInformation = new List<VineOrb.SplitDebuffInformation> { info } };
        }

        [Fact]
        public void MergeThornStacksPassesADotOverTheCapAsCapStacksOfTheSameWorth()
        {
            CharacterBody body = Game.Body(out HurtBox hurtBox);
            // 120 bleed stacks are cut to 50 buff stacks, but the DoT entries still add up to 120
            // × 0.2 = 24 damage. The capped stacks therefore carry the worth of all 120.
            Orb(hurtBox, RoR2Content.Buffs.Bleeding, 120).OnArrival();
            Assert.Equal(50, body.GetBuffCount(RoR2Content.Buffs.Bleeding.buffIndex));
            Assert.Equal(120 * 0.2f, body.GetComponent<DotController>().dotStackList.Sum(stack => stack.damage), 3);
        }

        [Fact]
        public void MergeThornStacksCutsOtherEntriesToTheCapAndLeavesSmallOrbsAlone()
        {
            CharacterBody body = Game.Body(out HurtBox hurtBox);
            // A debuff that is not a DoT is simply cut to the cap, with no extra worth added.
            Orb(hurtBox, RoR2Content.Buffs.Slow, 120).OnArrival();
            Assert.Equal(50, body.GetBuffCount(RoR2Content.Buffs.Slow.buffIndex));

            VineOrb small = Orb(hurtBox, RoR2Content.Buffs.Bleeding, 30);
            List<VineOrb.SplitDebuffInformation> list = small.splitDebuffInformation;
            small.OnArrival();
            // At 30 stacks, below the cap, the orb keeps the very same list object and all 30
            // stacks land.
            Assert.Same(list, small.splitDebuffInformation);
            Assert.Equal(30, body.GetBuffCount(RoR2Content.Buffs.Bleeding.buffIndex));

            // The target's object is destroyed before this orb arrives, and the entry's count is
            // still lowered to the cap in place.
            UnityEngine.Object.Destroy(body.gameObject);
            VineOrb lost = Orb(hurtBox, RoR2Content.Buffs.Bleeding, 120);
            lost.OnArrival();
            Assert.Equal(50, lost.splitDebuffInformation[0].count);
        }

        /// <summary>
        /// Returns the damage of every shot that was actually fired, taken from the entries added
        /// to firedProjectiles after the loop began.
        /// </summary>
        private static List<float> Fire(GameObject prefab, GameObject owner, int shots)
        {
            int before = ProjectileManager.firedProjectiles.Count;
            for (int shot = 0; shot < shots; shot++)
            {
                ProjectileManager.FireProjectile(new FireProjectileInfo { projectilePrefab = prefab, owner = owner, damage = 10f });
            }
            return ProjectileManager.firedProjectiles.Skip(before).Select(fired => fired.damage).ToList();
        }

        [Fact]
        public void MergeProjectilesFiresTheLimitAndBanksTheRestForTheNextSecond()
        {
            Game.Advance();
            var prefab = new GameObject("ItemDAGGERprojectile(Clone)");
            // 12 of the 15 shots go out at once and the other 3 are held back.
            Assert.Equal(12, Fire(prefab, attacker, 15).Count);
            Game.Advance(1f);
            // In the next second a single shot carries its own 10 damage plus the 3 held-back
            // shots: 10 + 3 × 10 = 40.
            Assert.Equal(new[] { 40f }, Fire(prefab, attacker, 1));
        }

        [Fact]
        public void MergeProjectilesCountsEachOwnerAndKindAndLimitsOnlyListedHostShots()
        {
            Game.Advance();
            var dagger = new GameObject("DaggerProjectile");
            Assert.Equal(12, Fire(dagger, attacker, 15).Count);
            // Counts are kept per owner and per kind of projectile. Names that are not on the
            // list, shots with no owner, and shots fired on a client are not limited.
            Assert.Equal(12, Fire(dagger, new GameObject("Other"), 15).Count);
            Assert.Equal(12, Fire(new GameObject("MissileProjectile"), attacker, 15).Count);
            Assert.Equal(15, Fire(new GameObject("LaserBolt"), attacker, 15).Count);
            Assert.Equal(15, Fire(dagger, null, 15).Count);
            using (Game.Client())
            {
                Assert.Equal(15, Fire(dagger, attacker, 15).Count);
            }
            // The setting "laser" catches "LaserBolt", so a listed name matches as part of the
            // name and regardless of case.
            using (Game.Set(LagFixPlugin.MergedProjectiles, "laser"))
            {
                Assert.Equal(12, Fire(new GameObject("LaserBolt"), attacker, 15).Count);
            }
        }
    }
}
