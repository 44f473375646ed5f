// The start: does the mod loader's and the game's part on the stand-in host. Starts the plugins,
// loads the game content and language, spawns each survivor in its new skin, then uses the skills
// whose name tokens are given as arguments and prints what the skins' components change.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

/// <summary>
/// Runs the plugins and the game content in one pass and prints, in order, the load order, the
/// options menu, the skins, the bundle materials, each dressed model and a timed trace.
/// </summary>
static class Program
{
    /// <summary>
    /// Each argument is a skill name token; for each one, in argument order, the first skill among
    /// the spawned bodies whose SkillDef carries that token is activated.
    /// </summary>
    static void Main(string[] skillTokens)
    {
        Chainloader.Start(AppContext.BaseDirectory);
        Frame.Run();
        Console.WriteLine("Load order: " + string.Join(", ", Chainloader.Plugins.Select(p => p.Info.Name)));
        Console.WriteLine("Config folder: " + Paths.ConfigPath);

        // Mods is keyed by plugin GUID, so this indexer throws if LormeRio_Core never added an
        // option, a description or an icon.
        var menu = ModSettingsManager.Mods["com.BraneLor.LormeRio_Core"];
        Console.WriteLine($"\nOptions menu of LormeRio_Core: \"{menu.Description}\", icon {menu.Icon?.rect.width}x{menu.Icon?.rect.height}");
        foreach (var option in menu.Options)
        {
            // GetSerializedValue gives the value as the config file stores it, so a Color shows as
            // eight hex digits and a bool as true or false.
            Console.WriteLine($"  [{option.Entry.Definition.Section}] {option.Entry.Definition.Key} ({option.GetType().Name}) = {option.Entry.GetSerializedValue()}");
        }

        GameContent.Load();
        GameContent.LoadLanguage();
        // Order matters: spawned[0], [1] and [2] are read below as the Acrid, Artificer and Merc
        // models, and an unknown name would give null here.
        var bodies = new[] { "CrocoBody", "MageBody", "MercBody", "HuntressBody" }.Select(BodyCatalog.FindBodyPrefab).ToList();
        // The display prefab of the survivor whose body is MageBody; First throws if no survivor
        // def has that body.
        var lobby = ContentManager.survivorDefs.First(s => s.bodyPrefab == BodyCatalog.FindBodyPrefab("MageBody")).displayPrefab;
        Console.WriteLine("\nSkins:");
        foreach (var prefab in bodies.Append(lobby))
        {
            Console.WriteLine($"  {prefab.name}: {string.Join(", ", Skins(prefab).Select(s => Language.GetString(s.nameToken)))}");
        }

        Console.WriteLine("\nMaterials set up by the plugins:");
        // Where(b => b) uses Unity's object truth test to skip bundles that are null.
        var bundles = new[] { LormeRio_Acrid.LormeRio_AcridPlugin.assetBundle, GardeNex.GardeNexPlugin.assetBundle, LormeRio_Merc.LormeRio_MercPlugin.assetBundle, ZalviRex.ZalviRexPlugin.assetBundle };
        foreach (var material in bundles.Where(b => b).SelectMany(b => b.LoadAllAssets<Material>()))
        {
            var properties = material.GetPropertyNames().Select(n => $"{n}={Describe(material.GetProperty(n))}");
            Console.WriteLine($"  {material.name}: shader {material.shader?.name ?? "none"}, queue {material.renderQueue}, keywords [{string.Join(" ", material.shaderKeywords)}], {string.Join(", ", properties)}");
        }

        // Every prefab, with the lobby prefab last, is spawned in the last skin of its
        // ModelSkinController, chosen by that skin's name token.
        var spawned = bodies.Append(lobby).Select(prefab => GameContent.Spawn(prefab, Skins(prefab).Last().nameToken)).ToList();
        // InsertBones and AddDynamicColliders do their work in Start, so frames are run before the
        // models are printed.
        Frame.Run(40);
        for (int i = 0; i < spawned.Count; i++)
        {
            // ElementAt walks bodies plus lobby again to pair each instance with its prefab by
            // index.
            PrintModel(spawned[i], bodies.Append(lobby).ElementAt(i));
        }

        foreach (var token in skillTokens)
        {
            var skill = spawned.SelectMany(s => s.GetComponents<GenericSkill>()).FirstOrDefault(s => s.skillDef.skillNameToken == token);
            Console.WriteLine(skill ? $"\nUsing {token} on {skill.gameObject.name}" : $"\nNo body has the skill {token}");
            // OnSkillActivated runs whatever the plugins have hooked onto it.
            if (skill) skill.GetComponent<CharacterBody>().OnSkillActivated(skill);
        }

        Console.WriteLine("\nOver time (time: Acrid glow offsets green/white | Artificer crystal | Merc head mesh | Merc particles):");
        // This is null when Acrid's model has no overlay, and each row then prints "no overlay".
        var glow = Model(spawned[0]).GetComponent<CharacterModel>().temporaryOverlays.FirstOrDefault()?.materialInstance;
        var crystal = Model(spawned[1]).transform.Find("MageMesh").GetComponent<Renderer>();
        var head = Model(spawned[2]).GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "MercHeadMesh");
        var particles = Model(spawned[2]).GetComponentsInChildren<Transform>(true).Where(t => t.name.EndsWith("Particles")).ToList();
        // Stepping by 10 up to 400 gives 41 rows, each followed by Frame.Run(10).
        for (int frame = 0; frame <= 400; frame += 10)
        {
            string offsets = glow ? $"{glow.GetFloat("_Heat2offset"):F2}/{glow.GetFloat("_Heat3offset"):F2}" : "no overlay";
            Console.WriteLine($"  {Time.time,5:F2}s  {offsets} | {crystal.sharedMaterial.GetColor("_Color")} | {head.sharedMesh.name} | {string.Join(" ", particles.Select(p => p.name + (p.gameObject.activeSelf ? " shown" : " hidden")))}");
            Frame.Run(10);
        }
    }

    /// <summary>
    /// The skins of the first ModelSkinController in the prefab; the last of these is the skin
    /// every body is spawned and printed in.
    /// </summary>
    static SkinDef[] Skins(GameObject prefab) => prefab.GetComponentInChildren<ModelSkinController>().skins;

    static GameObject Model(GameObject instance) => instance.GetComponentInChildren<ModelSkinController>().gameObject;

    /// <summary>
    /// Assets print by name and floats with at most three decimals (1.23456 gives 1.235, 0.5 gives
    /// 0.5). Any other value uses ToString, and null stays null.
    /// </summary>
    static string Describe(object value) => value is UnityEngine.Object asset ? asset.name : value is float f ? f.ToString("0.###") : value?.ToString();

    static void PrintModel(GameObject instance, GameObject prefab)
    {
        var model = Model(instance);
        var original = Model(prefab);
        Console.WriteLine($"\n{prefab.name} wearing {Language.GetString(Skins(prefab).Last().nameToken)}:");
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            var skinned = renderer as SkinnedMeshRenderer;
            // The mesh comes from the SkinnedMeshRenderer itself, or else from a MeshFilter beside
            // the renderer; a missing mesh prints as none.
            var mesh = skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
            // Empty bone slots print as "-".
            var bones = skinned ? $", {skinned.bones.Length} bones: {string.Join(" ", skinned.bones.Select(b => b ? b.name : "-"))}" : "";
            Console.WriteLine($"  {Path(model, renderer.transform)}: mesh {(mesh ? mesh.name : "none")}, material {(renderer.sharedMaterial ? renderer.sharedMaterial.name : "none")}{bones}");
        }
        var all = model.GetComponentsInChildren<Transform>(true);
        // A transform counts as spawned when its path is missing from the prefab's model but its
        // parent's path is there, so only the top object of each spawned tree is listed.
        Console.WriteLine("  spawned: " + string.Join(", ", all.Where(t => t.parent && !original.transform.Find(Path(model, t)) && original.transform.Find(Path(model, t.parent)) != null).Select(t => Path(model, t))));
        // This checks activeSelf, not activeInHierarchy, so a child of a hidden object is listed
        // only if it is inactive itself.
        Console.WriteLine("  hidden: " + string.Join(", ", all.Where(t => !t.gameObject.activeSelf).Select(t => Path(model, t))));
        Console.WriteLine("  model's renderer list: " + string.Join(", ", model.GetComponent<CharacterModel>().baseRendererInfos.Select(r => r.renderer.name)));
        foreach (var dynamicBone in model.GetComponentsInChildren<DynamicBone>(true))
        {
            Console.WriteLine($"  {dynamicBone.name} collides with: {string.Join(", ", dynamicBone.m_Colliders.Select(c => Path(model, c.transform)))}");
        }
    }

    /// <summary>
    /// Paths are relative to the model object and leave out the model's own name.
    /// </summary>
    static string Path(GameObject model, Transform transform) => Util.BuildPrefabTransformPath(model.transform, transform);
}
