/*
 * Hides the blinding parts of selected spawned objects and leaves the objects themselves working.
 * Postfixes on three spawn-time methods send the spawned component's GameObject to a
 * case-insensitive substring match against the configured names. Matching objects get their
 * lights, post-process behaviours and certain renderers disabled, including those on inactive
 * children. The name list is cached and parsed again only when the setting string changes.
 */
using HarmonyLib;
using UnityEngine;

namespace LagFix
{
    /// <summary>
    /// «Чёрные дыры» (кольца бездны, бомбы смерти бездны, грависфера и т.п.) создают объекты
    /// со светом, post-процессом и материалами искажения. Дыра остаётся — выключаем только свет,
    /// post-процесс и рендереры с материалами «Distortion»/«Screen»/«Flash».
    /// </summary>
    internal static class BlackHole
    {
        public const string DefaultNames = "ElementalRingVoidBlackHole,NullifierDeathBomb,VoidJailerDeathBomb,VoidMegaCrabDeathBomb,VoidDeathBomb,GravSphere";

        private static string namesSource;
        private static string[] names = new string[0];

        /// <summary>Постфикс на появление эффектов, призраков снарядов и самих снарядов.</summary>
        public static void Patch(Harmony harmony)
        {
            // One postfix serves all three methods. Its MonoBehaviour parameter accepts the
            // instance of each patched type.
            var postfix = new HarmonyMethod(typeof(BlackHole), nameof(SpawnedPostfix));
            harmony.Patch(AccessTools.Method(typeof(RoR2.EffectComponent), "Start"), postfix: postfix);
            harmony.Patch(AccessTools.Method(typeof(RoR2.Projectile.ProjectileGhostController), "Awake"), postfix: postfix);
            harmony.Patch(AccessTools.Method(typeof(RoR2.Projectile.ProjectileController), "Start"), postfix: postfix);
        }

        private static void SpawnedPostfix(MonoBehaviour __instance)
        {
            if (!LagFixPlugin.TameBlackHoles.Value || __instance == null)
            {
                return;
            }
            GameObject go = __instance.gameObject;
            // The substring match still works on instantiated objects whose names carry a clone
            // suffix.
            if (Matches(go.name))
            {
                Tame(go);
            }
        }

        private static bool Matches(string objectName)
        {
            if (namesSource != LagFixPlugin.BlackHoleNames.Value)
            {
                namesSource = LagFixPlugin.BlackHoleNames.Value;
                names = LagFixPlugin.SplitNames(namesSource);
            }
            foreach (string name in names)
            {
                if (objectName.IndexOf(name, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Tame(GameObject go)
        {
            // Passing true includes inactive children, so parts that switch on later are already
            // disabled.
            foreach (Light light in go.GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
            }

            foreach (Behaviour behaviour in go.GetComponentsInChildren<Behaviour>(true))
            {
                // Post-process components are found by type name, so no reference to their types
                // is needed.
                string typeName = behaviour.GetType().Name;
                if (typeName == "PostProcessVolume" || typeName == "PostProcessDuration")
                {
                    behaviour.enabled = false;
                }
            }

            // Renderer'ы с материалами «Distortion»/«Flash»/«Screen» — слепящие эффекты, выключаем
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                // Only the shared material, which is the first slot, is checked. A renderer with
                // no material is skipped.
                Material material = renderer.sharedMaterial;
                if (material == null)
                {
                    continue;
                }
                // Material name and shader name are joined and lowercased. For example,
                // "matFlashRing" with shader "Custom/Blend" gives "matflashring custom/blend",
                // which contains "flash".
                string materialText = (material.name + " " + (material.shader != null ? material.shader.name : "")).ToLowerInvariant();
                foreach (string word in BlindingMaterialWords)
                {
                    if (materialText.Contains(word))
                    {
                        // The whole renderer is disabled on the first matching word, and the
                        // remaining words are not checked.
                        renderer.enabled = false;
                        break;
                    }
                }
            }
        }

        private static readonly string[] BlindingMaterialWords = new[] { "distort", "flash", "screen" };
    }
}
