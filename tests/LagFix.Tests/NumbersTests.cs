/*
 * Checks that heal numbers and damage numbers are merged into one total per target over an
 * interval. Heals are sent through HealthComponent.SendHeal and flushed by
 * RoR2Application.FixedUpdate into the shared healNumbers list. Damage is flushed by Update into
 * the manager's numbers list. The constructor flushes both once, after a long clock step, so every
 * test starts a fresh interval.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Xunit;

namespace LagFix.Tests
{
    public class NumbersTests
    {
        /// <summary>
        /// heals refers to the shared static list, so it is cleared in the constructor to drop
        /// entries from other tests.
        /// </summary>
        private readonly List<(GameObject target, float amount, bool isCrit, bool healingDisabled)> heals = HealthComponent.healNumbers;
        private readonly DamageNumberManager manager = new GameObject("DamageNumbers").AddComponent<DamageNumberManager>();
        private readonly GameObject victim = new GameObject("Victim");

        public NumbersTests()
        {
            Game.Load();
            // Both flushes start a fresh interval now, with nothing pending.
            Game.Advance();
            // FixedUpdate flushes heals and Update flushes damage, so both are called.
            Game.Application.FixedUpdate();
            Game.Application.Update();
            heals.Clear();
            victim.transform.position = new Vector3(1f, 2f, 3f);
        }

        private static void FixedUpdateAfter(float seconds)
        {
            Game.Advance(seconds);
            Game.Application.FixedUpdate();
        }

        [Fact]
        public void MergeHealNumbersShowsOneSumPerInterval()
        {
            for (int heal = 0; heal < 3; heal++)
            {
                HealthComponent.SendHeal(victim, 5f, false, false);
            }
            // Half a second is not yet a full interval, so nothing is shown. After the second
            // half-second the three heals show as one 15.
            FixedUpdateAfter(0.5f);
            Assert.Empty(heals);
            FixedUpdateAfter(0.5f);
            Assert.Equal(new[] { (victim, 15f, false, false) }, heals);
        }

        [Fact]
        public void MergeHealNumbersKeepsDisabledHealingApartSkipsGoneTargetsAndFlushesAtMostTenTimesASecond()
        {
            var gone = new GameObject("Gone");
            // Heals with healing disabled are totalled apart from the others. The heal on a target
            // that is destroyed before the flush is dropped.
            HealthComponent.SendHeal(victim, 5f, false, true);
            HealthComponent.SendHeal(victim, 3f, false, false);
            HealthComponent.SendHeal(gone, 4f, false, false);
            Object.Destroy(gone);
            FixedUpdateAfter(1f);
            Assert.Equal(new[] { (victim, 3f, false, false), (victim, 5f, false, true) }, heals);

            heals.Clear();
            // The interval is set to 0.05, yet a flush 0.06 s later shows nothing, and one at 0.12
            // s shows the heal. Flushes therefore come no more than once per 0.1 s.
            using (Game.Set(HealNumbers.Interval, 0.05f))
            {
                FixedUpdateAfter(1f);
                HealthComponent.SendHeal(victim, 2f, false, false);
                FixedUpdateAfter(0.06f);
                Assert.Empty(heals);
                FixedUpdateAfter(0.06f);
                Assert.Single(heals);
            }
            // With merging off, the heal is recorded straight away, which is why the count is 2
            // without a flush.
            using (Game.Set(HealNumbers.Enabled, false))
            {
                HealthComponent.SendHeal(victim, 1f, false, false);
            }
            Assert.Equal(2, heals.Count);
        }

        private static void Hit(GameObject victim, float damage, bool crit = false, TeamIndex team = TeamIndex.Player, DamageColorIndex color = DamageColorIndex.Default)
        {
            // Every hit is given position 9,9,9, so the checks can tell the victim's position from
            // the hit's.
            HealthComponent.HandleDamageDealt(new DamageDealtMessage { victim = victim, damage = damage, crit = crit, position = new Vector3(9f, 9f, 9f), attackerTeam = team, damageColorIndex = color });
        }

        private static void UpdateAfter(float seconds)
        {
            Game.Advance(seconds);
            Game.Application.Update();
        }

        [Fact]
        public void MergeDamageNumbersShowsOneSumPerInterval()
        {
            Hit(victim, 10f, crit: true);
            Hit(victim, 5f);
            UpdateAfter(0.5f);
            Assert.Empty(manager.numbers);
            UpdateAfter(0.5f);
            // The total is shown at the victim's position and counts as a crit because one of the
            // merged hits was.
            Assert.Equal(new[] { (15f, new Vector3(1f, 2f, 3f), true, TeamIndex.Player, DamageColorIndex.Default) }, manager.numbers);
        }

        [Fact]
        public void MergeDamageNumbersKeepsColoursTeamsAndGoneVictimsApart()
        {
            var gone = new GameObject("Gone");
            Hit(victim, 1f, color: DamageColorIndex.Bleed);
            Hit(victim, 2f, team: TeamIndex.Monster);
            Hit(gone, 3f);
            Object.Destroy(gone);
            // Calling the manager directly bypasses merging and shows at once.
            manager.SpawnDamageNumber(7f, new Vector3(), false, TeamIndex.Player, DamageColorIndex.Default);
            Assert.Single(manager.numbers);
            UpdateAfter(1f);
            // The four numbers are the direct one, the bleed-coloured hit, the monster-team hit,
            // and the gone victim's hit. The gone victim's hit is shown at the hit position
            // because the victim no longer exists.
            Assert.Equal(4, manager.numbers.Count);
            Assert.Contains((1f, new Vector3(1f, 2f, 3f), false, TeamIndex.Player, DamageColorIndex.Bleed), manager.numbers);
            Assert.Contains((2f, new Vector3(1f, 2f, 3f), false, TeamIndex.Monster, DamageColorIndex.Default), manager.numbers);
            Assert.Contains((3f, new Vector3(9f, 9f, 9f), false, TeamIndex.Player, DamageColorIndex.Default), manager.numbers);
        }

        [Fact]
        public void MergeDamageNumbersDropsTotalsWithoutAManagerAndShowsAtOnceWhenOff()
        {
            Hit(victim, 8f);
            // No manager exists at this flush, so the 8 is dropped rather than kept. The next
            // flush then has nothing to show.
            DamageNumberManager.instance = null;
            UpdateAfter(1f);
            DamageNumberManager.instance = manager;
            UpdateAfter(1f);
            Assert.Empty(manager.numbers);
            // With merging off, the hit is shown at once without any flush.
            using (Game.Set(DamageNumbers.Enabled, false))
            {
                Hit(victim, 9f);
            }
            Assert.Single(manager.numbers);
        }
    }
}
