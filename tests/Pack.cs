/*
 * Test fixture that restarts the plugin host in a config folder unique to each instance and
 * optionally writes a settings file first. It then starts the plugins from a folder and can load
 * the game content and language afterwards. While alive it copies every ManualLogSource message
 * into Log as "level source: data". Disposal unsubscribes, resets the host and deletes the folder.
 * The static helpers find body prefabs, their skins and model objects, spawn with the newest skin
 * and fire a skill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LormeRio.Tests
{
    /// <summary>Starts the pack the way the loader and the game do, in a fresh config folder.</summary>
    public sealed class Pack : IDisposable
    {
        public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "lormerio-tests-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Log = new List<string>();

        public Pack(Dictionary<string, string> settings = null, bool loadContent = true, string pluginFolder = null)
        {
            ManualLogSource.Logged += OnLogged;
            Start(settings, loadContent, pluginFolder);
        }

        public void Start(Dictionary<string, string> settings = null, bool loadContent = true, string pluginFolder = null)
        {
            Host.Reset(ConfigFolder);
            if (settings != null)
            {
                Directory.CreateDirectory(ConfigFolder);
                // Keys are "Section|Name": key "General|Enabled" with value "true" becomes the
                // lines "[General]" and "Enabled = true".
                File.WriteAllLines(Path.Combine(ConfigFolder, "com.BraneLor.LormeRio_Core.cfg"),
                    settings.Select(s => $"[{s.Key.Split('|')[0]}]\n{s.Key.Split('|')[1]} = {s.Value}"));
            }
            // Without a folder argument, plugins are loaded from the test output folder.
            Chainloader.Start(pluginFolder ?? AppContext.BaseDirectory);
            Frame.Run();
            // Tests that only need the plugins stop here, before any bodies or language strings
            // are loaded.
            if (!loadContent) return;
            GameContent.Load();
            GameContent.LoadLanguage();
        }

        public static GameObject Body(string name) => BodyCatalog.FindBodyPrefab(name);
        public static SkinDef[] Skins(GameObject prefab) => prefab.GetComponentInChildren<ModelSkinController>().skins;
        public static GameObject Model(GameObject instance) => instance.GetComponentInChildren<ModelSkinController>().gameObject;

        /// <summary>Spawns the prefab wearing its newest skin and runs the frames the skin's components wait for.</summary>
        public static GameObject Spawn(GameObject prefab, int frames = 40)
        {
            // Last() picks the newest skin, matching the registration tests' check that the added
            // skin follows the default one.
            var instance = GameContent.Spawn(prefab, Skins(prefab).Last().nameToken);
            Frame.Run(frames);
            return instance;
        }

        public static Transform Part(GameObject instance, string path) => Model(instance).transform.Find(path);

        public static void UseSkill(GameObject body, string token)
        {
            // First throws if no skill on the body carries the token.
            var skill = body.GetComponents<GenericSkill>().First(s => s.skillDef.skillNameToken == token);
            body.GetComponent<CharacterBody>().OnSkillActivated(skill);
        }

        private void OnLogged(ManualLogSource source, LogLevel level, object data) => Log.Add($"{level} {source.SourceName}: {data}");

        public void Dispose()
        {
            ManualLogSource.Logged -= OnLogged;
            Host.Reset(ConfigFolder);
            // Deleted recursively, so anything written into the folder during the test goes with
            // it.
            if (Directory.Exists(ConfigFolder)) Directory.Delete(ConfigFolder, true);
        }
    }
}
