/*
 * Adds an extra Huntress skin built from an embedded asset bundle. Start loads the bundle from the
 * assembly's manifest resource into the static assetBundle, which all later steps read. It then
 * registers BodyCatalogInit to run once the body catalog is available, hooks Language.LoadStrings
 * to supply the skin's display name, moves two bundled materials onto game shaders loaded through
 * Addressables, and lets MaterialDuplicatorExtension restyle the crowbar material. The skin is
 * assembled field by field through Helpers.TryCatchThrow, so a failure surfaces as a
 * FieldException naming the field, possibly wrapping an ElementException with the array slot,
 * which is logged before the skin is abandoned.
 */
using System.Collections.Generic;
using System.Linq;

using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RoR2.ContentManagement;
using EntityStates;
using RoR2.Skills;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ZalviRex
{
    [BepInPlugin("com.SydeLin.ZalviRex", "ZalviRex", "2.0.0")]
    public class ZalviRexPlugin : BaseUnityPlugin
    {
        internal static ZalviRexPlugin Instance { get; private set; }
        /// <summary>
        /// Null until Start sets Instance, so callers that may run earlier use ?.; the
        /// skin-building path calls it directly because it is only reached through the callback
        /// registered in Start.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;
        
        /// <summary>
        /// Loaded once in Start; shader replacement, the material extension and the skin builder
        /// all read from it, so each must run after that load.
        /// </summary>
        public static AssetBundle assetBundle;
        
        private void Start()
        {
            Instance = this;
            // BeforeStart runs before the bundle exists and AfterStart after the shaders are
            // swapped, so only AfterStart may use bundle assets.
            BeforeStart();
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZalviRex.sydelinzalvirex"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }

            // Defers skin creation until FindBodyPrefab can see HuntressBody.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // The detour passes the original LoadStrings and the Language instance to
            // LanguageLoadStrings, which must call through to the original itself.
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)), (Action<Action<Language>, Language>)LanguageLoadStrings);

            ReplaceShaders();
            AfterStart();
        }
        
         /// <summary>
         /// Each extension stage is wrapped so a throw is logged as an error and the plugin's own
         /// steps continue.
         /// </summary>
         private void BeforeStart()
        {
            try { _MaterialDuplicatorExtension.BeforeStart(); }
            catch (System.Exception e) { InstanceLogger?.LogError("MaterialDuplicator BeforeStart failed: " + e); }
        }
        private void AfterStart()
        {
            try { _MaterialDuplicatorExtension.AfterStart(); }
            catch (System.Exception e) { InstanceLogger?.LogError("MaterialDuplicator AfterStart failed: " + e); }
        }
        private static void BeforeBodyCatalogInit()
        {
            try { _MaterialDuplicatorExtension.BeforeBodyCatalogInit(); }
            catch (System.Exception e) { InstanceLogger?.LogError("MaterialDuplicator BeforeBodyCatalogInit failed: " + e); }
        }
        private static void AfterBodyCatalogInit()
        {
            try { _MaterialDuplicatorExtension.AfterBodyCatalogInit(); }
            catch (System.Exception e) { InstanceLogger?.LogError("MaterialDuplicator AfterBodyCatalogInit failed: " + e); }
        }

        /// <summary>
        /// Collects each bundled material whose shader ReplaceShaders swapped.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoHuntress/HuntNeo2Mat.mat");
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGCloudRemap.shader", "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoHuntress/HuntNeoCrowbar.mat");
        }
        /// <summary>
        /// The shader is loaded synchronously once and assigned to every listed bundle material;
        /// these bundle paths are the same ones the skin's renderer infos load.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (string materialPath in materialPaths)
            {
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }
        
        /// <summary>
        /// Calls the original first so the game's strings are in place, then sets the token that
        /// the skin uses as its nameToken, which gives the skin its display name.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            
            
                self.SetStringByToken("SYDELIN_SKIN_MADVETHUNTRESSSKINDEF_NAME", "Casual");
            
        }
        /// <summary>
        /// The skin is built between the two extension stages, each of which logs its own failure
        /// instead of stopping the skin.
        /// </summary>
        private static void BodyCatalogInit()
        {
            BeforeBodyCatalogInit();
            
        
            AddHuntressBodyTorriRelHuntressSkinDefSkin();
        
            AfterBodyCatalogInit();
        }
        private static SkinDef CreateHuntressBodyTorriRelHuntressSkinDefSkin(GameObject mdl, ModelSkinController skinController)
        {
            // Passing true includes inactive renderers; the lookups below take the first renderer
            // with the exact name, or null, which ThrowIfNull turns into an ElementException.
            var renderers = mdl.GetComponentsInChildren<Renderer>(true);
            
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
           // The skin holds this parameters object; the activation, renderer, mesh and other
           // replacement arrays below are written on skinParams rather than on skin.
           SkinDefParams skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
           skin.skinDefParams = skinParams;
            
            skin.name = "TorriRelHuntressSkinDef";
            skin.nameToken = "SYDELIN_SKIN_MADVETHUNTRESSSKINDEF_NAME";
            skin.rootObject = mdl;
            
            // The string given to TryCatchThrow becomes the FieldException message, which the
            // caller logs as the failing field.
            Helpers.TryCatchThrow("Icon", () => 
            skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\ZalviRex\\Icons\\TorriRelHuntressSkinDefIcon.png")
            );
        
            Helpers.TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
        
            // Runs before the new skin is appended, so index 0 is the body's existing first skin;
            // a null or empty skins array throws ElementException with index 0.
            Helpers.TryCatchThrow("Base Skins", () =>
            skin.baseSkins = new SkinDef[]
            {
                Helpers.ThrowIfOutOfBounds(0, "Index 0 is out of bounds of skins array", skinController.skins, 0)
            }
            );
        
            // The first two entries switch off the object whose name starts with
            // "HuntressArmature" or "ROOT" and spawn a cloned bundle prefab on the model object;
            // the last two only hide the Quad 2 and HuntressScarfMesh renderers. The index passed
            // to each ThrowIfNull matches its array slot, so a logged element 2 points at Quad 2.
            Helpers.TryCatchThrow("Game Object Activations", () =>
            skinParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[]
            {            
                new SkinDefParams.GameObjectActivation 
                {
                    // GetChildGameObject searches active objects only and matches by name prefix;
                    // ClonePrefab keeps the copy under an inactive holder that survives scene
                    // loads.
                    gameObject = Helpers.ThrowIfNull(0, "There is no renderer at path \"HuntressArmature\"", Helpers.GetChildGameObject(mdl, "HuntressArmature")).gameObject,
                    shouldActivate = false,
                    spawnPrefabOnModelObject = true,
                    localPosition = new Vector3(0, 0, 0),
                    localRotation = new Vector3(0, 0, 0),
                    localScale = new Vector3(1, 1, 1),
                    prefab = Helpers.ClonePrefab(assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoHuntress/HuntNeo_Accesories.prefab"))
                },
                new SkinDefParams.GameObjectActivation 
                {
                    gameObject = Helpers.ThrowIfNull(1, "There is no renderer at path \"ROOT\"", Helpers.GetChildGameObject(mdl, "ROOT")).gameObject,
                    shouldActivate = false,
                    spawnPrefabOnModelObject = true,
                    localPosition = new Vector3(0, 0, 0),
                    localRotation = new Vector3(0, 0, 0),
                    localScale = new Vector3(1, 1, 1),
                    prefab = Helpers.ClonePrefab(assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoHuntress/HuntNeo_Outfit.prefab"))
                },
                new SkinDefParams.GameObjectActivation 
                {
                    gameObject = Helpers.ThrowIfNull(2, "There is no renderer with the name \"Quad 2\"", renderers.FirstOrDefault(r => r.name == "Quad 2")).gameObject,
                    shouldActivate = false,
                    spawnPrefabOnModelObject = false,
                    prefab = null
                },
                new SkinDefParams.GameObjectActivation 
                {
                    gameObject = Helpers.ThrowIfNull(3, "There is no renderer with the name \"HuntressScarfMesh\"", renderers.FirstOrDefault(r => r.name == "HuntressScarfMesh")).gameObject,
                    shouldActivate = false,
                    spawnPrefabOnModelObject = false,
                    prefab = null
                },
            }
            );
        
            // HuntressMesh and BowMesh get HuntNeo2Mat with shadows on, while Quad 1 gets the
            // crowbar material with shadows off; indices again match array slots.
            Helpers.TryCatchThrow("Renderer Infos", () =>
            skinParams.rendererInfos = new CharacterModel.RendererInfo[]
            {
                new CharacterModel.RendererInfo 
                {                
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoHuntress/HuntNeo2Mat.mat"),
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = Helpers.ThrowIfNull(0, "There is no renderer with the name \"HuntressMesh\"",renderers.FirstOrDefault(r => r.name == "HuntressMesh")),
                    hideOnDeath = false,
                    ignoresMaterialOverrides = false,
                },
                new CharacterModel.RendererInfo 
                {                
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoHuntress/HuntNeo2Mat.mat"),
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = Helpers.ThrowIfNull(1, "There is no renderer with the name \"BowMesh\"",renderers.FirstOrDefault(r => r.name == "BowMesh")),
                    hideOnDeath = false,
                    ignoresMaterialOverrides = false,
                },
                new CharacterModel.RendererInfo 
                {                
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoHuntress/HuntNeoCrowbar.mat"),
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                    ignoreOverlays = false,
                    renderer = Helpers.ThrowIfNull(2, "There is no renderer with the name \"Quad 1\"",renderers.FirstOrDefault(r => r.name == "Quad 1")),
                    hideOnDeath = false,
                    ignoresMaterialOverrides = false,
                },
            }
            );
        
            // Each bundled mesh replaces the mesh on the renderer with the same name used in the
            // renderer infos, so both arrays cover the same three renderers.
            Helpers.TryCatchThrow("MeshReplacements", () =>
            skinParams.meshReplacements = new SkinDefParams.MeshReplacement[]
            {
                new SkinDefParams.MeshReplacement 
                {
                    mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\ZalviRex\\Meshes\\HuntNeo_Body.mesh"),
                    renderer = Helpers.ThrowIfNull(0, "There is no renderer with the name \"HuntressMesh\"", renderers.FirstOrDefault(r => r.name == "HuntressMesh")),                
                },
                new SkinDefParams.MeshReplacement 
                {
                    mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\ZalviRex\\Meshes\\HuntNeo_Bow.mesh"),
                    renderer = Helpers.ThrowIfNull(1, "There is no renderer with the name \"BowMesh\"", renderers.FirstOrDefault(r => r.name == "BowMesh")),                
                },
                new SkinDefParams.MeshReplacement 
                {
                    mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\ZalviRex\\Meshes\\HuntNeo_Crowbar.mesh"),
                    renderer = Helpers.ThrowIfNull(2, "There is no renderer with the name \"Quad 1\"", renderers.FirstOrDefault(r => r.name == "Quad 1")),                
                },
            }
            );
        
            // Empty arrays rather than nulls, so these replacement lists are set but contain
            // nothing.
            Helpers.TryCatchThrow("Light Infos", () =>
            skinParams.lightReplacements = Array.Empty<CharacterModel.LightInfo>()
            );
        
            Helpers.TryCatchThrow("Minion Skin Replacements", () =>
            skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>()
            );
        
            Helpers.TryCatchThrow("Projectile Ghost Replacements", () =>
            skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>()
            );

            return skin;
        }
        /// <summary>
        /// A missing body, ModelLocator or ModelSkinController each log a warning and leave the
        /// body untouched.
        /// </summary>
        private static void AddHuntressBodyTorriRelHuntressSkinDefSkin()
        {                
            var bodyName = "HuntressBody";
            var skinName = "TorriRelHuntressSkinDef";
            
            var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!bodyPrefab)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                return;
            }

            try
            {
                if (!bodyPrefab.TryGetComponent<ModelLocator>(out var modelLocator)) 
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                // The ModelSkinController is looked up on the model object, not on the body
                // prefab.
                var mdl = modelLocator.modelTransform.gameObject;
                if (!mdl || !mdl.TryGetComponent<ModelSkinController>(out var skinController))
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }
                
                var skin = CreateHuntressBodyTorriRelHuntressSkinDefSkin(mdl, skinController);

                // Appends only after the skin is fully built, so a throw above leaves skins
                // unchanged; with 3 skins the array grows to 4 and the new skin sits at index 3.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
            }
            //@Doc: This error notifies about which property from SkinDef failed to set, as well as which element from the array member fails
            catch (FieldException e) 
            { 
                if (e.InnerException is ElementException elementException)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}, element: {elementException.Index}");
                    InstanceLogger.LogWarning(elementException.Message);                
                    InstanceLogger.LogError(e.InnerException);
                }
                else 
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                    InstanceLogger.LogError(e.InnerException);
                }
            }
            catch (Exception e) 
            { 
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }
        /// <summary>
        /// Holds the hooks the plugin calls at its four stages; only AfterStart does work,
        /// restyling the crowbar material.
        /// </summary>
        public class MaterialDuplicatorExtension
        {
            internal void BeforeStart()
            {
            }

            internal void AfterStart()
            {
                try
                {
                    // A failure here is logged as a warning and does not stop the rest of
                    // start-up.
                    HuntNeoCrowbar();
                }
                catch (System.Exception e)
                {
                    InstanceLogger?.LogWarning("MaterialDuplicator entry 0 failed: " + e);
                }
}

            internal void BeforeBodyCatalogInit()
            {
            }

            internal void AfterBodyCatalogInit()
            {
            }


            /// <summary>
            /// Edits the bundled crowbar material object itself rather than a copy, making it match
            /// the game's arrow material and then applying its own overrides; it stops with a
            /// warning if either material fails to load.
            /// </summary>
            private void HuntNeoCrowbar()
            {
                // -------------------- Source (bundle)
                var source = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoHuntress/HuntNeoCrowbar.mat");
                if (source == null) { InstanceLogger?.LogWarning("MaterialDuplicator: material not found in bundle: Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoHuntress/HuntNeoCrowbar.mat"); return; }

                // -------------------- Reference (Addressables)
                var reference = MaterialDuplicator_LoadAddressable<Material>("RoR2/Base/Huntress/matHuntressArrow.mat");
                if (reference == null) { InstanceLogger?.LogWarning("MaterialDuplicator: reference material missing, skipping HuntNeoCrowbar"); return; }

                // The shader is set first, then property values, keywords and render queue are
                // taken from the reference.
                source.shader = reference.shader;
                source.CopyPropertiesFromMaterial(reference);
                source.shaderKeywords = reference.shaderKeywords;
                source.renderQueue = reference.renderQueue;
                // These overrides come after the copy, which would otherwise overwrite them.
                source.SetFloat("_Boost", 4f);
                source.SetFloat("_AlphaBoost", 5f);
                var tex_MainTex = MaterialDuplicator_LoadAddressable<Texture>("RoR2/Base/Huntress/texHuntressArrowBigMask.png");
                // A missing texture leaves the main texture copied from the reference in place.
                if (tex_MainTex == null) { InstanceLogger?.LogWarning("MaterialDuplicator: texture for _MainTex could not be loaded."); }
                else { source.SetTexture("_MainTex", tex_MainTex); }
                {
                    // Scale and offset apply to whichever main texture is set: u becomes u + 0.5
                    // and v becomes 2v − 1, so v running from 0 to 1 samples from -1 to 1.
                    source.SetTextureScale("_MainTex", new Vector2(1, 2));
                    source.SetTextureOffset("_MainTex", new Vector2(0.5f, -1));
                }
            }

        }

        /// <summary>
        /// One shared instance serves all four stage hooks.
        /// </summary>
        private static ZalviRexPlugin.MaterialDuplicatorExtension _MaterialDuplicatorExtension = new ZalviRexPlugin.MaterialDuplicatorExtension();
        /// <summary>
        /// Synchronous load; any exception is logged and turned into null, which HuntNeoCrowbar
        /// checks after each call.
        /// </summary>
        private static T MaterialDuplicator_LoadAddressable<T>(string key) where T : UnityEngine.Object
        {
            try
            {
                var handle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(key);
                return handle.WaitForCompletion();
            }
            catch (System.Exception e)
            {
                InstanceLogger?.LogWarning($"MaterialDuplicator: could not load addressable '{key}': {e.Message}");
                return default;
            }
        }
    }
}
