/*
 * Checks instant experience, instant gold and the limits on monster spawns. Experience and gold
 * that arrive at once skip the orb list, so each test asserts that OrbManager's orbsInFlight is
 * empty, or runs one FixedUpdate to let the orbs land. The director tests build a CombatDirector
 * with a set credit and card costs, then read back its credit or spawn results.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using Xunit;

namespace LagFix.Tests
{
    public class RewardsTests
    {
        private readonly TeamManager teams = new GameObject("TeamManager").AddComponent<TeamManager>();
        /// <summary>
        /// This is OrbManager's own list, shared across tests, so it is cleared in the constructor.
        /// </summary>
        private readonly List<Orb> inFlight = OrbManager.instance.orbsInFlight;

        public RewardsTests()
        {
            Game.Load();
            inFlight.Clear();
        }

        private ulong PlayerExperience => teams.teamExperience[(int)TeamIndex.Player];

        [Fact]
        public void InstantExperienceGivesTheTeamTheAmountAtOnce()
        {
            // Game.Body's master is on the player team, so the 30 is added straight to that team.
            ExperienceManager.AwardExperience(new Vector3(), Game.Body(out _), 30);
            Assert.Equal(30ul, PlayerExperience);
            Assert.Empty(inFlight);
        }

        [Fact]
        public void InstantExperienceGivesNothingSuppressedOrMasterlessAndLeavesClientsToOrbs()
        {
            CharacterBody body = Game.Body(out _);
            // Suppressed awards and bodies without a master give nothing and create no orb.
            SuppressExperience.suppressExperience = true;
            try
            {
                ExperienceManager.AwardExperience(new Vector3(), body, 30);
            }
            finally
            {
                SuppressExperience.suppressExperience = false;
            }
            ExperienceManager.AwardExperience(new Vector3(), new GameObject("Masterless").AddComponent<CharacterBody>(), 30);
            Assert.Equal(0ul, PlayerExperience);
            Assert.Empty(inFlight);

            // On a client, and with the feature off, the award travels as an orb. Nothing is added
            // until FixedUpdate lands those orbs: 5 + 7 = 12.
            using (Game.Client())
            {
                ExperienceManager.AwardExperience(new Vector3(), body, 5);
            }
            using (Game.Set(LagFixPlugin.InstantExperience, false))
            {
                ExperienceManager.AwardExperience(new Vector3(), body, 7);
            }
            Assert.Equal(0ul, PlayerExperience);
            OrbManager.instance.FixedUpdate();
            Assert.Equal(12ul, PlayerExperience);
        }

        [Fact]
        public void InstantGoldGivesTheGoldAtOnce()
        {
            CharacterBody body = Game.Body(out HurtBox hurtBox);
            // The gold is on the master as soon as the orb is added, and no orb stays in flight.
            OrbManager.instance.AddOrb(new GoldOrb { target = hurtBox, goldAmount = 25 });
            Assert.Equal(25u, body.master.money);
            Assert.Empty(inFlight);
        }

        [Fact]
        public void InstantGoldLeavesOtherOrbsAndClientsInFlight()
        {
            CharacterBody body = Game.Body(out HurtBox hurtBox);
            // A vine orb, a gold orb sent on a client, and a gold orb sent with the feature off
            // all stay in flight. After FixedUpdate the two gold orbs pay 5 + 7 = 12.
            OrbManager.instance.AddOrb(new VineOrb { target = hurtBox, splitDebuffInformation = new List<VineOrb.SplitDebuffInformation>() });
            using (Game.Client())
            {
                OrbManager.instance.AddOrb(new GoldOrb { target = hurtBox, goldAmount = 5 });
            }
            using (Game.Set(LagFixPlugin.InstantGold, false))
            {
                OrbManager.instance.AddOrb(new GoldOrb { target = hurtBox, goldAmount = 7 });
            }
            Assert.Equal(3, inFlight.Count);
            Assert.Equal(0u, body.master.money);
            OrbManager.instance.FixedUpdate();
            Assert.Equal(12u, body.master.money);
        }

        private static CombatDirector Director(float credit, int currentCardCost, params int[] deckCosts)
        {
            CombatDirector director = new GameObject("Director").AddComponent<CombatDirector>();
            director.monsterCredit = credit;
            director.currentMonsterCardCost = currentCardCost;
            director.monsterCardCosts = deckCosts;
            return director;
        }

        private static float CreditAfterFixedUpdate(CombatDirector director)
        {
            director.FixedUpdate();
            return director.monsterCredit;
        }

        [Fact]
        public void LimitSpawnsCapsTheDirectorsCredit()
        {
            // The credit of 5000 is cut to 4000, ten times the dearest cost of 400.
            Assert.Equal(4000f, CreditAfterFixedUpdate(Director(5000f, 100, 400, 250)));
        }

        [Fact]
        public void LimitSpawnsTakesTheDearerCardAndLeavesCreditWithoutACeilingOrLimit()
        {
            // Here the current card's 450 is dearer than the deck's 400, giving a ceiling of 4500.
            // With no card cost at all, the credit is left at 5000, as it is on a client or with
            // the feature off.
            Assert.Equal(4500f, CreditAfterFixedUpdate(Director(5000f, 450, 400)));
            Assert.Equal(5000f, CreditAfterFixedUpdate(Director(5000f, 0)));
            using (Game.Client())
            {
                Assert.Equal(5000f, CreditAfterFixedUpdate(Director(5000f, 100, 400)));
            }
            using (Game.Set(SpawnLimits.Enabled, false))
            {
                Assert.Equal(5000f, CreditAfterFixedUpdate(Director(5000f, 100, 400)));
            }
        }

        [Fact]
        public void LimitSpawnsRefusesAttemptsOverTheAliveAndPerSecondLimits()
        {
            // Existing monster and void members are moved to no team, so the alive count starts
            // from zero.
            foreach (TeamIndex team in new[] { TeamIndex.Monster, TeamIndex.Void })
            {
                foreach (TeamComponent member in new List<TeamComponent>(TeamComponent.GetTeamMembers(team)))
                {
                    member.teamIndex = TeamIndex.None;
                }
            }
            Game.Advance();
            Transform target = new GameObject("Target").transform;
            CombatDirector director = Director(1000f, 1);
            // Eight attempts in the same second succeed, then the ninth fails. A second director
            // is refused too, so the per-second count is shared between directors.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                Assert.True(director.AttemptSpawnOnTarget(target));
            }
            Assert.False(director.AttemptSpawnOnTarget(target));
            Assert.False(Director(1000f, 1).AttemptSpawnOnTarget(target));

            Game.Advance();
            // In a fresh second, the two added Void members count as alive towards the limit set
            // to 10, which refuses the attempt. Clients and the switched-off feature are not
            // limited.
            new GameObject("Void").AddComponent<TeamComponent>().teamIndex = TeamIndex.Void;
            new GameObject("Void").AddComponent<TeamComponent>().teamIndex = TeamIndex.Void;
            using (Game.Set(SpawnLimits.MaxAliveMonsters, 10))
            {
                Assert.False(director.AttemptSpawnOnTarget(target));
                using (Game.Client())
                {
                    Assert.True(director.AttemptSpawnOnTarget(target));
                }
                using (Game.Set(SpawnLimits.Enabled, false))
                {
                    Assert.True(director.AttemptSpawnOnTarget(target));
                }
            }
        }
    }
}
