/*
 * Base class for the plug-in tests. Each instance resets the engine world and the plug-in's static
 * prefab array, points the config path at a fresh temp folder and sends console output into a
 * buffer that tests can search. Dispose undoes these steps in reverse. Helpers write a config file
 * before start-up and bring the plug-in into a loaded world with a player. Tests run one at a time
 * because they share the console and static state.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using HarvestTurrets.Example;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HarvestTurrets.Tests
{
    /// <summary>Each test starts a fresh world with its own config folder and reads the log lines.</summary>
    public abstract class PluginTest : IDisposable
    {
        private readonly StringWriter m_log = new StringWriter();
        private readonly TextWriter m_console = Console.Out;
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "harvest-" + Guid.NewGuid().ToString("N"));

        protected PluginTest()
        {
            EngineLoop.NewWorld();
            // Resetting this static array matters because statics live for the whole test process,
            // so values left by an earlier test would otherwise carry over.
            Array.Clear(HarvestTurretsPlugin.PrefabRegistered, 0, HarvestTurretsPlugin.PrefabRegistered.Length);
            BepInEx.Paths.ConfigPath = ConfigDir;
            Console.SetOut(m_log);
        }

        public void Dispose()
        {
            Console.SetOut(m_console);
            EngineLoop.NewWorld();
            if (Directory.Exists(ConfigDir))
            {
                Directory.Delete(ConfigDir, true);
            }
        }

        protected string Log => m_log.ToString();

        /// <summary>
        /// The text is escaped so it is matched literally, and the matches counted do not overlap.
        /// </summary>
        protected int LogCount(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

        protected void WriteConfig(string text)
        {
            Directory.CreateDirectory(ConfigDir);
            // Must run before the plug-in starts, so that it reads this file.
            File.WriteAllText(Path.Combine(ConfigDir, HarvestTurretsPlugin.PluginGUID + ".cfg"), text);
        }

        /// <summary>The plug-in started in a loaded world, with a local player.</summary>
        protected static HarvestTurretsPlugin StartInWorld()
        {
            HarvestTurretsPlugin plugin = GameWorld.StartPlugin();
            GameWorld.LoadGame();
            GameWorld.SpawnPlayer("Astrid", new Vector3(0f, 1.5f, -500f));
            EngineLoop.Run(1.1f);
            return plugin;
        }

        protected static GameObject Prefab(string name) => PrefabManager.Instance.GetPrefab(name);
    }
}
