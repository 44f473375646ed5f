/*
 * Adds a custom skin to the game's MageBody survivor at load time, both to the in-game model and
 * to the lobby display model. Start loads an embedded asset bundle, hooks language loading to
 * register the skin's display name, points several bundle materials at game shaders, and defers
 * skin creation until BodyCatalog is available. The skin builders and MaterialDuplicatorExtension
 * all read the shared static assetBundle, so it must be loaded before any of them run. The
 * Before/After stage wrappers forward to MaterialDuplicatorExtension and log its exceptions, so a
 * failure there does not stop Start or the catalog callback.
 */
using BepInEx;
using UnityEngine;
using RoR2;
using System.Reflection;
using System;
using System.Linq;
using LormeRio_Core;
using RoR2.ContentManagement;
using RoR2.Audio;
using RoR2.UI;
using RoR2.Skills;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using EntityStates;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using System.Reflection.Emit;
using Color = UnityEngine.Color;
using Path = System.IO.Path;
using File = System.IO.File;
using System.Collections.Generic;
using System.Security;
using System.Security.Permissions;
using System.IO;

namespace GardeNex
{
    [BepInDependency("com.BraneLor.LormeRio_Core", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("com.BraneLor.GardeNex", "GardeNex", "1.0.0")]
    public partial class GardeNexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Single shared instance created with the class. Its four stage methods are called at
        /// fixed points of Start and BodyCatalogInit.
        /// </summary>
        private static MaterialDuplicatorExtension _MaterialDuplicatorExtension = new MaterialDuplicatorExtension();
        /// <summary>
        /// Each bundle material whose shader ReplaceShaders swapped is added here, so the list
        /// keeps a static reference to all of them.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Set once in Start from the embedded resource. ReplaceShaders, both skin builders and
        /// MaterialDuplicatorExtension load every asset through it.
        /// </summary>
        public static AssetBundle assetBundle;

        internal static GardeNexPlugin Instance { get; private set; }
        /// <summary>
        /// Returns null until Start has assigned Instance, which is why the stage wrappers and the
        /// extension reach the logger with ?.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// Runs setup in a fixed order: Instance first so logging works, then the extension's
        /// BeforeStart, the bundle load, the deferred catalog callback, the language hook, shader
        /// replacement and finally the extension's AfterStart.
        /// </summary>
        void Start()
        {
            Instance = this;

            BeforeStart();

            // The using block disposes the manifest resource stream as soon as LoadFromStream
            // returns.
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GardeNex.branelorgardenex"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }

            // BodyCatalogInit runs only once the catalog has loaded, because it needs
            // BodyCatalog.FindBodyPrefab to resolve MageBody. By the time this is registered the
            // bundle is already loaded.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // MonoMod hook on Language.LoadStrings. LanguageLoadStrings receives the original
            // method as its first argument and decides when to call it.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);

            // Runs before AfterStart, so for the Crystal and JetFlame materials, which
            // MaterialDuplicatorExtension also edits, the shader copied from its reference
            // material is the one assigned last.
            ReplaceShaders();

            AfterStart();
        }

        /// <summary>
        /// Each stage wrapper catches any exception from the extension and logs it, so the rest of
        /// Start or BodyCatalogInit still runs.
        /// </summary>
        private void BeforeStart()
        {
            try
            {
                _MaterialDuplicatorExtension.BeforeStart();
            }
            catch (Exception exception)
            {
                InstanceLogger?.LogError($"MaterialDuplicator BeforeStart failed: {exception}");
            }
        }
        private void AfterStart()
        {
            try
            {
                _MaterialDuplicatorExtension.AfterStart();
            }
            catch (Exception exception)
            {
                InstanceLogger?.LogError($"MaterialDuplicator AfterStart failed: {exception}");
            }
        }

        /// <summary>
        /// Static, unlike the Start wrappers, because it is reached from the static BodyCatalogInit
        /// callback.
        /// </summary>
        private static void BeforeBodyCatalogInit()
        {
            try
            {
                _MaterialDuplicatorExtension.BeforeBodyCatalogInit();
            }
            catch (Exception exception)
            {
                InstanceLogger?.LogError($"MaterialDuplicator BeforeBodyCatalogInit failed: {exception}");
            }
        }

        private static void AfterBodyCatalogInit()
        {
            try
            {
                _MaterialDuplicatorExtension.AfterBodyCatalogInit();
            }
            catch (Exception exception)
            {
                InstanceLogger?.LogError($"MaterialDuplicator AfterBodyCatalogInit failed: {exception}");
            }
        }

        /// <summary>
        /// Groups bundle materials by the game shader they should use: three get HGStandard, one
        /// gets HGOpaqueCloudRemap and one gets HGCloudRemap.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                 "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/TorriRelArti2Crystal.mat",
                 "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/TorriRelArti2Cloth.mat",
                 "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/TorriRelArti2BodyMat.mat"
                );
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGOpaqueCloudRemap.shader",
                 "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/TorriRelArti2StarCloth.mat"
                );
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGCloudRemap.shader",
                 "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/TorriRelArti2JetFlame.mat"
                );

        }

        /// <summary>
        /// Loads the shader once per call and assigns it to every listed material. Each path must
        /// exist in the bundle: LoadAsset returns null for a missing one, and the shader assignment
        /// then throws out of Start.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the Addressables load finishes, so the shader is
            // ready before any material is given it.
            var shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var materialPath in materialPaths)
            {
                var material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// Calls the original loader first, then sets the display name for the nameToken that both
        /// SkinDefs use. The hook runs for each Language instance that loads, so every language
        /// maps the token to this same string.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            self.SetStringByToken("BRANELOR_SKIN_MADVETARTIFICER2SKINDEF_NAME", "Astro Deus");
        }

        /// <summary>
        /// The extension's pre-hook runs first, then the skin is built and appended to both
        /// controllers, then the post-hook runs.
        /// </summary>
        private static void BodyCatalogInit()
        {
            BeforeBodyCatalogInit();
            AddMageBodyTorriRelArtificer2SkinDefSkin();
            AfterBodyCatalogInit();
        }

        /// <summary>
        /// Event payload pairing the newly appended SkinDef with the body prefab it was added to.
        /// </summary>
        public class SkinAddedArgs : EventArgs
        {
            public SkinDef skinDef { get; }
            public GameObject bodyPrefab { get; }

            public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
            {
                skinDef = newSkinDef;
                bodyPrefab = newGameObject;
            }
        }

        /// <summary>
        /// Raised once the in-game skin has been appended. It is not raised for the lobby skin, nor
        /// when skin creation fails.
        /// </summary>
        private static event EventHandler<SkinAddedArgs> MageBodyTorriRelArtificer2SkinDefSkinAddedEvent;
        private static void MageBodyTorriRelArtificer2SkinDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            // The sender is the plugin Instance. ?.Invoke makes this a no-op while no handler is
            // attached.
            MageBodyTorriRelArtificer2SkinDefSkinAddedEvent?.Invoke(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Builds the in-game SkinDef against the live body model. Each field is set inside
        /// Helpers.TryCatchThrow with a label, and a failure comes out as a FieldException carrying
        /// that label. The index passed to ThrowIfNull / ThrowIfOutOfBounds is the element's
        /// position in its own array, and AddMageBodyTorriRelArtificer2SkinDefSkin logs it as
        /// ElementException.Index.
        /// </summary>
        private static SkinDef CreateMageBodyTorriRelArtificer2SkinDefSkin(GameObject mdl, ModelSkinController skinController)
        {
            // Passing true includes inactive children, so renderers that start hidden can still be
            // found by name below.
            var renderers = mdl.GetComponentsInChildren<Renderer>(true);

            // Transform paths, relative to mdl, of every SkinnedMeshRenderer on the model. Each
            // InsertBones component below receives the full list in rendererPaths.
            var skinnedRendererPaths = new List<string>();
            foreach (var renderer in renderers)
            {
                if (renderer is SkinnedMeshRenderer)
                {
                    skinnedRendererPaths.Add(Util.BuildPrefabTransformPath(mdl.transform, renderer.transform));
                }
            }

            // SkinDefParams is created alongside the SkinDef. All model changes below go into it,
            // while name, token, icon, unlockable and base skins stay on the SkinDef itself.
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            var skinParams = skin.skinDefParams;
            // The lobby builder uses the same name and nameToken. The nameToken is the token
            // LanguageLoadStrings fills in.
            skin.name = "TorriRelArtificer2SkinDef";
            skin.nameToken = "BRANELOR_SKIN_MADVETARTIFICER2SKINDEF_NAME";
            skin.rootObject = mdl;

            Helpers.TryCatchThrow("Icon", () =>
            {
                skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\GardeNex\\Icons\\TorriRelArtificer2SkinDefIcon.png");
            });

            Helpers.TryCatchThrow("Unlockable Name", () =>
            {
                // A null unlockableDef leaves the skin without an unlockable requirement.
                skin.unlockableDef = null;
            });

            // Uses the controller's first existing skin as the base. With an empty skins array,
            // ThrowIfOutOfBounds fails and the "Base Skins" label names the field.
            Helpers.TryCatchThrow("Base Skins", () =>
            {
                skin.baseSkins = new SkinDef[]
                {
                    skinController.skins.ThrowIfOutOfBounds(0, "Index 0 is out of bounds of skins array")
                };
            });

            // Nine entries, and each ThrowIfNull index equals the entry's position in this array,
            // from 0 for JetsL through 8 for FireRing. Renderers are matched by exact name among
            // all renderers. Bones are found either through Helpers.GetChildGameObject or by full
            // path with Transform.Find, which returns null on a miss that ThrowIfNull then
            // reports.
            Helpers.TryCatchThrow("Game Object Activations", () =>
            {
                skinParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[]
                {
                    new SkinDefParams.GameObjectActivation()
                    {
                        // FirstOrDefault yields null when no renderer has this name, and
                        // ThrowIfNull raises before .gameObject is read.
                        gameObject = renderers.FirstOrDefault(r => r.name == "JetsL").ThrowIfNull(0, "There is no renderer with the name \"JetsL\"").gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = false,
                    },
                    new SkinDefParams.GameObjectActivation()
                    {
                        gameObject = renderers.FirstOrDefault(r => r.name == "JetsR").ThrowIfNull(1, "There is no renderer with the name \"JetsR\"").gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = false,
                    },
                    new SkinDefParams.GameObjectActivation()
                    {
                        gameObject = renderers.FirstOrDefault(r => r.name == "MageCapeMesh").ThrowIfNull(2, "There is no renderer with the name \"MageCapeMesh\"").gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = false,
                    },
                    new SkinDefParams.GameObjectActivation()
                    {
                        gameObject = Helpers.GetChildGameObject(mdl, "MageArmature").ThrowIfNull(3, "There is no renderer at path \"MageArmature\"").gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(0f, 0f, 0f),
                        localRotation = new Vector3(0f, 0f, 0f),
                        localScale = new Vector3(1f, 1f, 1f),
                        prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/MageClothAdd.prefab").ClonePrefab()
                    },
                    new SkinDefParams.GameObjectActivation()
                    {
                        gameObject = Helpers.GetChildGameObject(mdl, "pelvis").ThrowIfNull(4, "There is no renderer at path \"pelvis\"").gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(0f, 0f, 0f),
                        localRotation = new Vector3(0f, 0f, 0f),
                        localScale = new Vector3(1f, 1f, 1f),
                        prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/Prefab/PelvisAddon.prefab").ClonePrefab()
                    },
                    new SkinDefParams.GameObjectActivation()
                    {
                        gameObject = mdl.transform.Find("MageArmature/ROOT/base/stomach/chest").ThrowIfNull(5, "There is no renderer at path \"MageArmature/ROOT/base/stomach/chest\"").gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(-2.182787E-10f, 1.424923E-07f, 7.435119E-11f),
                        localRotation = new Vector3(0f, 0f, 0f),
                        localScale = new Vector3(1f, 1f, 1f),
                        prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/Prefab/ChestCloakAddon.prefab").ClonePrefab().WithComponent<InsertBones>(c =>
                        {
                            // Hands InsertBones the skinned renderers of this model, collected at
                            // the top of the method.
                            c.rendererPaths.AddRange(skinnedRendererPaths);
                            c.afterPath = "MageArmature/ROOT/base/stomach/chest/clavicle.r/upper_arm.r/lower_arm.r/hand.r/GripControl.r/thumbIKTarget.r";
                            var t = c.transform;

                            // Bone list order: the prefab root, then for children 4, 3, 2, 1 and 0
                            // in that order, the child plus seven levels of nested first children.
                            // That is eight transforms per branch and 1 + 5 × 8 = 41 in all. The
                            // prefab root therefore needs at least five children, each with seven
                            // nested first children, or GetChild throws.
                            c.newBones.Add(t);
                            c.newBones.Add(t.GetChild(4));
                            c.newBones.Add(t.GetChild(4).GetChild(0));
                            c.newBones.Add(t.GetChild(4).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(4).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(4).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(4).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(4).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(4).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(3));
                            c.newBones.Add(t.GetChild(3).GetChild(0));
                            c.newBones.Add(t.GetChild(3).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(3).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(3).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(3).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(3).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(3).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(2));
                            c.newBones.Add(t.GetChild(2).GetChild(0));
                            c.newBones.Add(t.GetChild(2).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(2).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(2).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(2).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(2).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(2).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(1));
                            c.newBones.Add(t.GetChild(1).GetChild(0));
                            c.newBones.Add(t.GetChild(1).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(1).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(1).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(1).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(1).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(1).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(0));
                            c.newBones.Add(t.GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                        }).WithComponent<AddDynamicColliders>(c =>
                        {
                            // Names a PelvisAddon object under the pelvis bone, which is where
                            // entry 4 spawns the PelvisAddon prefab.
                            c.paths.Add("MageArmature/ROOT/base/pelvis/PelvisAddon");
                        })
                    },
                    new SkinDefParams.GameObjectActivation()
                    {
                        gameObject = mdl.transform.Find("MageArmature/ROOT/base/stomach/chest/neck/head").ThrowIfNull(6, "There is no renderer at path \"MageArmature/ROOT/base/stomach/chest/neck/head\"").gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(-0.0009054426f, 0.1722583f, -0.000690011f),
                        localRotation = new Vector3(323.763f, -0.003991133f, 359.9f),
                        localScale = new Vector3(0.9999999f, 0.9999999f, 0.9999999f),
                        prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/Prefab/HatBone.prefab").ClonePrefab().WithComponent<InsertBones>(c =>
                        {
                            // Same skinned-renderer list as the chest cloak. Here afterPath is the
                            // head bone that the hat prefab is spawned on.
                            c.rendererPaths.AddRange(skinnedRendererPaths);
                            c.afterPath = "MageArmature/ROOT/base/stomach/chest/neck/head";
                            var t = c.transform;

                            // Three bones: the hat prefab's root, its second child (index 1) and
                            // that child's first child. The root therefore needs at least two
                            // children.
                            c.newBones.Add(t);
                            c.newBones.Add(t.GetChild(1));
                            c.newBones.Add(t.GetChild(1).GetChild(0));
                        })
                    },
                    new SkinDefParams.GameObjectActivation()
                    {
                        gameObject = renderers.FirstOrDefault(r => r.name == "Fire").ThrowIfNull(7, "There is no renderer with the name \"Fire\"").gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = false,
                    },
                    new SkinDefParams.GameObjectActivation()
                    {
                        gameObject = renderers.FirstOrDefault(r => r.name == "FireRing").ThrowIfNull(8, "There is no renderer with the name \"FireRing\"").gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = false,
                    },
                };

            });

            Helpers.TryCatchThrow("Renderer Infos", () =>
            {
                // Only MageMesh gets a renderer info. It uses the Crystal material, which both
                // ReplaceShaders and MaterialDuplicatorExtension modify.
                skinParams.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo()
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/TorriRelArti2Crystal.mat"),//default material of crystal
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        renderer = renderers.FirstOrDefault(r => r.name == "MageMesh").ThrowIfNull(0, "There is no renderer with the name \"MageMesh\""),
                        ignoreOverlays = false,
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false,
                    },
                };
            });

            Helpers.TryCatchThrow("MeshReplacements", () =>
            {
                // Swaps MageMesh's mesh for the bundle's crystal mesh. The renderer is found by
                // the same name lookup as the renderer info above.
                skinParams.meshReplacements = new SkinDefParams.MeshReplacement[]
                {
                    new SkinDefParams.MeshReplacement()
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\GardeNex\\Meshes\\MageNeoCrystal.mesh"),
                        renderer = renderers.FirstOrDefault(r => r.name == "MageMesh").ThrowIfNull(0, "There is no renderer with the name \"MageMesh\""),
                    }
                };
            });
            Helpers.TryCatchThrow("Light Infos", () =>
            {
                // Lights, minion skins and projectile ghosts are set to empty arrays rather than
                // left unset.
                skinParams.lightReplacements = new CharacterModel.LightInfo[]
                {
                };
            });
            Helpers.TryCatchThrow("Minion Skin Replacements", () =>
            {
                skinParams.minionSkinReplacements = new SkinDefParams.MinionSkinReplacement[]
                {
                };
            });
            Helpers.TryCatchThrow("Projectile Ghost Replacements", () =>
            {
                skinParams.projectileGhostReplacements = new SkinDefParams.ProjectileGhostReplacement[]
                {
                };
            });

            // Reached only if no labeled step threw. Otherwise the FieldException leaves this
            // method and is handled by AddMageBodyTorriRelArtificer2SkinDefSkin.
            return skin;
        }

        /// <summary>
        /// Builds the SkinDef for the survivor display model shown in the lobby. It matches the
        /// in-game skin except that its activations drop JetsL, JetsR, Fire and FireRing, leaving
        /// five entries whose ThrowIfNull indexes run from 0 to 4.
        /// </summary>
        private static SkinDef CreateMageBodyTorriRelArtificer2SkinDefLobbySkin(GameObject mdl, ModelSkinController skinController)
        {
            // Here mdl is the GameObject holding the display prefab's ModelSkinController, so
            // renderer names and bone paths are resolved from that object.
            var renderers = mdl.GetComponentsInChildren<Renderer>(true);

            var skinnedRendererPaths = new List<string>();
            foreach (var renderer in renderers)
            {
                if (renderer is SkinnedMeshRenderer)
                {
                    skinnedRendererPaths.Add(Util.BuildPrefabTransformPath(mdl.transform, renderer.transform));
                }
            }

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            var skinParams = skin.skinDefParams;
            skin.name = "TorriRelArtificer2SkinDef";
            skin.nameToken = "BRANELOR_SKIN_MADVETARTIFICER2SKINDEF_NAME";
            skin.rootObject = mdl;

            Helpers.TryCatchThrow("Icon", () =>
            {
                skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\GardeNex\\Icons\\TorriRelArtificer2SkinDefIcon.png");
            });

            Helpers.TryCatchThrow("Unlockable Name", () =>
            {
                skin.unlockableDef = null;
            });

            Helpers.TryCatchThrow("Base Skins", () =>
            {
                skin.baseSkins = new SkinDef[]
                {
                    skinController.skins.ThrowIfOutOfBounds(0, "Index 0 is out of bounds of skins array")
                };
            });

            Helpers.TryCatchThrow("Game Object Activations", () =>
            {
                skinParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[]
                {
                    new SkinDefParams.GameObjectActivation()
                    {
                        // Index 0 here, because the jet entries are absent. Every later index is
                        // two lower than in the in-game builder.
                        gameObject = renderers.FirstOrDefault(r => r.name == "MageCapeMesh").ThrowIfNull(0, "There is no renderer with the name \"MageCapeMesh\"").gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = false,
                    },
                    new SkinDefParams.GameObjectActivation()
                    {
                        gameObject = Helpers.GetChildGameObject(mdl, "MageArmature").ThrowIfNull(1, "There is no renderer at path \"MageArmature\"").gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(0f, 0f, 0f),
                        localRotation = new Vector3(0f, 0f, 0f),
                        localScale = new Vector3(1f, 1f, 1f),
                        prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/MageClothAdd.prefab").ClonePrefab()
                    },
                    new SkinDefParams.GameObjectActivation()
                    {
                        gameObject = Helpers.GetChildGameObject(mdl, "pelvis").ThrowIfNull(2, "There is no renderer at path \"pelvis\"").gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(0f, 0f, 0f),
                        localRotation = new Vector3(0f, 0f, 0f),
                        localScale = new Vector3(1f, 1f, 1f),
                        prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/Prefab/PelvisAddon.prefab").ClonePrefab()
                    },
                    new SkinDefParams.GameObjectActivation()
                    {
                        gameObject = mdl.transform.Find("MageArmature/ROOT/base/stomach/chest").ThrowIfNull(3, "There is no renderer at path \"MageArmature/ROOT/base/stomach/chest\"").gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(-2.182787E-10f, 1.424923E-07f, 7.435119E-11f),
                        localRotation = new Vector3(0f, 0f, 0f),
                        localScale = new Vector3(1f, 1f, 1f),
                        prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/Prefab/ChestCloakAddon.prefab").ClonePrefab().WithComponent<InsertBones>(c =>
                        {
                            // Same 41-bone list and afterPath as the in-game chest cloak, so the
                            // display model must share the same chest and hand bone hierarchy.
                            c.rendererPaths.AddRange(skinnedRendererPaths);
                            c.afterPath = "MageArmature/ROOT/base/stomach/chest/clavicle.r/upper_arm.r/lower_arm.r/hand.r/GripControl.r/thumbIKTarget.r";
                            var t = c.transform;

                            c.newBones.Add(t);
                            c.newBones.Add(t.GetChild(4));
                            c.newBones.Add(t.GetChild(4).GetChild(0));
                            c.newBones.Add(t.GetChild(4).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(4).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(4).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(4).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(4).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(4).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(3));
                            c.newBones.Add(t.GetChild(3).GetChild(0));
                            c.newBones.Add(t.GetChild(3).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(3).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(3).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(3).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(3).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(3).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(2));
                            c.newBones.Add(t.GetChild(2).GetChild(0));
                            c.newBones.Add(t.GetChild(2).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(2).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(2).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(2).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(2).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(2).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(1));
                            c.newBones.Add(t.GetChild(1).GetChild(0));
                            c.newBones.Add(t.GetChild(1).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(1).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(1).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(1).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(1).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(1).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(0));
                            c.newBones.Add(t.GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(t.GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                        }).WithComponent<AddDynamicColliders>(c =>
                        {
                            c.paths.Add("MageArmature/ROOT/base/pelvis/PelvisAddon");
                        })
                    },
                    new SkinDefParams.GameObjectActivation()
                    {
                        gameObject = mdl.transform.Find("MageArmature/ROOT/base/stomach/chest/neck/head").ThrowIfNull(4, "There is no renderer at path \"MageArmature/ROOT/base/stomach/chest/neck/head\"").gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(-0.0009054426f, 0.1722583f, -0.000690011f),
                        localRotation = new Vector3(323.763f, -0.003991133f, 359.9f),
                        localScale = new Vector3(0.9999999f, 0.9999999f, 0.9999999f),
                        prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/Prefab/HatBone.prefab").ClonePrefab().WithComponent<InsertBones>(c =>
                        {
                            c.rendererPaths.AddRange(skinnedRendererPaths);
                            c.afterPath = "MageArmature/ROOT/base/stomach/chest/neck/head";
                            var t = c.transform;

                            c.newBones.Add(t);
                            c.newBones.Add(t.GetChild(1));
                            c.newBones.Add(t.GetChild(1).GetChild(0));
                        })
                    },
                };
            });

            Helpers.TryCatchThrow("Renderer Infos", () =>
            {
                skinParams.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo()
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/TorriRelArti2Crystal.mat"),//default material of crystal
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        renderer = renderers.FirstOrDefault(r => r.name == "MageMesh").ThrowIfNull(0, "There is no renderer with the name \"MageMesh\""),
                        ignoreOverlays = false,
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false,
                    },
                };
            });

            Helpers.TryCatchThrow("MeshReplacements", () =>
            {
                skinParams.meshReplacements = new SkinDefParams.MeshReplacement[]
                {
                    new SkinDefParams.MeshReplacement()
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\GardeNex\\Meshes\\MageNeoCrystal.mesh"),
                        renderer = renderers.FirstOrDefault(r => r.name == "MageMesh").ThrowIfNull(0, "There is no renderer with the name \"MageMesh\""),
                    }
                };
            });
            Helpers.TryCatchThrow("Light Infos", () =>
            {
                skinParams.lightReplacements = new CharacterModel.LightInfo[]
                {
                };
            });
            Helpers.TryCatchThrow("Minion Skin Replacements", () =>
            {
                skinParams.minionSkinReplacements = new SkinDefParams.MinionSkinReplacement[]
                {
                };
            });
            Helpers.TryCatchThrow("Projectile Ghost Replacements", () =>
            {
                skinParams.projectileGhostReplacements = new SkinDefParams.ProjectileGhostReplacement[]
                {
                };
            });
            return skin;
        }

        /// <summary>
        /// Adds the skin in two independent blocks: the in-game model first, then the lobby
        /// display. An exception in the first block is logged and the second block still runs.
        /// However, the early returns for a missing ModelLocator or ModelSkinController leave the
        /// whole method, so in those cases the lobby skin is skipped too.
        /// </summary>
        private static void AddMageBodyTorriRelArtificer2SkinDefSkin()
        {
            string bodyName = "MageBody";
            string skinName = "TorriRelArtificer2SkinDef";

            // With no MageBody prefab in the catalog, nothing is added, in-game or lobby.
            GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!bodyPrefab)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                return;
            }

            try
            {
                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();

                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                var modelGameObject = modelLocator.modelTransform.gameObject;
                var skinController = modelGameObject ? modelGameObject.GetComponent<ModelSkinController>() : null;

                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // A failure here stops the block before the skins array changes, so the controller
                // keeps its original skins.
                var skin = CreateMageBodyTorriRelArtificer2SkinDefSkin(modelGameObject, skinController);

                // Grows the array by one and puts the skin last. With two existing skins the array
                // becomes length 3 and the new skin sits at index 2, while existing indexes stay
                // unchanged.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                // Raised only after the append succeeds.
                MageBodyTorriRelArtificer2SkinDefSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                // An ElementException inside means a single array element failed. Its Index is
                // that element's position within the field named by e.Message.
                if (e.InnerException is ElementException elementException)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}, element: {elementException.Index}");
                    InstanceLogger.LogWarning(elementException.Message);
                    // Logging the inner exception itself keeps its stack trace in the log.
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
                // Any other exception, including one raised outside a labeled step, is logged in
                // full.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
            try
            {
                // Finds the survivor whose bodyPrefab is the same MageBody prefab. FirstOrDefault
                // gives null when none matches, and the check below handles that case.
                var survivorDef = ContentManager.survivorDefs.FirstOrDefault(d => d.bodyPrefab == bodyPrefab);
                if (!survivorDef)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\" because SurvivorDef doesn't exist");
                    return;
                }
                // Searches the display prefab and its children for the first ModelSkinController.
                // The lobby skin is then rooted at that controller's object, not at the display
                // prefab root.
                var skinController = survivorDef.displayPrefab.GetComponentInChildren<ModelSkinController>();

                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                var skin = CreateMageBodyTorriRelArtificer2SkinDefLobbySkin(skinController.gameObject, skinController);

                // Same append-last pattern as for the in-game controller, applied to the display
                // prefab's own skins array.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
            }
            catch (FieldException e)
            {
                if (e.InnerException is ElementException elementException)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}, element: {elementException.Index}");
                    InstanceLogger.LogWarning(elementException.Message);
                    InstanceLogger.LogError(e.InnerException);
                }
                else
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                    InstanceLogger.LogError(e.InnerException);
                }
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }
    }
}
