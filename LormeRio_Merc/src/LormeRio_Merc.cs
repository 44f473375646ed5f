/*
 * Adds a skin to Risk of Rain 2's MercBody through BepInEx and gives two small components that
 * read LormeRio_Core config. Start loads an asset bundle embedded in the assembly, points several
 * bundle materials at game shaders loaded from Addressables, and detours Language.LoadStrings to
 * register the skin's display name. Last, MaterialDuplicatorExtension.AfterStart rebuilds three of
 * those materials from game reference materials, so its shaders replace the ones ReplaceShaders
 * set. Once BodyCatalog is available, a SkinDef is built from bundle meshes, materials and prefabs
 * and appended to the body's ModelSkinController. TorriRelMercRandomToggler cycles a child
 * SkinnedMeshRenderer through alternate meshes, and CoreConfigToggle deactivates its object when a
 * config value is off.
 */
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LormeRio_Core;
using MonoMod.RuntimeDetour.HookGen;
using BepInEx.Logging;

namespace LormeRio_Merc
{
    /// <summary>
    /// A hard dependency stops BepInEx from loading this plugin without LormeRio_Core, whose
    /// CorePlugin config entries and Helpers methods the code below calls.
    /// </summary>
    [BepInDependency("com.BraneLor.LormeRio_Core", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("com.BraneLor.LormeRio_Merc", "LormeRio_Merc", "1.0.0")]
    public class LormeRio_MercPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Set at the top of Start, so InstanceLogger is null before then; every logging call that
        /// might run earlier uses ?. for this reason.
        /// </summary>
        internal static LormeRio_MercPlugin Instance { get; private set; }
        internal static ManualLogSource InstanceLogger => Instance?.Logger;
        /// <summary>
        /// Null until Start loads it, so every method that reads assets from it must run after that
        /// load.
        /// </summary>
        public static AssetBundle assetBundle;

        /// <summary>
        /// Gains one entry for each material path passed to LoadMaterialsWithReplacedShader, which
        /// keeps references to the retargeted bundle materials.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// One shared instance in a static field, so the static body-catalog hooks can reach it as
        /// easily as the instance Start hooks can.
        /// </summary>
        private static MaterialDuplicatorExtension _MaterialDuplicatorExtension = new MaterialDuplicatorExtension();

        /// <summary>
        /// Holds hook points around Start and body catalog init; only AfterStart does any work,
        /// converting bundle materials to copies of game materials with some values overridden.
        /// </summary>
        public class MaterialDuplicatorExtension
        {
            /// <summary>
            /// Runs before the asset bundle is loaded, so anything added here cannot read
            /// assetBundle.
            /// </summary>
            internal void BeforeStart()
            {
            }
            /// <summary>
            /// Each material is in its own try so that one failure is logged and the others still
            /// run; the entry number in each message is the call's position.
            /// </summary>
            internal void AfterStart()
            {
                try
                {
                    MercNeoWireframeMat();
                }
                catch (Exception e)
                {
                    InstanceLogger?.LogWarning("MaterialDuplicator entry 0 failed: " + e);
                }
                try
                {
                    MercNeoGllitchPixelMat();
                }
                catch (Exception e)
                {
                    InstanceLogger?.LogWarning("MaterialDuplicator entry 1 failed: " + e);
                }
                try
                {
                    MercNeoWireframeHeadMat();
                }
                catch (Exception e)
                {
                    InstanceLogger?.LogWarning("MaterialDuplicator entry 2 failed: " + e);
                }
            }
            internal void BeforeBodyCatalogInit()
            {
            }
            internal void AfterBodyCatalogInit()
            {
            }
            /// <summary>
            /// Gives the bundle's body wireframe material the shader, properties, keywords and
            /// render queue of a game reference material, then overrides selected values. The
            /// shader is assigned before the property copy so the copied properties match it.
            /// </summary>
            private void MercNeoWireframeMat()
            {
                Material mat = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/MercNeoWireframeMat.mat");
                if (mat == null)
                {
                    LormeRio_MercPlugin.InstanceLogger?.LogWarning("MaterialDuplicator: material not found in bundle: Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/MercNeoWireframeMat.mat");
                    return;
                }
                // Either a missing key or a load error comes back as null from the loader, so this
                // check covers both.
                Material refMat = MaterialDuplicator_LoadAddressable<Material>("RoR2/Base/Loader/matLoaderAltSolus.mat");
                if (refMat == null)
                {
                    LormeRio_MercPlugin.InstanceLogger?.LogWarning("MaterialDuplicator: reference material missing, skipping MercNeoWireframeMat");
                    return;
                }
                mat.shader = refMat.shader;
                mat.CopyPropertiesFromMaterial(refMat);
                mat.shaderKeywords = refMat.shaderKeywords;
                mat.renderQueue = refMat.renderQueue;
                // Clearing _MainTex drops whatever texture the property copy brought over from the
                // reference.
                mat.SetTexture("_MainTex", null);
                // Channels are given as 0–255 values divided by 255 to fit Unity's 0–1 Color
                // range, so 5/255 ≈ 0.02 here and 138/255 ≈ 0.54 on the next line.
                mat.SetColor("_Color", new Color(5f / 255f, 5f / 255f, 5f / 255f, 1f));
                mat.SetColor("_VertColor", new Color(138f / 255f, 236f / 255f, 1f, 1f));
                mat.SetFloat("_EmPower", 0.4f);
                mat.SetFloat("_EmBoost", 30f);
                mat.SetFloat("_GradientWidth", 1.26f);
                mat.SetFloat("_GradientSmoothness", 3f);
                mat.SetColor("_EmColor", new Color(3f / 255f, 6f / 255f, 19f / 255f, 1f));
            }

            /// <summary>
            /// Uses the same conversion steps with a different game reference material, then
            /// supplies a bundle texture for _MainTex in place of the one that was copied.
            /// </summary>
            private void MercNeoGllitchPixelMat()
            {
                Material mat = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/MercNeoGllitchPixelMat.mat");
                if (mat == null)
                {
                    LormeRio_MercPlugin.InstanceLogger?.LogWarning("MaterialDuplicator: material not found in bundle: Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/MercNeoGllitchPixelMat.mat");
                    return;
                }
                Material refMat = MaterialDuplicator_LoadAddressable<Material>("RoR2/DLC3/Items/SharedSuffering/matSharedSufferingGlitch.mat");
                if (refMat == null)
                {
                    LormeRio_MercPlugin.InstanceLogger?.LogWarning("MaterialDuplicator: reference material missing, skipping MercNeoGllitchPixelMat");
                    return;
                }
                mat.shader = refMat.shader;
                mat.CopyPropertiesFromMaterial(refMat);
                mat.shaderKeywords = refMat.shaderKeywords;
                mat.renderQueue = refMat.renderQueue;
                Texture tex = assetBundle.LoadAsset<Texture>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/Tex/PixelParticleDistort.png");
                // The material is already converted at this point, so returning early leaves the
                // reference material's _MainTex in place.
                if (tex == null)
                {
                    LormeRio_MercPlugin.InstanceLogger?.LogWarning("MaterialDuplicator: texture for _MainTex could not be loaded.");
                    return;
                }
                mat.SetTexture("_MainTex", tex);
            }

            /// <summary>
            /// Repeats the body wireframe routine with the same reference material, which keeps the
            /// two materials' shaders and keywords the same.
            /// </summary>
            private void MercNeoWireframeHeadMat()
            {
                Material mat = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/MercNeoWireframeHeadMat.mat");
                if (mat == null)
                {
                    LormeRio_MercPlugin.InstanceLogger?.LogWarning("MaterialDuplicator: material not found in bundle: Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/MercNeoWireframeHeadMat.mat");
                    return;
                }
                Material refMat = MaterialDuplicator_LoadAddressable<Material>("RoR2/Base/Loader/matLoaderAltSolus.mat");
                if (refMat == null)
                {
                    LormeRio_MercPlugin.InstanceLogger?.LogWarning("MaterialDuplicator: reference material missing, skipping MercNeoWireframeHeadMat");
                    return;
                }
                mat.shader = refMat.shader;
                mat.CopyPropertiesFromMaterial(refMat);
                mat.shaderKeywords = refMat.shaderKeywords;
                mat.renderQueue = refMat.renderQueue;
                mat.SetColor("_Color", new Color(5f / 255f, 5f / 255f, 5f / 255f, 1f));
                mat.SetColor("_VertColor", new Color(138f / 255f, 236f / 255f, 1f, 1f));
                mat.SetFloat("_EmPower", 0.4f);
                mat.SetFloat("_EmBoost", 30f);
                mat.SetFloat("_GradientWidth", 3.45f);
                // This head material differs from the body wireframe in _GradientWidth (3.45
                // against 1.26) and _GradientSmoothness, and keeps its _MainTex.
                mat.SetFloat("_GradientSmoothness", 0.5f);
                mat.SetColor("_EmColor", new Color(3f / 255f, 6f / 255f, 19f / 255f, 1f));
            }

            /// <summary>
            /// Loads synchronously by blocking on WaitForCompletion. Any exception is logged with
            /// the key and turned into null, so callers deal with one failure value.
            /// </summary>
            private static T MaterialDuplicator_LoadAddressable<T>(string key) where T : UnityEngine.Object
            {
                try
                {
                    var handle = Addressables.LoadAssetAsync<T>(key);
                    return handle.WaitForCompletion();
                }
                catch (Exception e)
                {
                    LormeRio_MercPlugin.InstanceLogger?.LogWarning("MaterialDuplicator: could not load addressable '" + key + "': " + e.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// The steps run in a fixed order: set Instance, run the BeforeStart hook, load the bundle,
        /// register the catalog callback and language detour, retarget shaders, then run
        /// AfterStart. The bundle load has to come before both shader steps.
        /// </summary>
        void Start()
        {
            // Assigned first so InstanceLogger works in BeforeStart and in the steps that follow.
            Instance = this;

            BeforeStart();

            // The resource name must match the manifest name of the bundle embedded in this
            // assembly.
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LormeRio_Merc.branelorlormerio_merc"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }
            // Skin creation needs FindBodyPrefab, so it waits until BodyCatalog reports that it is
            // available.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // The detour is given the original LoadStrings as a delegate together with the
            // Language instance, and it decides when the original runs.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);

            // Runs before AfterStart, so for the three materials the duplicator also handles, the
            // reference shaders it assigns win over the ones set here.
            ReplaceShaders();

            AfterStart();
        }

        /// <summary>
        /// Wraps the extension call so a failure is logged as an error and does not stop Start.
        /// </summary>
        private void BeforeStart()
        {
            try
            {
                _MaterialDuplicatorExtension.BeforeStart();
            }
            catch (Exception e)
            {
                InstanceLogger?.LogError("MaterialDuplicator BeforeStart failed: " + e);
            }
        }

        private void AfterStart()
        {
            try
            {
                _MaterialDuplicatorExtension.AfterStart();
            }
            catch (Exception e)
            {
                InstanceLogger?.LogError("MaterialDuplicator AfterStart failed: " + e);
            }
        }
        /// <summary>
        /// Static because it is called from the static BodyCatalogInit; the try has the same
        /// purpose as in the Start wrappers.
        /// </summary>
        private static void BeforeBodyCatalogInit()
        {
            try
            {
                _MaterialDuplicatorExtension.BeforeBodyCatalogInit();
            }
            catch (Exception e)
            {
                InstanceLogger?.LogError("MaterialDuplicator BeforeBodyCatalogInit failed: " + e);
            }
        }

        private static void AfterBodyCatalogInit()
        {
            try
            {
                _MaterialDuplicatorExtension.AfterBodyCatalogInit();
            }
            catch (Exception e)
            {
                InstanceLogger?.LogError("MaterialDuplicator AfterBodyCatalogInit failed: " + e);
            }
        }
        /// <summary>
        /// Each call pairs one game shader with one or more bundle materials; MercNeoMat is later
        /// the default material in the skin's renderer info.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/MercNeoMat.mat");
            LoadMaterialsWithReplacedShader("RoR2/DLC3/TransparentTextureScrolling.shader", "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/MercNeoWireframeMat.mat", "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/MercNeoWireframeHeadMat.mat");
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGDistortion.shader", "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/MercNeoGlitchDistortionMat.mat");
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGCloudRemap.shader", "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/MercNeoGllitchPixelMat.mat");
        }

        /// <summary>
        /// The shader is loaded once per call and shared by every listed material, and each
        /// material is recorded in materialsWithRoRShader.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // Blocks until the Addressables load finishes, so the shader is ready before it is
            // assigned.
            Shader ror2Shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (var materialPath in materialPaths)
            {
                var material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = ror2Shader;

                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// The original runs first so the game's strings are loaded. Then the token used as the
        /// skin's nameToken is set, which keeps it present after every string load.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);

            self.SetStringByToken("BRANELOR_SKIN_MADVETMERCSKINDEF_NAME", "Null Pointer");
        }

        /// <summary>
        /// Runs the extension hooks on each side of skin creation.
        /// </summary>
        private static void BodyCatalogInit()
        {
            BeforeBodyCatalogInit();
            AddMercBodyTorriRelMercSkinDefSkin();
            AfterBodyCatalogInit();
        }

        /// <summary>
        /// Builds the SkinDef on the body's model. Each field is filled inside TryCatchThrow, which
        /// labels a failure with the field's name for the handler in
        /// AddMercBodyTorriRelMercSkinDefSkin.
        /// </summary>
        private static SkinDef CreateMercBodyTorriRelMercSkinDefSkin(GameObject mdl, ModelSkinController skinController)
        {
            // The display name comes from nameToken, whose string is registered by
            // LanguageLoadStrings.
            var skin = ScriptableObject.CreateInstance<SkinDef>();

            // skinDefParams is created here because the later steps write their arrays into it.
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.name = "TorriRelMercSkinDef";
            skin.nameToken = "BRANELOR_SKIN_MADVETMERCSKINDEF_NAME";
            skin.rootObject = mdl;

            // Passing true includes inactive renderers, so the lookups by name below can find
            // objects that are disabled on the prefab.
            var renderers = mdl.GetComponentsInChildren<Renderer>(true);

            Helpers.TryCatchThrow("Icon", () =>
            {
                skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\LormeRio_Merc\\Icons\\TorriRelMercSkinDefIcon.png");
            });

            Helpers.TryCatchThrow("Unlockable Name", () =>
            {
                // With no unlockable assigned, the skin is not tied to any unlock.
                skin.unlockableDef = null;
            });

            Helpers.TryCatchThrow("Base Skins", () =>
            {
                // Uses the controller's first skin as the base. This runs before the new skin is
                // appended, so index 0 still holds the entry that was there at creation time.
                skin.baseSkins = new SkinDef[]
                {
                    Helpers.ThrowIfOutOfBounds(0, "Index 0 is out of bounds of skins array", skinController.skins, 0),
                };
            });

            Helpers.TryCatchThrow("Game Object Activations", () =>
            {
                // Each entry hides an existing model object (shouldActivate false). Entries with
                // spawnPrefabOnModelObject true also spawn a cloned bundle prefab under that
                // object with the given local transform. The leading number passed to ThrowIfNull
                // is the entry's position.
                skin.skinDefParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[]
                {
                    new SkinDefParams.GameObjectActivation
                    {
                        // Transform.Find returns null for a path that does not exist, and
                        // ThrowIfNull turns that into an error labelled with the index.
                        gameObject = Helpers.ThrowIfNull(0, "There is no renderer at path \"MercArmature\"", mdl.transform.Find("MercArmature")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(0f, 0f, 0f),
                        localRotation = new Vector3(0f, 0f, 0f),
                        localScale = new Vector3(1f, 1f, 1f),
                        prefab = Helpers.ClonePrefab(assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/Prefab/MercBaseAddon.prefab")),
                    },
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = Helpers.ThrowIfNull(1, "There is no renderer at path \"MercArmature/ROOT\"", mdl.transform.Find("MercArmature/ROOT")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(0f, 0f, 0f),
                        localRotation = new Vector3(0f, 0f, 0f),
                        localScale = new Vector3(1f, 1f, 1f),
                        prefab = Helpers.ClonePrefab(assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/Prefab/MercHeadPrefab.prefab")),
                    },
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = Helpers.ThrowIfNull(2, "There is no renderer at path \"MercArmature/ROOT/base\"", mdl.transform.Find("MercArmature/ROOT/base")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(0f, 0f, 0f),
                        localRotation = new Vector3(0f, 0f, 0f),
                        localScale = new Vector3(1f, 1f, 1f),
                        prefab = Helpers.ClonePrefab(assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/Prefab/MercSwordsPrefab.prefab")),
                    },
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = Helpers.ThrowIfNull(3, "There is no renderer with the name \"MercSwordMesh\"", renderers.FirstOrDefault(r => r.name == "MercSwordMesh")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = false,
                    },
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = Helpers.ThrowIfNull(4, "There is no renderer at path \"MercArmature/ROOT/base/stomach/chest/neck/head\"", mdl.transform.Find("MercArmature/ROOT/base/stomach/chest/neck/head")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(0f, 0.102f, 0f),
                        localRotation = new Vector3(0f, 0f, 0f),
                        localScale = new Vector3(0.01f, 0.01f, 0.01f),
                        prefab = Helpers.ClonePrefab(assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/Prefab/MercHeadParticles.prefab")),
                    },
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = Helpers.ThrowIfNull(5, "There is no renderer at path \"MercArmature/ROOT/base/stomach/chest/SwingCenter/SwordBase/SwordLength.1\"", mdl.transform.Find("MercArmature/ROOT/base/stomach/chest/SwingCenter/SwordBase/SwordLength.1")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(0f, 0f, 0f),
                        localRotation = new Vector3(0f, 0f, 0f),
                        localScale = new Vector3(0.01f, 0.01f, 0.01f),
                        prefab = Helpers.ClonePrefab(assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/Prefab/MercSwordParticles.prefab")),
                    },
                };
            });

            Helpers.TryCatchThrow("Renderer Infos", () =>
            {
                // A single renderer info maps the MercMesh renderer to MercNeoMat, which
                // ReplaceShaders has retargeted to HGStandard.
                skin.skinDefParams.rendererInfos = new[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/MercNeoMat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = Helpers.ThrowIfNull(0, "There is no renderer with the name \"MercMesh\"", renderers.FirstOrDefault(r => r.name == "MercMesh")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false,
                    },
                };
            });

            Helpers.TryCatchThrow("MeshReplacements", () =>
            {
                skin.skinDefParams.meshReplacements = new[]
                {
                    new SkinDefParams.MeshReplacement
                    {
                        // Replaces the mesh on the same MercMesh renderer that the renderer info
                        // above configures.
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\LormeRio_Merc\\Meshes\\NeoMercBody.mesh"),
                        renderer = Helpers.ThrowIfNull(0, "There is no renderer with the name \"MercMesh\"", renderers.FirstOrDefault(r => r.name == "MercMesh")),
                    },
                };
            });

            Helpers.TryCatchThrow("Light Infos", () =>
            {
                // This and the next two fields are set to empty arrays rather than left null.
                skin.skinDefParams.lightReplacements = new CharacterModel.LightInfo[]
                {
                };
            });

            Helpers.TryCatchThrow("Minion Skin Replacements", () =>
            {
                skin.skinDefParams.minionSkinReplacements = new SkinDefParams.MinionSkinReplacement[]
                {
                };
            });

            Helpers.TryCatchThrow("Projectile Ghost Replacements", () =>
            {
                skin.skinDefParams.projectileGhostReplacements = new SkinDefParams.ProjectileGhostReplacement[]
                {
                };
            });

            // Any step that threw has already left the method through TryCatchThrow, so reaching
            // this line means every field was set.
            return skin;
        }

        /// <summary>
        /// Finds the body prefab, its ModelLocator and its ModelSkinController, with an early
        /// return and a warning when any of them is missing. It then builds the skin and appends
        /// it, and turns build errors into log lines.
        /// </summary>
        private static void AddMercBodyTorriRelMercSkinDefSkin()
        {
            const string BodyName = "MercBody";
            const string SkinName = "TorriRelMercSkinDef";

            var prefab = BodyCatalog.FindBodyPrefab(BodyName);

            // Unity's bool conversion is false both for null and for a destroyed object.
            if (!prefab)
            {
                InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin because \"{BodyName}\" doesn't exist");
                return;
            }

            try
            {
                var modelLocator = prefab.GetComponent<ModelLocator>();

                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin to \"{BodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                // A null modelTransform makes this throw, and the general catch below logs that.
                var mdl = modelLocator.modelTransform.gameObject;
                var skinController = mdl ? mdl.GetComponent<ModelSkinController>() : null;

                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin to \"{BodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                var skin = CreateMercBodyTorriRelMercSkinDefSkin(mdl, skinController);

                // Array.Resize allocates a new array one slot longer and reassigns the field. With
                // 3 existing skins the length becomes 4 and the new skin goes at index 3, so
                // earlier indices do not change.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
            }
            catch(FieldException e)
            {
                // The FieldException message holds the field label passed to TryCatchThrow; when
                // its inner exception is an ElementException, that inner exception also gives the
                // failing entry's index.
                if(e.InnerException is ElementException elementException)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin to \"{BodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}, element: {elementException.Index}");
                    InstanceLogger.LogWarning($"{elementException.Message}");
                    InstanceLogger.LogError(e.InnerException);
                }
                else
                {
                    InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin to \"{BodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                    InstanceLogger.LogError(e.InnerException);
                }
            }
            catch(Exception e)
            {
                // Covers failures outside the labelled fields, such as a missing modelTransform or
                // an exception from Array.Resize.
                InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin to \"{BodyName}\"");
                InstanceLogger.LogError(e);
            }
        }
    }

    /// <summary>
    /// Swaps the mesh on its first child's SkinnedMeshRenderer to a random entry of AltMeshes every
    /// toggleInterval seconds, if the LormeRio_Core mesh-swapper config is enabled.
    /// </summary>
    public class TorriRelMercRandomToggler : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private float toggleInterval = 3f;

        [Header("References")]
        [SerializeField] private Mesh[] AltMeshes;

        /// <summary>
        /// Both indices start at -1, which matches no array index, so the first pick is
        /// unrestricted.
        /// </summary>
        private int previousIndex = -1;
        private int currentIndex = -1;
        private SkinnedMeshRenderer ContainedRenderer;

        System.Collections.IEnumerator Start()
        {
            // Waits eight frames before reading the config value and the child renderer.
            for (int i = 0; i < 8; i++)
            {
                yield return null;
            }
            if (LormeRio_Core.CorePlugin.Merc_NullPointer_MeshSwapperEnabled.Value == false)
            {
                // Disabling the component here means the swap coroutine is never started.
                enabled = false;
            }
            else
            {
                // Requires child 0 to exist and to carry the SkinnedMeshRenderer whose mesh gets
                // swapped.
                GameObject mesh = transform.GetChild(0).gameObject;
                ContainedRenderer = mesh.GetComponent<SkinnedMeshRenderer>();

                StartCoroutine(RandomToggleRoutine());
            }
        }

        private System.Collections.IEnumerator RandomToggleRoutine()
        {
            while (true)
            {
                // With zero or one mesh, nothing is swapped and the loop only waits.
                if (AltMeshes.Length > 1)
                {
                    int randomIndex;
                    do
                    {
                        // The int overload of Random.Range excludes its upper bound, so results
                        // run from 0 to Length - 1.
                        randomIndex = UnityEngine.Random.Range(0, AltMeshes.Length);
                    } while (randomIndex == currentIndex || (AltMeshes.Length > 2 && randomIndex == previousIndex));
                    // Shift the history before storing the new pick, so previousIndex always holds
                    // the mesh shown just before the current one.
                    previousIndex = currentIndex;
                    // With 2 meshes the picks alternate 0,1,0,1. With 3, excluding both the
                    // current and the previous index leaves one choice, so after 0 then 1 the
                    // order is fixed at 2,0,1,2… With 4 or more meshes, at least two choices
                    // remain each time.
                    currentIndex = randomIndex;

                    ContainedRenderer.sharedMesh = AltMeshes[currentIndex];
                }

                // Waits toggleInterval between swaps (3 seconds by default, or the serialized
                // value).
                yield return new WaitForSeconds(toggleInterval);
            }
        }
    }

    /// <summary>
    /// Reads the LormeRio_Core particle setting once in Start and deactivates the whole GameObject
    /// when it is off; changing the setting later does not reactivate it.
    /// </summary>
    public class CoreConfigToggle : MonoBehaviour
    {
        private void Start()
        {
            if (!CorePlugin.Merc_NullPointer_ParticleEnabled.Value)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
