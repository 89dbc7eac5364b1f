/*
 * Registers the settings and installs Harmony prefixes that either replace costly game calls or
 * thin them out, then hands the same Harmony instance to the other static modules. Each prefix
 * reads its setting on every call, so changing a setting takes effect without patching again. A
 * prefix that returns true lets the original method run, and one that returns false skips it, with
 * __result supplying the return value where one is needed. The projectile and effect throttles
 * keep one-second windows per key in static dictionaries for the whole session, and the list of
 * merged projectile names is parsed lazily.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace LagFix
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class LagFixPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.dranodex.lagfix";
        public const string PluginName = "LagFix";
        public const string PluginVersion = "1.4.0";

        /// <summary>
        /// Set in Awake. Log calls made before Awake are dropped silently.
        /// </summary>
        internal static LagFixPlugin Instance;

        internal static ConfigEntry<bool> FastLuck;
        internal static ConfigEntry<bool> MergeThornStacks;
        internal static ConfigEntry<int> ThornStackCap;
        internal static ConfigEntry<bool> MergeProjectiles;
        internal static ConfigEntry<int> ProjectilesPerSecond;
        internal static ConfigEntry<string> MergedProjectiles;
        internal static ConfigEntry<bool> ThrottleEffects;
        internal static ConfigEntry<int> EffectsPerSecond;
        internal static ConfigEntry<bool> InstantExperience;
        internal static ConfigEntry<bool> InstantGold;
        internal static ConfigEntry<bool> MutePlanula;
        internal static ConfigEntry<bool> TameBlackHoles;
        internal static ConfigEntry<string> BlackHoleNames;
        internal static ConfigEntry<bool> LogEffectNames;

        /// <summary>
        /// Holds the setting string that was last parsed into mergedList. IsMerged compares against
        /// it to notice when the setting changes.
        /// </summary>
        private static string mergedListSource;
        /// <summary>
        /// Cached after the first successful load, so the resource lookup happens only until the
        /// sound is found.
        /// </summary>
        private static RoR2.NetworkSoundEventDef planulaSound;

        private void Awake()
        {
            Instance = this;

            FastLuck = Config.Bind("Items", "FastLuck", true,
                "57-листный клевер: считать удачу по формуле одним-двумя бросками вместо броска на каждую единицу удачи. Шансы те же.");
            MergeThornStacks = Config.Bind("Items", "MergeThornStacks", true,
                "Вредный шип: объединять переносимые стаки урона (кровотечение, горение…) в меньшее число стаков с тем же общим уроном.");
            ThornStackCap = Config.Bind("Items", "ThornStackCap", 50,
                "Вредный шип: сколько стаков одного эффекта максимум переносится одному врагу. Урон с лишних добавляется к ним; у дебаффов без урона лишние отбрасываются.");
            MergeProjectiles = Config.Bind("Items", "MergeProjectiles", true,
                "AtG, Церемониальный кинжал, Связка петард: если снарядов больше лимита в секунду, лишние не создаются, а их урон добавляется к следующему снаряду.");
            ProjectilesPerSecond = Config.Bind("Items", "ProjectilesPerSecond", 12,
                "Сколько таких снарядов в секунду может выпустить один игрок (на каждый вид снаряда).");
            MergedProjectiles = Config.Bind("Items", "MergedProjectiles",
                "MissileProjectile,DaggerProjectile,FireworkProjectile",
                "Имена снарядов, которые объединяются (через запятую, достаточно части имени).");

            ThrottleEffects = Config.Bind("Effects", "ThrottleEffects", true,
                "Ограничивать число одинаковых визуальных эффектов в секунду (взрывы Бензина, молнии Укулеле и Полилютни, Огонёк, Руническая линза…). На урон не влияет.");
            EffectsPerSecond = Config.Bind("Effects", "EffectsPerSecond", 15,
                "Сколько одинаковых эффектов в секунду показывать.");
            InstantExperience = Config.Bind("Effects", "InstantExperience", true,
                "Давать опыт сразу, без летящих шариков опыта (у хоста).");
            InstantGold = Config.Bind("Effects", "InstantGold", true,
                "Давать золото сразу, без летящих монеток (у хоста).");
            MutePlanula = Config.Bind("Effects", "MutePlanula", true,
                "Планула: убрать звук лечения, который играет при каждом ударе по игроку (у хоста). Лечение остаётся.");
            TameBlackHoles = Config.Bind("Effects", "TameBlackHoles", true,
                "«Чёрные дыры»: убирать слепящие вспышки, свет и искажение, оставляя кольцо и границу.");
            BlackHoleNames = Config.Bind("Effects", "BlackHoleNames", BlackHole.DefaultNames,
                "Части имён объектов, считающихся «чёрными дырами» (через запятую).");
            LogEffectNames = Config.Bind("Debug", "LogEffectNames", false,
                "Писать в лог имена появляющихся эффектов и снарядов — чтобы найти, какой эффект добавить в BlackHoleNames.");

            var harmony = new Harmony(PluginGuid);
            // Each Patch call stands on its own, so a game method that cannot be found disables
            // only the feature that needs it.
            Patch(harmony, typeof(RoR2.Util), "CheckRoll", new[] { typeof(float), typeof(float), typeof(CharacterMaster) }, nameof(CheckRollPrefix));
            Patch(harmony, typeof(VineOrb), "OnArrival", new Type[0], nameof(VineOrbPrefix));
            Patch(harmony, typeof(ProjectileManager), "FireProjectile", new[] { typeof(FireProjectileInfo) }, nameof(FireProjectilePrefix));
            Patch(harmony, typeof(EffectManager), "SpawnEffect", new[] { typeof(GameObject), typeof(EffectData), typeof(bool) }, nameof(SpawnEffectPrefabPrefix));
            Patch(harmony, typeof(EffectManager), "SpawnEffect", new[] { typeof(EffectIndex), typeof(EffectData), typeof(bool) }, nameof(SpawnEffectIndexPrefix));
            // Null argument types make AccessTools look the method up by name alone, without
            // matching an overload.
            Patch(harmony, typeof(RoR2.ExperienceManager), "AwardExperience", null, nameof(AwardExperiencePrefix));
            Patch(harmony, typeof(OrbManager), "AddOrb", null, nameof(AddOrbPrefix));
            Patch(harmony, typeof(RoR2.Audio.EntitySoundManager), "EmitSoundServer", new[] { typeof(RoR2.Audio.NetworkSoundEventIndex), typeof(GameObject) }, nameof(EmitSoundPrefix));
            // The module Init calls bind their own config sections to this plugin's config file
            // and patch with the same Harmony instance.
            BlackHole.Patch(harmony);
            SpawnLimits.Init(Config, harmony);
            HealNumbers.Init(Config, harmony);
            DotStacks.Init(Config, harmony);
            TimedBuffStacks.Init(Config, harmony);
            DamageNumbers.Init(Config, harmony);

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        private void Patch(Harmony harmony, Type type, string method, Type[] args, string prefix)
        {
            try
            {
                // Any exception from the lookup or from patching is logged here, and Awake carries
                // on with the next patch.
                harmony.Patch(AccessTools.Method(type, method, args), new HarmonyMethod(typeof(LagFixPlugin), prefix));
            }
            catch (Exception exception)
            {
                Logger.LogError("Не удалось пропатчить " + type.Name + "." + method + ": " + exception.Message);
            }
        }

        internal static void Log(string text)
        {
            if (Instance != null)
            {
                Instance.Logger.LogInfo(text);
            }
        }

        /// <summary>
        /// 57-листный клевер. Vanilla бросает кубик на каждую единицу удачи.
        /// Считаем одним-двумя бросками, вероятность такая же:
        /// положительная — шанс срабатывания, 1 - (1 - шанс)^(удача + 1)
        /// отрицательная — шанс^(-удача + 1)
        /// </summary>
        private static bool CheckRollPrefix(float percentChance, float luck, CharacterMaster effectOriginMaster, ref bool __result)
        {
            if (!FastLuck.Value)
            {
                return true;
            }
            // A zero or negative chance fails at once, without drawing a random number.
            if (percentChance <= 0f)
            {
                __result = false;
                return false;
            }

            // Fractional luck is rounded up in size, so luck 0.5 gives one extra roll and luck
            // -1.5 gives two.
            int rolls = Mathf.CeilToInt(Mathf.Abs(luck));
            // The base roll is shared by every branch and counts as the roll made with no luck at
            // all.
            float guaranteed = UnityEngine.Random.Range(0f, 100f);

            if (rolls == 0 || luck == 0f)
            {
                __result = guaranteed < percentChance;
                return false;
            }

            // The chance is clamped to 1 so the powers below stay between 0 and 1.
            double chance = Math.Min(percentChance, 100f) / 100.0;

            if (luck > 0f)
            {
                // A base-roll success needs no luck, so the body is not marked as lucky.
                if (guaranteed < percentChance)
                {
                    __result = true;
                    return false;
                }
                // The extra rolls only matter after the base roll fails. For example, with 10%
                // chance and luck 2 the extra success is 1 - 0.9^2 = 0.19, and the total is 0.1 +
                // 0.9 * 0.19 = 0.271, which equals 1 - 0.9^3.
                double luckySuccess = 1.0 - Math.Pow(1.0 - chance, rolls);
                __result = UnityEngine.Random.value < luckySuccess;
                if (__result)
                {
                    // Reached only when the base roll failed and the extra roll succeeded, so the
                    // flag means luck decided the result.
                    MarkLucky(effectOriginMaster);
                }
            }
            else
            {
                // The base roll and every extra roll must all succeed. For example, with 50%
                // chance and luck -1 the result is 0.5 * 0.5 = 25%.
                __result = guaranteed < percentChance && UnityEngine.Random.value < Math.Pow(chance, rolls);
            }
            return false;
        }

        /// <summary>Помечает тело владельца, если бросок сработал благодаря удаче.</summary>
        private static void MarkLucky(CharacterMaster master)
        {
            if (master == null)
            {
                return;
            }
            GameObject body = master.GetBodyObject();
            CharacterBody characterBody = body != null ? body.GetComponent<CharacterBody>() : null;
            if (characterBody != null)
            {
                characterBody.wasLucky = true;
            }
        }

        /// <summary>
        /// Вредный шип. Vanilla разбирает перенесённые эффекты поштучно. Если стаков больше лимита,
        /// DoT-эффекты накладываем сами лимитом стаков с множителем урона (стаки / лимит),
        /// у остальных дебаффов лишние стаки отбрасываются.
        /// </summary>
        private static void VineOrbPrefix(VineOrb __instance)
        {
            if (!MergeThornStacks.Value || __instance.splitDebuffInformation == null)
            {
                return;
            }
            // The cap is at least 1, so the count / cap multiplier below never divides by zero.
            int cap = Math.Max(1, ThornStackCap.Value);
            HurtBox target = __instance.target;
            // Body is null when the target or its health component is gone. Such entries are
            // clamped further down rather than inflicted.
            CharacterBody body = target != null && target.healthComponent != null ? target.healthComponent.body : null;

            // If no entry is over the cap, the orb's list is left exactly as it was.
            bool merge = false;
            foreach (VineOrb.SplitDebuffInformation info in __instance.splitDebuffInformation)
            {
                merge |= info.count > cap;
            }
            if (!merge)
            {
                return;
            }

            // The orb gets a new copy of the list before any entry is edited, and each edited
            // entry is stored back at its index further down.
            var list = new List<VineOrb.SplitDebuffInformation>(__instance.splitDebuffInformation);
            __instance.splitDebuffInformation = list;

            for (int i = 0; i < list.Count; i++)
            {
                VineOrb.SplitDebuffInformation info = list[i];
                if (info.count <= cap)
                {
                    continue;
                }
                BuffDef buffDef = BuffCatalog.GetBuffDef(info.index);
                if (buffDef != null && buffDef.isDOT && body != null)
                {
                    DotController.DotIndex dotIndex = DotController.GetDotDefIndex(buffDef);
                    DotController.DotDef dotDef = DotController.GetDotDef(dotIndex);
                    // With no DoT definition the entry is left unchanged, so the original
                    // OnArrival handles all of its stacks.
                    if (dotDef == null)
                    {
                        continue;
                    }
                    var dotInfo = new InflictDotInfo
                    {
                        attackerObject = info.attacker,
                        victimObject = body.gameObject,
                        dotIndex = dotIndex,
                        duration = info.duration == 0f ? dotDef.interval : info.duration,
                        hitHurtBox = target,
                        procChainMask = info.procChainMask,
                        damageMultiplier = (float)info.count / cap,
                    };
                    // The cap stacks share the whole damage. For example, 120 stacks with a cap of
                    // 50 become 50 stacks at multiplier 2.4, which is again 120 stacks' worth.
                    for (int stack = 0; stack < cap; stack++)
                    {
                        DotController.InflictDot(ref dotInfo);
                    }
                    // Zero count makes the original OnArrival, which runs after this prefix, add
                    // nothing more for this entry.
                    info.count = 0;
                }
                else
                {
                    // For debuffs without damage, or when there is no body, only cap stacks are
                    // passed on and the extra ones are dropped.
                    info.count = cap;
                }
                list[i] = info;
            }
        }

        /// <summary>
        /// Keyed by the owner's instance ID and the prefab name, so every owner has its own limit
        /// for each kind of projectile.
        /// </summary>
        private static readonly Dictionary<string, ProjectileBudget> budgets = new Dictionary<string, ProjectileBudget>();
        private static string[] mergedList = new string[0];

        private class ProjectileBudget
        {
            public float windowStart;
            public int fired;
            public float bankedDamage;
        }

        private static bool IsMerged(string prefabName)
        {
            // String != compares values, so the list is parsed again only when the setting text
            // really changes.
            if (mergedListSource != MergedProjectiles.Value)
            {
                mergedListSource = MergedProjectiles.Value;
                mergedList = SplitNames(mergedListSource);
            }
            foreach (string name in mergedList)
            {
                // A case-insensitive substring match, so "dagger" matches any prefab name that
                // contains it.
                if (prefabName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        internal static string[] SplitNames(string text)
        {
            var result = new List<string>();
            // A null setting gives an empty list. Parts are trimmed and blank parts are dropped,
            // so "A, ,B" becomes A and B.
            foreach (string part in (text ?? "").Split(','))
            {
                string name = part.Trim();
                if (name.Length > 0)
                {
                    result.Add(name);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// AtG / Церемониальный кинжал / Связка петард на хосте создают снаряд на каждое срабатывание,
        /// и при больших стаках это сотни снарядов. Ограничиваем хост: снаряд сверх лимита в секунду
        /// не создаётся, а его урон добавляется к следующему.
        /// </summary>
        private static bool FireProjectilePrefix(ref FireProjectileInfo fireProjectileInfo)
        {
            GameObject prefab = fireProjectileInfo.projectilePrefab;
            if (LogEffectNames.Value && prefab != null)
            {
                Log("Снаряд: " + prefab.name);
            }
            // Only projectiles fired on the server and with an owner are limited. Everything else
            // passes through unchanged.
            if (!MergeProjectiles.Value || !NetworkServer.active || prefab == null || fireProjectileInfo.owner == null)
            {
                return true;
            }
            if (!IsMerged(prefab.name))
            {
                return true;
            }

            string key = fireProjectileInfo.owner.GetInstanceID() + "/" + prefab.name;
            if (!budgets.TryGetValue(key, out ProjectileBudget budget))
            {
                budget = new ProjectileBudget();
                budgets[key] = budget;
            }
            // Game time is used here, so the window follows the game clock and stretches when the
            // game slows down.
            float now = UnityEngine.Time.time;
            // The window is fixed and starts with the first shot after the last one ends. It is
            // not a sliding window.
            if (now - budget.windowStart >= 1f)
            {
                budget.windowStart = now;
                budget.fired = 0;
            }
            if (budget.fired >= Math.Max(1, ProjectilesPerSecond.Value))
            {
                // The skipped projectile is never created. For example, with a limit of 12 and 15
                // shots of 10 damage in one window, 12 shots fire and 30 damage is banked.
                budget.bankedDamage += fireProjectileInfo.damage;
                return false;
            }
            budget.fired++;
            // The banked damage goes onto the next shot that is allowed. In the example above, the
            // first shot of the next window carries 10 + 30 = 40 damage.
            fireProjectileInfo.damage += budget.bankedDamage;
            budget.bankedDamage = 0f;
            return true;
        }

        private class EffectBudget
        {
            public float windowStart;
            public int shown;
        }

        private static readonly Dictionary<int, EffectBudget> effectBudgets = new Dictionary<int, EffectBudget>();

        /// <summary>
        /// The debug log runs before the throttle, so names are logged even for effects that are
        /// then dropped.
        /// </summary>
        private static bool AllowEffect(int key, string name)
        {
            if (LogEffectNames.Value && name != null)
            {
                Log("Эффект: " + name);
            }
            if (!ThrottleEffects.Value)
            {
                return true;
            }
            if (!effectBudgets.TryGetValue(key, out EffectBudget budget))
            {
                budget = new EffectBudget();
                effectBudgets[key] = budget;
            }
            // Unscaled time keeps the window at one real second whatever the time scale is.
            float now = UnityEngine.Time.unscaledTime;
            if (now - budget.windowStart >= 1f)
            {
                budget.windowStart = now;
                budget.shown = 0;
            }
            // The limit is at least 1. Returning false skips SpawnEffect entirely, so the dropped
            // effect is never spawned.
            if (budget.shown >= Math.Max(1, EffectsPerSecond.Value))
            {
                return false;
            }
            budget.shown++;
            return true;
        }

        /// <summary>
        /// Горение, Укулеле-молнии, Полилютня, Огонёк, Руническая линза и т.д. вызывают
        /// EffectManager.SpawnEffect очень часто. Ограничиваем: одинаковый эффект не чаще чем N в
        /// секунду (на урон не влияет, только на визуал).
        /// </summary>
        private static bool SpawnEffectPrefabPrefix(GameObject effectPrefab)
        {
            if (effectPrefab == null)
            {
                return true;
            }
            return AllowEffect(effectPrefab.GetInstanceID(), effectPrefab.name);
        }

        private static bool SpawnEffectIndexPrefix(EffectIndex effectIndex)
        {
            EffectDef def = EffectCatalog.GetEffectDef(effectIndex);
            // Both overloads share one dictionary. Index keys are offset by int.MinValue, so index
            // 0 maps to int.MinValue.
            return AllowEffect(int.MinValue + (int)effectIndex, def != null && def.prefab != null ? def.prefab.name : null);
        }

        /// <summary>
        /// Планула: на каждый удар по носящему проигрывается звук исцеляющего яйца.
        /// Если звук не найден — оставляем vanilla.
        /// </summary>
        private static bool EmitSoundPrefix(RoR2.Audio.NetworkSoundEventIndex __0)
        {
            if (!MutePlanula.Value)
            {
                return true;
            }
            // If the load finds nothing the field stays null, and the load is tried again on the
            // next call while the sound keeps playing.
            if (planulaSound == null)
            {
                planulaSound = LegacyResourcesAPI.Load<RoR2.NetworkSoundEventDef>("NetworkSoundEventDefs/nseParentEggHeal");
            }
            // __0 binds the first argument by position. Only the one matching sound index is
            // suppressed.
            return planulaSound == null || planulaSound.index != __0;
        }

        /// <summary>
        /// На хосте каждая награда опыта превращается в летящие шарики опыта.
        /// Здесь опыт сразу отдаётся команде.
        /// </summary>
        private static bool AwardExperiencePrefix(CharacterBody body, ulong amount)
        {
            // Clients, a missing TeamManager or the setting being off all leave the original
            // experience handling in place.
            if (!InstantExperience.Value || !NetworkServer.active || TeamManager.instance == null)
            {
                return true;
            }
            // Suppressed experience, or a body without a master, awards nothing, and the original
            // method is skipped.
            if (RoR2.SuppressExperience.suppressExperience || body == null || body.master == null)
            {
                return false;
            }
            // The whole amount goes to the team of the body's master, with no orb step in between.
            TeamManager.instance.GiveTeamExperience(body.master.teamIndex, amount);
            return false;
        }

        /// <summary>То же для золота: GoldOrb срабатывает сразу, без полёта.</summary>
        private static bool AddOrbPrefix(Orb orb)
        {
            if (!InstantGold.Value || !NetworkServer.active)
            {
                return true;
            }
            if (!(orb is GoldOrb))
            {
                return true;
            }
            // The gold orb is applied at once and never added to the orb manager, so it has no
            // flight.
            orb.OnArrival();
            return false;
        }
    }
}
