/*
 * Checks the merging of damage-over-time stacks and of timed buff stacks into single entries that
 * still count every stack. Each test starts with a new body from Game.Body and a DotController
 * added to it. The tests then compare the number of list entries with the buff count to show that
 * merged entries keep the full stack count.
 */
using RoR2;
using UnityEngine;
using Xunit;
using DotIndex = RoR2.DotController.DotIndex;

namespace LagFix.Tests
{
    public class StacksTests
    {
        private static readonly BuffIndex Bleeding = RoR2Content.Buffs.Bleeding.buffIndex;
        private static readonly BuffIndex Slow = RoR2Content.Buffs.Slow.buffIndex;
        private readonly GameObject attacker = new GameObject("Attacker");
        private readonly CharacterBody body;
        private readonly DotController dots;

        public StacksTests()
        {
            Game.Load();
            body = Game.Body(out _);
            dots = body.gameObject.AddComponent<DotController>();
        }

        /// <summary>
        /// Adds a 3-second DoT with damage multiplier 1. The optional arguments let a test change
        /// the one property that should keep a stack apart.
        /// </summary>
        private void AddDot(GameObject from, DotIndex dotIndex = DotIndex.Bleed, DamageType damageType = DamageType.Generic, uint? maxStacksFromAttacker = null)
        {
            dots.AddDot(from, 3f, null, dotIndex, 1f, new ProcChainMask(), maxStacksFromAttacker, null, damageType);
        }

        [Fact]
        public void MergeDotStacksKeepsStacksThatTickTogetherAsOneEntry()
        {
            AddDot(attacker);
            // Moving the first stack's timer by 0.1 still counts as ticking together. All three
            // stacks merge into one entry of 3 × 0.2 = 0.6 damage, and removing that entry removes
            // all three buff stacks.
            dots.dotStackList[0].timer -= 0.1f;
            AddDot(attacker);
            AddDot(attacker);
            Assert.Single(dots.dotStackList);
            Assert.Equal(0.6f, dots.dotStackList[0].damage, 5);
            Assert.Equal(3, body.GetBuffCount(Bleeding));
            dots.RemoveDotStackAtServer(0);
            Assert.Equal(0, body.GetBuffCount(Bleeding));
        }

        [Fact]
        public void MergeDotStacksKeepsApartWhatDoesNotTickTogether()
        {
            AddDot(attacker);
            // A 0.25 shift is enough to keep stacks apart. Each later call differs in attacker,
            // DoT kind, damage type, stack limit, host or switch, so all eight calls stay separate
            // entries.
            dots.dotStackList[0].timer -= 0.25f;
            AddDot(attacker);
            AddDot(new GameObject("Other"));
            AddDot(attacker, DotIndex.Burn);
            AddDot(attacker, damageType: DamageType.BypassArmor);
            AddDot(attacker, maxStacksFromAttacker: 10);
            using (Game.Client())
            {
                AddDot(attacker);
            }
            using (Game.Set(DotStacks.Enabled, false))
            {
                AddDot(attacker);
            }
            Assert.Equal(8, dots.dotStackList.Count);
        }

        [Fact]
        public void MergeTimedBuffStacksKeepsOneEntryThatExpiresWithAllItsStacks()
        {
            for (int stack = 0; stack < 3; stack++)
            {
                // Three stacks of the same length share one entry, and at 2 seconds all three
                // expire together.
                body.AddTimedBuff(Slow, 2f);
            }
            Assert.Single(body.timedBuffs);
            Assert.Equal(3, body.GetBuffCount(Slow));
            body.UpdateBuffs(2f);
            Assert.Empty(body.timedBuffs);
            Assert.Equal(0, body.GetBuffCount(Slow));
        }

        [Fact]
        public void MergeTimedBuffStacksClearsMergedEntriesWholeTakesOneStackOffTheOldestAndExpandsThemForTheCache()
        {
            body.AddTimedBuff(Slow, 2f);
            body.AddTimedBuff(Slow, 2f);
            // Clearing a merged entry removes every stack it carries.
            body.ClearTimedBuffs(Slow);
            Assert.Equal(0, body.GetBuffCount(Slow));

            // The two 5-second stacks merge and the 2-second stack stays apart. The first removal
            // takes one stack off the merged entry and keeps both entries; the second removal
            // empties that entry, leaving only the 2-second one.
            body.AddTimedBuff(Slow, 5f);
            body.AddTimedBuff(Slow, 5f);
            body.AddTimedBuff(Slow, 2f);
            body.RemoveOldestTimedBuff(Slow);
            Assert.Equal(2, body.GetBuffCount(Slow));
            Assert.Equal(2, body.timedBuffs.Count);
            body.RemoveOldestTimedBuff(Slow);
            Assert.Equal(1, body.GetBuffCount(Slow));
            Assert.Equal(2f, Assert.Single(body.timedBuffs).timer);

            body.AddTimedBuff(Slow, 2f);
            body.AddTimedBuff(Slow, 2f);
            // CacheBuffs splits the merged pair back into one entry per stack, which makes three
            // entries next to the existing one.
            body.CacheBuffs();
            Assert.Equal(3, body.timedBuffs.Count);
            Assert.Equal(3, body.GetBuffCount(Slow));
            body.ClearTimedBuffs(Slow);

            // AttackSpeedOnCrit stacks and stacks added on a client are not merged, which gives
            // four entries.
            body.AddTimedBuff(RoR2Content.Buffs.AttackSpeedOnCrit.buffIndex, 2f);
            body.AddTimedBuff(RoR2Content.Buffs.AttackSpeedOnCrit.buffIndex, 2f);
            using (Game.Client())
            {
                body.AddTimedBuff(Slow, 2f);
                body.AddTimedBuff(Slow, 2f);
            }
            Assert.Equal(4, body.timedBuffs.Count);
        }

        [Fact]
        public void MergeTimedBuffStacksStillRemovesMergedEntriesWholeWhenSwitchedOff()
        {
            body.AddTimedBuff(Slow, 2f);
            body.AddTimedBuff(Slow, 2f);
            // Even with merging off, an entry merged earlier expires with all its stacks, so none
            // remain.
            using (Game.Set(TimedBuffStacks.Enabled, false))
            {
                body.UpdateBuffs(2f);
            }
            Assert.Equal(0, body.GetBuffCount(Slow));
        }
    }
}
