/*
 * Coalesces floating damage numbers. While HealthComponent.HandleDamageDealt runs, the patched
 * SpawnDamageNumber stores its arguments in the shared `last` slot and sets `held` instead of
 * showing them. The next ClientDamageNotified prefix adds that held number to a Pending total
 * keyed by victim, colour and team. Flush, hooked to the application update loop, spawns one
 * number per total at most once per interval and then clears the table. Flush runs outside
 * HandleDamageDealt, so its own SpawnDamageNumber calls pass through unchanged.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LagFix
{
    // Цифры урона: за интервал цифры одной жертвы (на каждый цвет и команду)
    // объединяются в одну с суммарным уроном.
    //
    // Пока работает HealthComponent.HandleDamageDealt, цифра из
    // SpawnDamageNumber задерживается; в ClientDamageNotified она
    // привязывается к жертве и копится до следующего вывода.
    internal static class DamageNumbers
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Interval;
        /// <summary>
        /// True only between the prefix and postfix of HandleDamageDealt; held is cleared at both
        /// ends, so a number never carries from one call into the next.
        /// </summary>
        private static bool inDamageDealt;
        private static bool held;
        /// <summary>
        /// A single reused scratch slot; its values are copied into a Pending total and never
        /// stored as an object.
        /// </summary>
        private static Pending last = new Pending();
        private static readonly Dictionary<long, Pending> pending = new Dictionary<long, Pending>();
        /// <summary>
        /// Flush does nothing before this unscaled time; it starts at zero, so the first update
        /// passes the check.
        /// </summary>
        private static float nextFlush;

        public static void Init(ConfigFile config, Harmony harmony)
        {
            Enabled = config.Bind("Effects", "MergeDamageNumbers", true,
                "Объединять цифры урона: одна цифра на врага (на каждый цвет) за интервал. Сам урон не меняется.");
            Interval = config.Bind("Effects", "DamageNumberInterval", 1f,
                "Как часто показывать объединённую цифру урона, в секундах.");

            harmony.Patch(
                AccessTools.Method(typeof(HealthComponent), "HandleDamageDealt"),
                prefix: new HarmonyMethod(typeof(DamageNumbers), nameof(HandleDamageDealtPrefix)),
                postfix: new HarmonyMethod(typeof(DamageNumbers), nameof(HandleDamageDealtPostfix)));
            harmony.Patch(
                AccessTools.Method(typeof(DamageNumberManager), nameof(DamageNumberManager.SpawnDamageNumber)),
                prefix: new HarmonyMethod(typeof(DamageNumbers), nameof(SpawnDamageNumberPrefix)));
            harmony.Patch(
                AccessTools.Method(typeof(GlobalEventManager), nameof(GlobalEventManager.ClientDamageNotified)),
                prefix: new HarmonyMethod(typeof(DamageNumbers), nameof(ClientDamageNotifiedPrefix)));

            RoR2Application.onUpdate += Flush;
        }

        private static void HandleDamageDealtPrefix()
        {
            inDamageDealt = true;
            held = false;
        }

        private static void HandleDamageDealtPostfix()
        {
            inDamageDealt = false;
            held = false;
        }

        // Цифра внутри HandleDamageDealt не выводится, а запоминается.
        private static bool SpawnDamageNumberPrefix(float amount, Vector3 position, bool crit,
            TeamIndex teamIndex, DamageColorIndex damageColorIndex)
        {
            if (!inDamageDealt || !Enabled.Value) return true;

            last.amount = amount;
            last.position = position;
            last.crit = crit;
            last.team = teamIndex;
            last.color = damageColorIndex;
            held = true;
            return false;
        }

        private static void ClientDamageNotifiedPrefix(DamageDealtMessage __0)
        {
            if (!held || __0 == null || __0.victim == null) return;
            // Clearing held ties each stored number to at most one notification.
            held = false;

            // Victim instance ID goes in bits 16 and up, colour in bits 8–15, and team plus one in
            // bits 0–7. Example: ID 5, colour 2 and team 1 give 327680 + 512 + 2 = 328194.
            long key = ((long)__0.victim.GetInstanceID() << 16)
                | ((uint)last.color & 0xFF) << 8
                | ((uint)last.team + 1 & 0xFF);
            Pending p;
            if (!pending.TryGetValue(key, out p))
            {
                p = new Pending();
                p.victim = __0.victim;
                p.team = last.team;
                p.color = last.color;
                pending[key] = p;
            }
            p.amount += last.amount;
            // A total counts as critical if any merged hit was critical; its position follows the
            // latest hit.
            p.crit |= last.crit;
            p.position = last.position;
        }

        private static void Flush()
        {
            if (Time.unscaledTime < nextFlush) return;
            // Interval is clamped to at least 0.1 s, so a setting of 0.05 still flushes every 0.1
            // s; the deadline advances even when nothing is pending.
            nextFlush = Time.unscaledTime + Math.Max(0.1f, Interval.Value);
            if (pending.Count == 0) return;

            var manager = DamageNumberManager.instance;
            if (manager != null)
            {
                foreach (var p in pending.Values)
                {
                    // If the victim no longer exists, the number appears at the last hit's
                    // position.
                    var position = p.victim != null ? Util.GetCorePosition(p.victim) : p.position;
                    manager.SpawnDamageNumber(p.amount, position, p.crit, p.team, p.color);
                }
            }
            // Totals are discarded when no DamageNumberManager instance exists.
            pending.Clear();
        }

        private class Pending
        {
            public GameObject victim;
            public Vector3 position;
            public float amount;
            public bool crit;
            public TeamIndex team;
            public DamageColorIndex color;
        }
    }
}
