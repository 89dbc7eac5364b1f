/*
 * Limits enemy spawning on the host in two ways. After each combat director's FixedUpdate it
 * clamps the credit the director has saved up, and before each spawn attempt it refuses the
 * attempt when too many enemies are alive or too many spawns were already let through in the
 * current second. Private director members are read through reflection handles resolved once when
 * the type loads. The per-second counter is a single static window shared by all directors.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;

namespace LagFix
{
    internal static class SpawnLimits
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> CreditCapCards;
        internal static ConfigEntry<int> MaxAliveMonsters;
        internal static ConfigEntry<int> SpawnsPerSecond;

        /// <summary>
        /// These handles are null if the member is not found, and then the cost reads as 0.
        /// </summary>
        private static readonly FieldInfo CurrentCardCostField = AccessTools.Field(typeof(CombatDirector), "currentMonsterCardCost");
        private static readonly MethodInfo MostExpensiveCost = AccessTools.PropertyGetter(typeof(CombatDirector), "mostExpensiveMonsterCostInDeck");

        public static void Init(ConfigFile config, Harmony harmony)
        {
            Enabled = config.Bind("Spawns", "LimitSpawns", true,
                "Ограничивать спавн врагов в долгих забегах (без бесконечного потока у обелиска Халцонита и подобных событий).");
            CreditCapCards = config.Bind("Spawns", "CreditCapCards", 10f,
                "Сколько «самых дорогих врагов» может накопить директор спавна. Лишние кредиты сгорают.");
            MaxAliveMonsters = config.Bind("Spawns", "MaxAliveMonsters", 80,
                "Больше этого числа живых врагов новые не появляются (для всех источников спавна).");
            SpawnsPerSecond = config.Bind("Spawns", "SpawnsPerSecond", 8,
                "Сколько врагов в секунду может появиться всего.");

            harmony.Patch(
                AccessTools.Method(typeof(CombatDirector), "FixedUpdate"),
                postfix: new HarmonyMethod(typeof(SpawnLimits), nameof(FixedUpdatePostfix)));
            harmony.Patch(
                AccessTools.Method(typeof(CombatDirector), "AttemptSpawnOnTarget"),
                prefix: new HarmonyMethod(typeof(SpawnLimits), nameof(AttemptSpawnPrefix)));
        }

        /// <summary>
        /// Потолок кредитов директора спавна — несколько самых дорогих врагов (или текущей карты,
        /// если она дороже). Лишние кредиты сгорают.
        /// </summary>
        private static void FixedUpdatePostfix(CombatDirector __instance)
        {
            if (!Enabled.Value || !NetworkServer.active || !__instance.enabled)
            {
                return;
            }
            int currentCost = CurrentCardCostField != null ? (int)CurrentCardCostField.GetValue(__instance) : 0;
            // The ceiling is the dearer of the current card and the most expensive card in the
            // deck. If both are 0 the credit is left alone.
            int ceiling = Math.Max(currentCost, MostExpensive(__instance));
            if (ceiling <= 0)
            {
                return;
            }
            // The multiplier is at least 1. For example, a ceiling of 400 with 10 cards gives a
            // cap of 4000, so 5000 credit drops to 4000 and the extra credit is lost.
            float cap = ceiling * Math.Max(1f, CreditCapCards.Value);
            if (__instance.monsterCredit > cap)
            {
                __instance.monsterCredit = cap;
            }
        }

        private static int MostExpensive(CombatDirector director)
        {
            try
            {
                // Any exception from the getter counts as 0, so this clamp depends only on the
                // current card cost.
                return MostExpensiveCost != null ? (int)MostExpensiveCost.Invoke(director, null) : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Новый враг не появляется, если живых врагов (монстры и бездна) уже не меньше лимита
        /// или за эту секунду появилось слишком много.
        /// </summary>
        private static bool AttemptSpawnPrefix(ref bool __result)
        {
            if (!Enabled.Value || !NetworkServer.active)
            {
                return true;
            }
            // Monster and Void team members together are checked against the limit, which is at
            // least 1. A refused attempt reports false to the caller.
            if (TeamComponent.GetTeamMembers(TeamIndex.Monster).Count + TeamComponent.GetTeamMembers(TeamIndex.Void).Count >= Math.Max(1, MaxAliveMonsters.Value))
            {
                __result = false;
                return false;
            }
            float now = UnityEngine.Time.time;
            // A fixed window on game time, shared by every director and every spawn source that
            // goes through this method.
            if (now - windowStart >= 1f)
            {
                windowStart = now;
                spawnedInWindow = 0;
            }
            if (spawnedInWindow >= Math.Max(1, SpawnsPerSecond.Value))
            {
                __result = false;
                return false;
            }
            // An attempt counts as soon as it is let through, whether or not the original method
            // then spawns anything.
            spawnedInWindow++;
            return true;
        }

        /// <summary>
        /// Static fields, so the window carries on across directors and stages.
        /// </summary>
        private static float windowStart;
        private static int spawnedInWindow;
    }
}
