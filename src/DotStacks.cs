/*
 * Merges damage-over-time entries on the server. A prefix on the nine-parameter
 * DotController.AddDot records the stack list length. The postfix then folds the one newly
 * appended entry into an earlier matching entry by adding its damage, and drops it from the list.
 * The shared extraStacks table counts how many stacks each surviving entry has absorbed, and the
 * RemoveDotStackAtServer prefix uses that count to take the same number of extra stacks off the
 * victim's buff. Init must run first, because both patches rely on the reflection handles it
 * resolves.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LagFix
{
    // Урон со временем: кровотечение, яд, горение — любые доты, в том числе
    // модовые (R2API DotAPI).
    //
    // DotController.dotStackList — список стаков дотов: у одной жертвы их может
    // набраться сотни, и каждый обновляется каждый кадр.
    //
    // Объединяются записи одного дота и одного атакующего, у которых тики
    // приходятся на одни и те же моменты, с одинаковой длительностью и
    // damageType. Урон записей складывается, а число объединённых стаков
    // запоминается, чтобы при удалении записи снять столько же баффов.
    internal static class DotStacks
    {
        internal static ConfigEntry<bool> Enabled;

        // Сколько стаков сверх самой записи в неё объединено.
        private static readonly Dictionary<object, int> extraStacks = new Dictionary<object, int>();

        private static FieldInfo stackListField;
        private static FieldInfo dotIndexField;
        private static FieldInfo attackerField;
        private static FieldInfo timerField;
        private static FieldInfo totalDurationField;
        private static FieldInfo damageField;
        private static FieldInfo damageTypeField;

        public static void Init(ConfigFile config, Harmony harmony)
        {
            Enabled = config.Bind("Items", "MergeDotStacks", true,
                "Урон со временем — любой: кровотечение, горение, яд, «свалить» Иглокола, доты из модов (R2API DotAPI): стаки одного игрока, которые наносят урон на одних и тех же тиках, хранятся одной записью. Число стаков и урон те же, что в игре.");

            // totalDurationField may resolve to null, and the postfix then leaves duration out of
            // every comparison.
            var dotStackType = AccessTools.Inner(typeof(DotController), "DotStack");
            stackListField = AccessTools.Field(typeof(DotController), "dotStackList");
            dotIndexField = AccessTools.Field(dotStackType, "dotIndex");
            attackerField = AccessTools.Field(dotStackType, "attackerObject");
            timerField = AccessTools.Field(dotStackType, "timer");
            totalDurationField = AccessTools.Field(dotStackType, "totalDuration");
            damageField = AccessTools.Field(dotStackType, "damage");
            damageTypeField = AccessTools.Field(dotStackType, "damageType");

            // Патчим перегрузку AddDot с девятью параметрами.
            System.Reflection.MethodInfo addDot = null;
            // Overloads are told apart only by parameter count; the last declared nine-parameter
            // AddDot is the one patched.
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(DotController)))
            {
                if (m.Name == "AddDot" && m.GetParameters().Length == 9) addDot = m;
            }
            harmony.Patch(addDot,
                prefix: new HarmonyMethod(typeof(DotStacks), nameof(AddDotPrefix)),
                postfix: new HarmonyMethod(typeof(DotStacks), nameof(AddDotPostfix)));

            harmony.Patch(AccessTools.Method(typeof(DotController), "RemoveDotStackAtServer"),
                prefix: new HarmonyMethod(typeof(DotStacks), nameof(RemoveStackPrefix)));
        }

        // ---- наложение: AddDot с префиксом/постфиксом ----

        private static void AddDotPrefix(DotController __instance, out int __state)
        {
            // Passing the length to the postfix lets it act only when exactly one entry was
            // appended.
            __state = ((IList)stackListField.GetValue(__instance)).Count;
        }

        private static void AddDotPostfix(DotController __instance, int __state,
            DotController.DotIndex __3, uint? __6)
        {
            var stacks = (IList)stackListField.GetValue(__instance);
            // Объединяем, только если добавилась ровно одна запись.
            if (stacks.Count != __state + 1) return;

            var added = stacks[stacks.Count - 1];
            // Clears any count left under this object, even with merging off, so a new entry never
            // starts with absorbed stacks.
            extraStacks.Remove(added);

            // A call whose seventh argument (__6) holds a value always stays a separate entry.
            if (!Enabled.Value || !NetworkServer.active || __6.HasValue) return;

            var def = DotController.GetDotDef(__3);
            if (def == null || (DotController.DotIndex)dotIndexField.GetValue(added) != __3) return;

            var attacker = attackerField.GetValue(added);
            var timer = (float)timerField.GetValue(added);
            var interval = def.interval;
            var type = damageTypeField.GetValue(added);
            // Поля totalDuration может не быть в старых версиях игры.
            var duration = totalDurationField != null ? (float)totalDurationField.GetValue(added) : 0;

            // Scans backwards from the entry just before the new one and merges into the first
            // match; the survivor keeps its own timer, so only damage is combined.
            for (int i = stacks.Count - 2; i >= 0; i--)
            {
                var old = stacks[i];
                if ((DotController.DotIndex)dotIndexField.GetValue(old) != __3) continue;
                if (!ReferenceEquals(attackerField.GetValue(old), attacker)) continue;
                if (!SameRemaining(timer, (float)timerField.GetValue(old), interval)) continue;
                if (totalDurationField != null && duration != (float)totalDurationField.GetValue(old)) continue;
                if (!type.Equals(damageTypeField.GetValue(old))) continue;

                // Example: old damage 4 and added damage 6 leave one entry dealing 10 per tick,
                // and the old entry's count goes from 0 to 1.
                damageField.SetValue(old, (float)damageField.GetValue(old) + (float)damageField.GetValue(added));
                int count;
                extraStacks.TryGetValue(old, out count);
                extraStacks[old] = count + 1;
                stacks.RemoveAt(stacks.Count - 1);
                return;
            }
        }

        private static void RemoveStackPrefix(DotController __instance, int __0)
        {
            var stacks = (IList)stackListField.GetValue(__instance);
            if (__0 < 0 || __0 >= stacks.Count) return;

            var stack = stacks[__0];
            int count;
            // The count is taken out of the table before any later return, so it is consumed only
            // once.
            if (!extraStacks.TryGetValue(stack, out count)) return;
            extraStacks.Remove(stack);

            var def = DotController.GetDotDef((DotController.DotIndex)dotIndexField.GetValue(stack));
            var victimObject = __instance.victimObject;
            var body = victimObject != null ? victimObject.GetComponent<CharacterBody>() : null;
            if (def == null || def.associatedBuff == null || body == null) return;

            var buffIndex = def.associatedBuff.buffIndex;
            // Only the absorbed stacks are subtracted, clamped at zero: 5 buffs with a count of 3
            // leaves 2, and the entry's own stack is not touched by this prefix.
            body.SetBuffCount(buffIndex, System.Math.Max(0, body.GetBuffCount(buffIndex) - count));
        }

        // Стаки тикают в одни и те же моменты, если до их тиков остаётся
        // одинаковое число интервалов.
        private static bool SameRemaining(float aTimer, float bTimer, float interval)
        {
            // Example with interval 0.25: timers 0.1 and 0.2 both round up to 1 and match, while
            // 0.2 and 0.3 give 1 and 2 and do not. A zero or negative interval requires exactly
            // equal timers.
            if (interval > 0)
                return Mathf.CeilToInt(aTimer / interval) == Mathf.CeilToInt(bTimer / interval);
            return aTimer == bTimer;
        }
    }
}
