/*
 * Combines heal numbers for each target. A prefix on HealthComponent.SendHeal swallows every call
 * and adds its amount to a total for that target. A handler on the application's fixed update
 * sends the totals again once per interval, through a delegate bound to SendHeal. Healing itself
 * is not touched, only the call that shows it. The flushing flag lets those re-sent calls pass
 * through the patched method, and all totals are cleared after every flush.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace LagFix
{
    /// <summary>
    /// SendHeal рисует цифру лечения на каждое исцеление. Накапливаем лечение по цели
    /// на интервал и показываем одну объединённую цифру за раз.
    /// </summary>
    internal static class HealNumbers
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Interval;

        /// <summary>
        /// Totals are split by the healingDisabled flag, so each kind is sent again with its own
        /// flag.
        /// </summary>
        private struct Pending
        {
            public float healed;
            public float disabled;
        }

        private static readonly Dictionary<GameObject, Pending> pending = new Dictionary<GameObject, Pending>();
        /// <summary>
        /// Bound to the patched method, so calling it runs the prefix too. That is why the flushing
        /// flag exists.
        /// </summary>
        private static System.Action<GameObject, float, bool, bool> send;
        /// <summary>
        /// While true, the prefix lets calls through, so the flush sends real numbers and does not
        /// change the dictionary while looping over it.
        /// </summary>
        private static bool flushing;
        private static float nextFlush;

        public static void Init(ConfigFile config, Harmony harmony)
        {
            Enabled = config.Bind("Effects", "MergeHealNumbers", true,
                "Объединять цифры лечения (Гриб, Коса и т.д., не реген): одна цифра на цель за интервал. Само лечение не задерживается.");
            Interval = config.Bind("Effects", "HealNumberInterval", 1f,
                "Как часто показывать объединённую цифру лечения, в секундах.");

            MethodInfo target = AccessTools.Method(typeof(HealthComponent), "SendHeal");
            // A two-argument CreateDelegate binds a static method, matching SendHeal's parameters
            // in order.
            send = (System.Action<GameObject, float, bool, bool>)Delegate.CreateDelegate(typeof(System.Action<GameObject, float, bool, bool>), target);

            harmony.Patch(target, prefix: new HarmonyMethod(typeof(HealNumbers), nameof(SendHealPrefix)));
            RoR2Application.onFixedUpdate += Flush;
        }

        private static bool SendHealPrefix(GameObject target, float amount, bool healingDisabled)
        {
            if (flushing || !Enabled.Value)
            {
                return true;
            }
            // On a miss the struct keeps its default zero totals. Because it is a copy, it is
            // written back below.
            pending.TryGetValue(target, out Pending sum);
            if (healingDisabled)
            {
                sum.disabled += amount;
            }
            else
            {
                sum.healed += amount;
            }
            pending[target] = sum;
            // Returning false suppresses the number now. The amount is shown at the next flush.
            return false;
        }

        private static void Flush()
        {
            // Runs every fixed update but does work only once per interval of real time.
            if (Time.unscaledTime < nextFlush)
            {
                return;
            }
            // The interval is at least 0.1 seconds. For example, a setting of 0.05 still flushes
            // ten times a second.
            nextFlush = Time.unscaledTime + Math.Max(0.1f, Interval.Value);
            if (pending.Count == 0)
            {
                return;
            }
            flushing = true;
            try
            {
                foreach (KeyValuePair<GameObject, Pending> item in pending)
                {
                    // Targets destroyed since their heal compare equal to null and are skipped.
                    if (item.Key == null)
                    {
                        continue;
                    }
                    if (item.Value.healed > 0f)
                    {
                        send(item.Key, item.Value.healed, false, false);
                    }
                    if (item.Value.disabled > 0f)
                    {
                        // The disabled total is sent with the last flag set to true. A target with
                        // both totals gets two numbers.
                        send(item.Key, item.Value.disabled, false, true);
                    }
                }
            }
            finally
            {
                // In finally, so the flag is reset and the totals are cleared even if a send
                // throws.
                flushing = false;
                pending.Clear();
            }
        }
    }
}
