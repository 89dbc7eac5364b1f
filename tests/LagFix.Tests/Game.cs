using System;
using System.IO;
using BepInEx.Configuration;
using LagFix;
using RoR2;
using UnityEngine;
using Xunit;

// Patches and settings are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LagFix.Tests
{
    /// <summary>
    /// Loads the plug-in once, the way the mod loader does, in a fresh working folder, and plays the
    /// game loop's part around it.
    /// </summary>
    internal static class Game
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "lagfix-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly RoR2Application Application;

        static Game()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            new GameObject("LagFix").AddComponent<LagFixPlugin>();
            Application = new GameObject("Application").AddComponent<RoR2Application>();
        }

        public static void Load()
        {
        }

        /// <summary>Moves both clocks on, by default far enough that every window starts anew.</summary>
        public static void Advance(float seconds = 10f)
        {
            Time.time += seconds;
            Time.unscaledTime += seconds;
        }

        /// <summary>Sets a setting until the returned scope ends.</summary>
        public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            entry.Value = value;
            return new Scope(() => entry.Value = old);
        }

        /// <summary>Plays a client, not the host, until the returned scope ends.</summary>
        public static IDisposable Client()
        {
            UnityEngine.Networking.NetworkServer.active = false;
            return new Scope(() => UnityEngine.Networking.NetworkServer.active = true);
        }

        /// <summary>Runs the action and returns what it wrote to the console.</summary>
        public static string Logged(Action action)
        {
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        /// <summary>A character with a master on the player team and one hurt box.</summary>
        public static CharacterBody Body(out HurtBox hurtBox)
        {
            var bodyObject = new GameObject("Body");
            CharacterBody body = bodyObject.AddComponent<CharacterBody>();
            body.master = new GameObject("Master").AddComponent<CharacterMaster>();
            body.master.teamIndex = TeamIndex.Player;
            body.master.bodyObject = bodyObject;
            HealthComponent health = bodyObject.AddComponent<HealthComponent>();
            health.body = body;
            hurtBox = bodyObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            return body;
        }

        private sealed class Scope : IDisposable
        {
            private readonly Action end;

            public Scope(Action end) => this.end = end;

            public void Dispose() => end();
        }
    }
}
