// Stand-in host: puts the engine, loader, hooks, options menu and game back to a fresh start, as
// a new run of the game would, so one process can start the pack more than once (the tests).
using BepInEx;
using BepInEx.Bootstrap;
using MonoMod.RuntimeDetour.HookGen;
using RiskOfOptions;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace StandIn
{
    public static class Host
    {
        public static void Reset(string configPath)
        {
            Frame.Reset();
            Chainloader.Reset();
            HookEndpointManager.Reset();
            ModSettingsManager.Mods.Clear();
            GameContent.Build();
            ContentManager.survivorDefs = new SurvivorDef[0];
            BodyCatalog.bodyPrefabs = new GameObject[0];
            BodyCatalog.availability = new ResourceAvailability();
            Paths.ConfigPath = configPath;
        }
    }
}
