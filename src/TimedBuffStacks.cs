/*
 * Keeps merged timed-buff entries on the server. The AddTimedBuffInternal postfix drops a new
 * entry that matches an earlier one in buff index, timer and total duration, and counts it in
 * extraStacks against the survivor. Because one entry may then stand for several stacks, the
 * prefixes on UpdateBuffs and ClearTimedBuffs skip the original methods and remove each entry with
 * all its stacks through RemoveStacks; the one on RemoveOldestTimedBuff removes a single stack,
 * taking it from the entry's count while it has one. Before CacheBuffs runs, every merged
 * entry is expanded back into one copy per stack and its count is cleared. These prefixes keep
 * working while any count remains, even after the setting is switched off.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;

namespace LagFix
{
    // Эффекты с длительностью — любые, в том числе из модов.
    // CharacterBody.timedBuffs — список TimedBuff (вложенный тип
    // RoR2.CharacterBody, читаем через рефлексию).
    //
    // Одинаковые стаки одного эффекта с одинаковыми таймером и длительностью
    // хранятся одной записью; число объединённых стаков запоминается, и при
    // истечении или снятии записи снимаются все её стаки.
    internal static class TimedBuffStacks
    {
        internal static ConfigEntry<bool> Enabled;

        private static FieldInfo timedBuffsField;
        private static FieldInfo buffIndexField;
        private static FieldInfo timerField;
        private static FieldInfo totalDurationField;

        // Этот бафф не объединяется.
        private static BuffDef entryCappedBuff;

        /// <summary>
        /// Keyed by the timed-buff entry object; the value is the number of stacks it absorbed
        /// beyond its own.
        /// </summary>
        private static readonly Dictionary<object, int> extraStacks = new Dictionary<object, int>();

        public static void Init(ConfigFile config, Harmony harmony)
        {
            Enabled = config.Bind("Buffs", "MergeTimedBuffStacks", true,
                "Эффекты с длительностью (замедления, баффы со временем — любые, в том числе модовые): одинаковые стаки одного эффекта хранятся одной записью. Число стаков на иконке и длительность те же, что в игре.");

            var bodyType = typeof(CharacterBody);
            timedBuffsField = AccessTools.Field(bodyType, "timedBuffs");
            var timedBuffType = AccessTools.Inner(bodyType, "TimedBuff");
            buffIndexField = AccessTools.Field(timedBuffType, "buffIndex");
            timerField = AccessTools.Field(timedBuffType, "timer");
            totalDurationField = AccessTools.Field(timedBuffType, "totalDuration");
            try
            {
                entryCappedBuff = RoR2Content.Buffs.AttackSpeedOnCrit;
            }
            catch (System.Exception)
            {
                entryCappedBuff = null;
            }

            // AddTimedBuffInternal дописывает стак в конец списка.
            harmony.Patch(AccessTools.Method(bodyType, "AddTimedBuffInternal"),
                prefix: new HarmonyMethod(typeof(TimedBuffStacks), nameof(AddPrefix)),
                postfix: new HarmonyMethod(typeof(TimedBuffStacks), nameof(AddPostfix)));

            // UpdateBuffs — каждый кадр тикают таймеры, истёкшие
            // записи удаляются вместе со всеми их стаками.
            harmony.Patch(AccessTools.Method(bodyType, "UpdateBuffs"),
                prefix: new HarmonyMethod(typeof(TimedBuffStacks), nameof(UpdateBuffsPrefix)));

            // ClearTimedBuffs — снять все записи эффекта данного типа.
            harmony.Patch(AccessTools.Method(bodyType, "ClearTimedBuffs", new[] { typeof(BuffIndex) }),
                prefix: new HarmonyMethod(typeof(TimedBuffStacks), nameof(ClearTimedBuffsPrefix)));

            // RemoveOldestTimedBuff — снимается один стак: из объединённой записи — один из её стаков.
            harmony.Patch(AccessTools.Method(bodyType, "RemoveOldestTimedBuff", new[] { typeof(BuffIndex) }),
                prefix: new HarmonyMethod(typeof(TimedBuffStacks), nameof(RemoveOldestPrefix)));

            // CacheBuffs — перед пересборкой объединённые записи
            // разворачиваются обратно в отдельные стаки.
            harmony.Patch(AccessTools.Method(bodyType, "CacheBuffs"),
                prefix: new HarmonyMethod(typeof(TimedBuffStacks), nameof(CacheBuffsPrefix)));
        }

        // Если дописана запись, одинаковая с уже имеющейся, — забираем её
        // обратно и считаем лишний стак.
        private static void AddPrefix(CharacterBody __instance, out int __state)
        {
            // The length before the call lets the postfix act only when exactly one entry was
            // appended.
            __state = ((IList)timedBuffsField.GetValue(__instance)).Count;
        }

        private static void AddPostfix(CharacterBody __instance, int __state)
        {
            var list = (IList)timedBuffsField.GetValue(__instance);
            if (list.Count != __state + 1) return;

            var added = list[list.Count - 1];
            // Clears any count left under this object, so a new entry starts with none.
            extraStacks.Remove(added);

            if (!Enabled.Value || !NetworkServer.active) return;
            var buffIndex = (BuffIndex)buffIndexField.GetValue(added);
            // Stacks of entryCappedBuff always keep one entry each.
            if (entryCappedBuff != null && buffIndex == entryCappedBuff.buffIndex)
                return;

            var timer = (float)timerField.GetValue(added);
            var duration = (float)totalDurationField.GetValue(added);
            for (int i = list.Count - 2; i >= 0; i--)
            {
                var old = list[i];
                if ((BuffIndex)buffIndexField.GetValue(old) != buffIndex) continue;
                // This is exact float equality, so an older entry whose timer has already ticked
                // down no longer matches; in practice only applications with the same timer value
                // merge.
                if ((float)timerField.GetValue(old) != timer) continue;
                if ((float)totalDurationField.GetValue(old) != duration) continue;

                int count;
                extraStacks.TryGetValue(old, out count);
                extraStacks[old] = count + 1;
                // The survivor keeps its place in the list; only the appended last entry is
                // removed.
                list.RemoveAt(list.Count - 1);
                return;
            }
        }

        private static bool UpdateBuffsPrefix(CharacterBody __instance, float deltaTime)
        {
            // Returning true runs the original unchanged; this happens on clients, and when
            // merging is off with no merged entries left.
            if (!Enabled.Value && extraStacks.Count == 0) return true;
            if (!NetworkServer.active) return true;

            var list = (IList)timedBuffsField.GetValue(__instance);
            // The loop runs backwards, so RemoveAt(i) shifts only entries already visited.
            // Example: a timer of 0.01 with deltaTime 0.02 drops to -0.01, and the entry goes with
            // all its stacks.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var element = list[i];
                var timer = (float)timerField.GetValue(element) - deltaTime;
                timerField.SetValue(element, timer);
                if (timer <= 0)
                {
                    list.RemoveAt(i);
                    RemoveStacks(__instance, element);
                }
            }
            // False skips the original UpdateBuffs, so on the server the timers are decremented
            // only here.
            return false;
        }

        private static bool ClearTimedBuffsPrefix(CharacterBody __instance, BuffIndex buffType)
        {
            if (!Enabled.Value && extraStacks.Count == 0) return true;
            if (!NetworkServer.active) return true;

            var list = (IList)timedBuffsField.GetValue(__instance);
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var element = list[i];
                if ((BuffIndex)buffIndexField.GetValue(element) != buffType) continue;
                list.RemoveAt(i);
                // Every entry of this buff is removed, each together with the stacks it absorbed.
                RemoveStacks(__instance, element);
            }
            return false;
        }

        private static bool RemoveOldestPrefix(CharacterBody __instance, BuffIndex buffType)
        {
            if (!Enabled.Value && extraStacks.Count == 0) return true;
            if (!NetworkServer.active) return true;

            var list = (IList)timedBuffsField.GetValue(__instance);
            float best = float.NegativeInfinity;
            int bestIdx = -1;
            // Picks the entry with the most time left. Only a strictly larger timer replaces the
            // best, and the scan runs backwards, so ties go to the entry nearest the end of the
            // list. If no entry has this buff, nothing is removed and the original is still
            // skipped.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var element = list[i];
                if ((BuffIndex)buffIndexField.GetValue(element) != buffType) continue;
                var timer = (float)timerField.GetValue(element);
                if (best >= timer) continue;
                best = timer;
                bestIdx = i;
            }
            if (bestIdx >= 0)
            {
                var element = list[bestIdx];
                int count;
                if (extraStacks.TryGetValue(element, out count) && count > 0)
                {
                    // A merged entry gives up one absorbed stack and stays in the list.
                    if (count > 1) extraStacks[element] = count - 1;
                    else extraStacks.Remove(element);
                    __instance.RemoveBuff(buffType);
                    return false;
                }
                list.RemoveAt(bestIdx);
                RemoveStacks(__instance, element);
            }
            return false;
        }

        private static void RemoveStacks(CharacterBody body, object entry)
        {
            var buffIndex = (BuffIndex)buffIndexField.GetValue(entry);
            int count;
            if (extraStacks.TryGetValue(entry, out count) && count > 0)
            {
                extraStacks.Remove(entry);
                // The entry's own stack and its absorbed ones go together: 6 stacks with a count
                // of 3 leave 6 - 1 - 3 = 2, clamped at zero.
                body.SetBuffCount(buffIndex, System.Math.Max(0, body.GetBuffCount(buffIndex) - 1 - count));
            }
            else
            {
                // Объединённых стаков нет — штатный снос своей записи.
                body.RemoveBuff(buffIndex);
            }
        }

        private static void CacheBuffsPrefix(CharacterBody __instance)
        {
            // Unlike the other prefixes, this one runs on clients too; with no counts recorded it
            // only walks the list.
            if (!Enabled.Value && extraStacks.Count == 0) return;
            var list = (IList)timedBuffsField.GetValue(__instance);
            for (int i = 0; i < list.Count; i++)
            {
                var element = list[i];
                int count;
                if (!extraStacks.TryGetValue(element, out count) || count <= 0) continue;
                extraStacks.Remove(element);

                // Запись заменяется отдельными копиями — по одной на стак.
                var buffIndex = (BuffIndex)buffIndexField.GetValue(element);
                var timer = (float)timerField.GetValue(element);
                var dur = (float)totalDurationField.GetValue(element);
                list.RemoveAt(i);
                // j runs from 0 to count, so count + 1 copies fill positions i to i + count in
                // place of the removed entry. For example, a count of 2 gives 3 copies. The outer
                // loop then reaches these copies, finds no counts and passes over them.
                for (int j = 0; j <= count; j++)
                {
                    // Each copy is a new instance of the entry's runtime type with only buff
                    // index, timer and duration set; its other fields keep their default values.
                    var dup = System.Activator.CreateInstance(element.GetType());
                    buffIndexField.SetValue(dup, buffIndex);
                    timerField.SetValue(dup, timer);
                    totalDurationField.SetValue(dup, dur);
                    list.Insert(i + j, dup);
                }
            }
        }
    }
}
