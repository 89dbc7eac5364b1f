/*
 * Installs Harmony patches that cut per-frame work in Risk of Rain 2. It merges luck rolls into
 * one or two draws, condenses thorn debuff transfers, caps projectile and visual-effect spawns per
 * second, awards experience and gold at once, and dims matching "black hole" objects. Awake binds
 * every config entry and then patches. Each prefix checks its entry on every call and returns true
 * to let the game method run, or false to skip it. Projectile and effect caps keep per-key budgets
 * in static dictionaries over one-second windows, and name lists are re-split only when their
 * config text changes.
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
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Assigned in Awake so the static patch methods can log through this plugin's Logger; Log
        /// does nothing while it is still null.
        /// </summary>
        internal static LagFixPlugin Instance;

        // --- Предметы ---

        internal static ConfigEntry<bool> FastLuck;
        internal static ConfigEntry<bool> MergeThornStacks;
        internal static ConfigEntry<int> ThornStackCap; // максимум стаков одного дебаффа на одной цели
        internal static ConfigEntry<bool> MergeProjectiles;
        /// <summary>
        /// Read at each shot with a floor of 1, so 0 or a negative value behaves as 1 shot per
        /// second for each owner and prefab.
        /// </summary>
        internal static ConfigEntry<int> ProjectilesPerSecond;
        /// <summary>
        /// Parsed by SplitNames and cached in IsMerged, which re-splits only when this text
        /// changes.
        /// </summary>
        internal static ConfigEntry<string> MergedProjectiles;

        // --- Частые эффекты ---

        internal static ConfigEntry<bool> ThrottleEffects;
        /// <summary>
        /// Applied per effect key with a floor of 1, like ProjectilesPerSecond.
        /// </summary>
        internal static ConfigEntry<int> EffectsPerSecond;

        // --- Награды ---

        internal static ConfigEntry<bool> InstantExperience;
        internal static ConfigEntry<bool> InstantGold;

        // --- «Чёрные дыры» ---

        internal static ConfigEntry<bool> TameBlackHoles;
        /// <summary>
        /// Parsed and cached by BlackHole.Matches in the same way as MergedProjectiles.
        /// </summary>
        internal static ConfigEntry<string> BlackHoleNames;

        // --- Отладка ---

        internal static ConfigEntry<bool> LogEffectNames;

        /// <summary>
        /// All entries are bound before any patch is applied because the prefixes read these static
        /// fields; a patched method running first would find them null.
        /// </summary>
        void Awake()
        {
            Instance = this;
            FastLuck = Config.Bind("Items", "FastLuck", true, "57-листный клевер: считать удачу по формуле одним-двумя бросками вместо броска на каждую единицу удачи. Шансы те же.");
            MergeThornStacks = Config.Bind("Items", "MergeThornStacks", true, "Вредный шип: объединять переносимые стаки урона (кровотечение, горение…) в меньшее число стаков с тем же общим уроном.");
            ThornStackCap = Config.Bind("Items", "ThornStackCap", 50, "Вредный шип: сколько стаков одного эффекта максимум переносится одному врагу. Урон с лишних добавляется к ним; у дебаффов без урона лишние отбрасываются.");
            MergeProjectiles = Config.Bind("Items", "MergeProjectiles", true, "AtG, Церемониальный кинжал, Связка петард: если снарядов больше лимита в секунду, лишние не создаются, а их урон добавляется к следующему снаряду.");
            ProjectilesPerSecond = Config.Bind("Items", "ProjectilesPerSecond", 12, "Сколько таких снарядов в секунду может выпустить один игрок (на каждый вид снаряда).");
            MergedProjectiles = Config.Bind("Items", "MergedProjectiles", "MissileProjectile,DaggerProjectile,FireworkProjectile", "Имена снарядов, которые объединяются (через запятую, достаточно части имени).");

            ThrottleEffects = Config.Bind("Effects", "ThrottleEffects", true, "Ограничивать число одинаковых визуальных эффектов в секунду (взрывы Бензина, молнии Укулеле и Полилютни, Огонёк, Руническая линза…). На урон не влияет.");
            EffectsPerSecond = Config.Bind("Effects", "EffectsPerSecond", 15, "Сколько одинаковых эффектов в секунду показывать.");

            InstantExperience = Config.Bind("Effects", "InstantExperience", true, "Давать опыт сразу, без летящих шариков опыта (у хоста).");
            InstantGold = Config.Bind("Effects", "InstantGold", true, "Давать золото сразу, без летящих монеток (у хоста).");

            TameBlackHoles = Config.Bind("Effects", "TameBlackHoles", true, "«Чёрные дыры»: убирать слепящие вспышки, свет и искажение, оставляя кольцо и границу.");
            BlackHoleNames = Config.Bind("Effects", "BlackHoleNames", BlackHole.DefaultNames, "Части имён объектов, считающихся «чёрными дырами» (через запятую).");
            LogEffectNames = Config.Bind("Debug", "LogEffectNames", false, "Писать в лог имена появляющихся эффектов и снарядов — чтобы найти, какой эффект добавить в BlackHoleNames.");

            var harmony = new Harmony(PluginGuid);
            // The explicit argument list selects the CheckRoll overload taking two floats and a
            // CharacterMaster, matching CheckRollPrefix's parameters.
            Patch(harmony, typeof(Util), "CheckRoll", new[] { typeof(float), typeof(float), typeof(CharacterMaster) }, "CheckRollPrefix");
            Patch(harmony, typeof(VineOrb), "OnArrival", Type.EmptyTypes, "VineOrbPrefix");
            Patch(harmony, typeof(ProjectileManager), "FireProjectile", new[] { typeof(FireProjectileInfo) }, "FireProjectilePrefix");
            Patch(harmony, typeof(EffectManager), "SpawnEffect", new[] { typeof(GameObject), typeof(EffectData), typeof(bool) }, "SpawnEffectPrefabPrefix");
            Patch(harmony, typeof(EffectManager), "SpawnEffect", new[] { typeof(EffectIndex), typeof(EffectData), typeof(bool) }, "SpawnEffectIndexPrefix");
            // A null argument list makes AccessTools look the method up by name alone.
            Patch(harmony, typeof(ExperienceManager), "AwardExperience", null, "AwardExperiencePrefix");
            Patch(harmony, typeof(OrbManager), "AddOrb", null, "AddOrbPrefix");

            // Unlike the calls above, this is not wrapped in try/catch, so an exception here
            // leaves Awake before the loaded message is logged.
            BlackHole.Patch(harmony);

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        /// <summary>
        /// The prefix is found by name among LagFixPlugin's methods, so each string passed in must
        /// equal the name of a static method in this class.
        /// </summary>
        void Patch(Harmony harmony, Type type, string method, Type[] args, string prefix)
        {
            // A missing target makes the lookup return null and harmony.Patch throw; catching here
            // logs that one failure and lets the remaining patches still be applied.
            try
            {
                harmony.Patch(AccessTools.Method(type, method, args), new HarmonyMethod(typeof(LagFixPlugin), prefix));
            }
            catch (Exception e)
            {
                Logger.LogError("Не удалось пропатчить " + type.Name + "." + method + ": " + e.Message);
            }
        }

        internal static void Log(string text)
        {
            if (Instance != null) Instance.Logger.LogInfo(text);
        }

        // ------------------------------------------------------------------
        // Удача: шанс успеха считается по формуле 1 - (1 - p)^luck вместо
        // отдельного броска на каждую единицу удачи.
        // ------------------------------------------------------------------

        static bool CheckRollPrefix(float percentChance, float luck, CharacterMaster effectOriginMaster, ref bool __result)
        {
            // Returning true lets the game's own CheckRoll run unchanged.
            if (!FastLuck.Value) return true;
            // A zero or negative chance fails at once, with no random draw.
            if (percentChance <= 0f)
            {
                __result = false;
                return false;
            }

            // Luck is rounded up by magnitude, so luck 1.5 or -1.5 both give count 2.
            int count = Mathf.CeilToInt(Mathf.Abs(luck));
            float first = UnityEngine.Random.Range(0f, 100f);
            // Count is 0 only when luck is 0, so this handles the plain single roll against a
            // 0–100 draw.
            if (count == 0 || luck == 0f)
            {
                __result = first < percentChance;
                return false;
            }

            // The chance is clamped to 100 percent so that 1 - p never goes negative inside
            // Math.Pow.
            double p = Math.Min(percentChance, 100f) / 100.0;
            if (luck > 0f)
            {
                // Удачный первый бросок = успех, иначе ещё |luck| бросков.
                if (first < percentChance)
                {
                    __result = true;
                    return false;
                }
                // Example: percentChance 10, luck 2 gives p 0.1 and chance 1 - 0.9² = 0.19.
                // Together with the first roll, success is 0.1 + 0.9·0.19 = 0.271, the same as 1 -
                // 0.9³ from three separate rolls.
                double chance = 1.0 - Math.Pow(1.0 - p, count);
                __result = UnityEngine.Random.value < chance;
                // wasLucky is set only when the first roll missed and luck turned the result into
                // a success.
                if (__result) MarkLucky(effectOriginMaster);
            }
            else
            {
                // Отрицательная удача: должны пройти и первый бросок, и все остальные.
                __result = first < percentChance && UnityEngine.Random.value < Math.Pow(p, count);
            }
            return false;
        }

        // Отмечает тело владельца эффекта как получившее успех благодаря удаче.
        static void MarkLucky(CharacterMaster master)
        {
            // Each step checks for null, so a missing master, body object or CharacterBody leaves
            // nothing marked.
            GameObject body = master != null ? master.GetBodyObject() : null;
            CharacterBody characterBody = body != null ? body.GetComponent<CharacterBody>() : null;
            if (characterBody != null) characterBody.wasLucky = true;
        }

        // ------------------------------------------------------------------
        // Вредный шип. Если стаков одного дебаффа больше лимита, урон наносящие
        // дебаффы накладываются лимитом стаков с увеличенным множителем урона
        // (общий урон тот же), а у дебаффов без урона лишние стаки отбрасываются.
        // ------------------------------------------------------------------

        static void VineOrbPrefix(VineOrb __instance)
        {
            // The prefix returns void, so the original OnArrival always runs afterwards and
            // applies whatever counts this method leaves in the list.
            if (!MergeThornStacks.Value) return;
            if (__instance.splitDebuffInformation == null) return;

            // The cap is floored at 1, which also keeps the division below from dividing by zero.
            int cap = Math.Max(1, ThornStackCap.Value);
            HurtBox target = __instance.target;
            // Body is null when the target or its health component is gone; in that case
            // damage-over-time entries are truncated instead of re-inflicted.
            CharacterBody body = target != null && target.healthComponent != null ? target.healthComponent.body : null;

            bool anyOverflow = false;
            foreach (VineOrb.SplitDebuffInformation information in __instance.splitDebuffInformation)
            {
                anyOverflow |= information.count > cap;
            }
            // When no entry exceeds the cap, the list is left untouched and nothing is copied.
            if (!anyOverflow) return;

            // The edits go into a new list assigned to the orb, so the list object the orb held
            // before is not modified.
            var corrected = new List<VineOrb.SplitDebuffInformation>(__instance.splitDebuffInformation);
            __instance.splitDebuffInformation = corrected;
            for (int i = 0; i < corrected.Count; i++)
            {
                // Edits to this local are stored back into the list at the end of each pass.
                VineOrb.SplitDebuffInformation information = corrected[i];
                if (information.count <= cap) continue;

                BuffDef debuff = BuffCatalog.GetBuffDef(information.index);
                if (debuff != null && debuff.isDOT && body != null)
                {
                    DotController.DotIndex dot = DotController.GetDotDefIndex(debuff);
                    DotController.DotDef dotDef = DotController.GetDotDef(dot);
                    if (dotDef == null) continue;  // не усекаем стек, если не знаем, чем его восполнить

                    var inflict = new InflictDotInfo();
                    inflict.attackerObject = information.attacker;
                    inflict.victimObject = body.gameObject;
                    inflict.dotIndex = dot;
                    // A zero duration is replaced by the DoT's tick interval.
                    inflict.duration = information.duration == 0f ? dotDef.interval : information.duration;
                    inflict.hitHurtBox = target;
                    inflict.procChainMask = information.procChainMask;
                    // Example: 120 bleed stacks with cap 50 give multiplier 2.4, and 50 stacks at
                    // 2.4 deal the damage of 120.
                    inflict.damageMultiplier = (float)information.count / cap;

                    // The capped stacks are inflicted here, before OnArrival runs.
                    for (int n = 0; n < cap; n++)
                    {
                        DotController.InflictDot(ref inflict);
                    }
                    // Zeroing the count stops the original from adding the full, uncapped stack
                    // count on top.
                    information.count = 0;
                }
                else
                {
                    // Non-damage debuffs, and damage ones with no living body, simply lose their
                    // excess stacks.
                    information.count = cap;
                }
                corrected[i] = information;
            }
        }

        // ------------------------------------------------------------------
        // Снаряды. Потолок на игрока в секунду на каждый префаб; лишние снаряды
        // не создаются, а их урон добавляется к следующему — суммарно весь урон
        // остаётся, меняется только число физических объектов и эффектов.
        // MergedProjectiles — части имён префабов (без учёта регистра).
        // ------------------------------------------------------------------

        class ProjectileBudget { public float windowStart; public int fired; public float bankedDamage; }
        /// <summary>
        /// Keyed by owner instance ID plus prefab name, e.g. "12345/MissileProjectile". Entries are
        /// never removed, and banked damage stays in an entry until that owner fires that prefab
        /// again.
        /// </summary>
        static readonly Dictionary<string, ProjectileBudget> budgets = new Dictionary<string, ProjectileBudget>();
        static string[] mergedList = new string[0];
        static string mergedListSource;

        static bool IsMerged(string prefabName)
        {
            // The cache is rebuilt only when the config text differs from the text it was last
            // built from.
            if (mergedListSource != MergedProjectiles.Value)
            {
                mergedListSource = MergedProjectiles.Value;
                mergedList = SplitNames(mergedListSource);
            }
            foreach (string needle in mergedList)
            {
                // The match is a case-insensitive substring test, so "missile" matches
                // "MissileProjectile(Clone)".
                if (prefabName.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        internal static string[] SplitNames(string text)
        {
            var result = new List<string>();
            // Null text is treated as empty, and blank pieces are dropped: "a, ,b" yields ["a",
            // "b"].
            foreach (string piece in (text ?? "").Split(','))
            {
                string trimmed = piece.Trim();
                if (trimmed.Length > 0) result.Add(trimmed);
            }
            return result.ToArray();
        }

        /// <summary>
        /// The info is passed by ref so that the damage added here reaches the original
        /// FireProjectile.
        /// </summary>
        static bool FireProjectilePrefix(ref FireProjectileInfo fireProjectileInfo)
        {
            GameObject prefab = fireProjectileInfo.projectilePrefab;
            // Logging happens before any filter, so every projectile is named while LogEffectNames
            // is on.
            if (LogEffectNames.Value && prefab != null) Log("Снаряд: " + prefab.name);

            // Budgets apply only on the server; clients and non-matching shots run the original
            // untouched.
            if (!MergeProjectiles.Value || !NetworkServer.active) return true;
            if (prefab == null || fireProjectileInfo.owner == null) return true;
            if (!IsMerged(prefab.name)) return true;

            string key = fireProjectileInfo.owner.GetInstanceID() + "/" + prefab.name;
            ProjectileBudget budget;
            if (!budgets.TryGetValue(key, out budget))
            {
                budget = new ProjectileBudget();
                budgets[key] = budget;
            }
            // The window uses scaled game time. A new budget starts at windowStart 0, so its first
            // shot opens a fresh window.
            float now = Time.time;
            if (now - budget.windowStart >= 1f)
            {
                budget.windowStart = now;
                budget.fired = 0;
            }

            // With a limit of 12, the 13th and later shots in a window are not spawned and their
            // damage is banked.
            if (budget.fired >= Math.Max(1, ProjectilesPerSecond.Value))
            {
                budget.bankedDamage += fireProjectileInfo.damage;
                return false;
            }

            budget.fired++;
            // The first allowed shot after banking carries all the banked damage, so total damage
            // over time is unchanged.
            fireProjectileInfo.damage += budget.bankedDamage;
            budget.bankedDamage = 0f;
            return true;
        }

        // ------------------------------------------------------------------
        // Визуальные эффекты. Общую логику для обеих перегрузок SpawnEffect
        // держит AllowEffect.
        // ------------------------------------------------------------------

        class EffectBudget { public float windowStart; public int shown; }
        /// <summary>
        /// Keys are prefab instance IDs from the prefab overload, or int.MinValue plus the effect
        /// index from the index overload.
        /// </summary>
        static readonly Dictionary<int, EffectBudget> effectBudgets = new Dictionary<int, EffectBudget>();

        static bool AllowEffect(int key, string name)
        {
            if (LogEffectNames.Value && name != null) Log("Эффект: " + name);
            if (!ThrottleEffects.Value) return true;

            EffectBudget budget;
            if (!effectBudgets.TryGetValue(key, out budget))
            {
                budget = new EffectBudget();
                effectBudgets[key] = budget;
            }
            // Unscaled time keeps the one-second window the same length during slow motion or
            // pause.
            float now = Time.unscaledTime;
            if (now - budget.windowStart >= 1f)
            {
                budget.windowStart = now;
                budget.shown = 0;
            }
            // Once the limit is reached, every further spawn of this key is skipped until the
            // window rolls over.
            if (budget.shown >= Math.Max(1, EffectsPerSecond.Value)) return false;

            budget.shown++;
            return true;
        }

        static bool SpawnEffectPrefabPrefix(GameObject effectPrefab)
        {
            // A null prefab is left for the original method to handle.
            if (effectPrefab == null) return true;
            return AllowEffect(effectPrefab.GetInstanceID(), effectPrefab.name);
        }

        static bool SpawnEffectIndexPrefix(EffectIndex effectIndex)
        {
            EffectDef def = EffectCatalog.GetEffectDef(effectIndex);
            // Index 0 maps to int.MinValue and index 5 to int.MinValue + 5. The name is null when
            // the catalog has no prefab, which only disables logging.
            return AllowEffect(int.MinValue + (int)effectIndex, def != null && def.prefab != null ? def.prefab.name : null);
        }

        // ------------------------------------------------------------------
        // Награды. Опыт и золото начисляются сразу, без летящих шариков и монеток.
        // ------------------------------------------------------------------

        static bool AwardExperiencePrefix(CharacterBody body, ulong amount)
        {
            // The original flying-orb award runs when the option is off, on clients, or before a
            // TeamManager exists.
            if (!InstantExperience.Value || !NetworkServer.active || TeamManager.instance == null) return true;

            // In these cases nothing is awarded and the original is still skipped.
            if (SuppressExperience.suppressExperience || body == null || body.master == null) return false;
            // The experience goes to the whole team of the body's master, not to a single
            // character.
            TeamManager.instance.GiveTeamExperience(body.master.teamIndex, amount);
            return false;
        }

        static bool AddOrbPrefix(Orb orb)
        {
            if (!InstantGold.Value || !NetworkServer.active) return true;
            var gold = orb as GoldOrb;
            // Only gold orbs are intercepted; every other orb is added normally.
            if (gold == null) return true;

            // Calling OnArrival directly applies the orb's effect at once, and because false is
            // returned the orb is never added to the manager.
            orb.OnArrival();
            return false;
        }
    }

    // ------------------------------------------------------------------
    // «Чёрные дыры»: у подходящих по имени объектов гаснут свет, постобработка
    // и рендереры вспышек и искажения; кольцо и граница остаются. Урон не меняется.
    // ------------------------------------------------------------------

    static class BlackHole
    {
        /// <summary>
        /// The default value of BlackHoleNames: substrings matched against spawned object names.
        /// </summary>
        public const string DefaultNames = "ElementalRingVoidBlackHole,NullifierDeathBomb,VoidJailerDeathBomb,VoidMegaCrabDeathBomb,VoidDeathBomb,GravSphere";

        static string[] names = new string[0];
        static string namesSource;

        /// <summary>
        /// Postfixes run after spawned effects, projectile ghosts and projectiles initialise. This
        /// method is not guarded, so a missing target throws to its caller.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            var suffix = new HarmonyMethod(typeof(BlackHole), "SpawnedPostfix");
            harmony.Patch(AccessTools.Method(typeof(EffectComponent), "Start"), null, suffix);
            harmony.Patch(AccessTools.Method(typeof(ProjectileGhostController), "Awake"), null, suffix);
            harmony.Patch(AccessTools.Method(typeof(ProjectileController), "Start"), null, suffix);
        }

        /// <summary>
        /// Typed as MonoBehaviour so one postfix fits all three patched component types.
        /// </summary>
        static void SpawnedPostfix(UnityEngine.MonoBehaviour __instance)
        {
            if (!LagFixPlugin.TameBlackHoles.Value || __instance == null) return;
            GameObject go = __instance.gameObject;
            // Unity clone names carry a "(Clone)" suffix, which the substring match tolerates.
            if (Matches(go.name)) Tame(go);
        }

        static bool Matches(string objectName)
        {
            if (namesSource != LagFixPlugin.BlackHoleNames.Value)
            {
                namesSource = LagFixPlugin.BlackHoleNames.Value;
                names = LagFixPlugin.SplitNames(namesSource);
            }
            foreach (string needle in names)
            {
                if (objectName.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // Всё, что светит и слепит, убираем, а кольцо и границу оставляем.
        static void Tame(GameObject go)
        {
            // Passing true includes inactive children, so lights that switch on later are also
            // turned off.
            foreach (Light light in go.GetComponentsInChildren<Light>(true)) light.enabled = false;

            foreach (Behaviour behaviour in go.GetComponentsInChildren<Behaviour>(true))
            {
                string typeName = behaviour.GetType().Name;
                // Matching by type name means no reference to the post-processing assembly is
                // needed.
                if (typeName == "PostProcessVolume" || typeName == "PostProcessDuration") behaviour.enabled = false;
            }

            // Рендереры, у которых материал или шейдер похож на вспышку, искажение
            // или экранный эффект, отключаем.
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                // Only the first shared material is checked, but disabling the renderer hides all
                // of its materials.
                Material material = renderer.sharedMaterial;
                if (material == null) continue;
                // The material and shader names are joined and lowercased, so either name
                // containing a listed word disables the renderer.
                string shader = (material.name + " " + (material.shader != null ? material.shader.name : "")).ToLowerInvariant();
                foreach (string word in BlindingMaterialWords)
                {
                    if (shader.Contains(word))
                    {
                        renderer.enabled = false;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// These words must stay lowercase because the text they are compared against is
        /// lowercased.
        /// </summary>
        static readonly string[] BlindingMaterialWords = new[] { "distort", "flash", "screen" };
    }
}
