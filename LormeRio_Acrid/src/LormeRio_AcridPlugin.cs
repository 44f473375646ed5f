/*
 * Adds one extra skin to the CrocoBody survivor when the plugin starts. Start loads an asset
 * bundle embedded in the assembly and gives two of its materials the game's HGStandard shader. It
 * also hooks language loading to supply the skin's display name and defers building the skin until
 * the body catalog is available. The builder fills a SkinDef and its SkinDefParams one section at
 * a time inside Helpers.TryCatchThrow. The caller appends the result to the model's
 * ModelSkinController and logs any FieldException or ElementException with the failing section and
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;
using UnityEngine.AddressableAssets;
using BepInEx;
using RoR2;
using LormeRio_Core;

namespace LormeRio_Acrid
{
    /// <summary>
    /// HardDependency makes BepInEx refuse to load this plugin without the core plugin, whose
    /// Helpers and exception types are used throughout.
    /// </summary>
    [BepInDependency("com.BraneLor.LormeRio_Core", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("com.BraneLor.LormeRio_Acrid", "LormeRio_Acrid", "1.0.0")]
    public class LormeRio_AcridPlugin : BaseUnityPlugin
    {
        internal static LormeRio_AcridPlugin Instance { get; private set; }
        /// <summary>
        /// Null-propagating, so it yields null until Start has set Instance; Start assigns Instance
        /// before registering any callback that logs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        public static AssetBundle assetBundle;
        /// <summary>
        /// Holds each material whose shader LoadMaterialsWithReplacedShader replaced; entries are
        /// only added.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Order matters: the bundle must be loaded before ReplaceShaders and before the catalog
        /// callback, because both read assets from it.
        /// </summary>
        private void Start()
        {
            Instance = this;
            // The manifest resource name must match the embedded file exactly, including the
            // assembly's default namespace prefix.
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LormeRio_Acrid.branelorlormerio_acrid"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }

            // CallWhenAvailable runs BodyCatalogInit once the catalog is ready, or at once if it
            // already is, so FindBodyPrefab can resolve the body.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // Detours Language.LoadStrings, found by reflection, so every call runs through
            // LanguageLoadStrings, which receives the original method as orig.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));

            ReplaceShaders();
        }

        /// <summary>
        /// Reassigns the game's HGStandard shader, loaded through Addressables, to the two Acrid
        /// bundle materials in place of the shader the bundle stored.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoAcrid/AcridNeoPureBlackMat.mat",
                "Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoAcrid/AcridNeoBoneMat.mat"
            );
        }

        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the shader is loaded, so every material in the loop
            // gets the same loaded shader object.
            var shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var materialPath in materialPaths)
            {
                // Each path must exist in the bundle; LoadAsset returns null for a missing one,
                // and the assignment below then throws.
                var material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// Calling orig first lets the game load this language's strings; the skin's token is set
        /// afterwards, so it is present whichever language is loaded.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);

            // This token must match skin.nameToken in the skin builder for the skin's name to
            // resolve.
            self.SetStringByToken("BRANELOR_SKIN_MADVETACRIDSKINDEF_NAME", "Ashen Rat");
        }

        private static void BodyCatalogInit()
        {
            AddCrocoBodyTorriRelAcridSkinDefSkin();
        }

        /// <summary>
        /// Builds the SkinDef for the given model. Each section runs inside Helpers.TryCatchThrow
        /// under a label. A failure therefore surfaces as a FieldException carrying that label.
        /// When a ThrowIfNull or ThrowIfOutOfBounds check fails, it also carries an inner
        /// ElementException whose Index is the entry's position in its array. Example: with no
        /// renderer named CrocoSpineMesh, the caller logs "Game Object Activations" and element 0.
        /// </summary>
        private static SkinDef CreateCrocoBodyTorriRelAcridSkinDefSkin(GameObject mdl, ModelSkinController skinController)
        {
            // Passing true includes inactive children, so renderers on disabled objects are still
            // found by name below.
            var renderers = mdl.GetComponentsInChildren<Renderer>(true);

            // Paths of every skinned renderer under the model, relative to its root; they are
            // handed to the tail addon's InsertBones component.
            List<string> skinnedRendererPaths = new List<string>();
            foreach (var renderer in renderers)
            {
                if (renderer is SkinnedMeshRenderer)
                    skinnedRendererPaths.Add(Util.BuildPrefabTransformPath(mdl.transform, renderer.transform, false, false));
            }

            var skin = ScriptableObject.CreateInstance<SkinDef>();

            // Renderer, mesh and activation data go on this params object, which the SkinDef only
            // references.
            var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams = skinParams;

            skin.name = "TorriRelAcridSkinDef";
            skin.nameToken = "BRANELOR_SKIN_MADVETACRIDSKINDEF_NAME";

            skin.rootObject = mdl;

            Helpers.TryCatchThrow("Icon", () =>
            {
                skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\LormeRio_Acrid\Icons\TorriRelAcridSkinDefIcon.png");
            });

            Helpers.TryCatchThrow("Unlockable Name", () =>
            {
                skin.unlockableDef = null;
            });

            Helpers.TryCatchThrow("Base Skins", () =>
            {
                // The new skin builds on the controller's first skin. If the skins array is null
                // or empty, this throws ElementException 0 under "Base Skins".
                skin.baseSkins = new SkinDef[] { Helpers.ThrowIfOutOfBounds(0, "Index 0 is out of bounds of skins array", skinController.skins, 0) };
            });

            Helpers.TryCatchThrow("Game Object Activations", () =>
            {
                // Three entries. The first hides the spine mesh. The second spawns the neo addon
                // on the first object whose name starts with "base". The third spawns the tail
                // addon on the hip bone. Their ThrowIfNull indices 0, 1 and 2 match these array
                // positions.
                skinParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[]
                {
                    new SkinDefParams.GameObjectActivation
                    {
                        // Name matching is exact and takes the first renderer found;
                        // shouldActivate false hides it for this skin.
                        gameObject = Helpers.ThrowIfNull(0, "There is no renderer with the name \"CrocoSpineMesh\"", renderers.FirstOrDefault(r => r.name == "CrocoSpineMesh")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = false
                    },
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = Helpers.ThrowIfNull(1, "There is no renderer at path \"base\"", Helpers.GetChildGameObject(mdl, "base")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(0.000f, 0.000f, 0.000f),
                        localRotation = new Vector3(0.000f, 0.000f, 0.000f),
                        localScale = new Vector3(1.000f, 1.000f, 1.000f),
                        prefab = Helpers.ClonePrefab(assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoAcrid/CrocoNeoAddon.prefab")),
                    },
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = Helpers.ThrowIfNull(2, "There is no renderer at path \"CrocoArmature/ROOT/base/hip\"", mdl.transform.Find("CrocoArmature/ROOT/base/hip")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(-1.554312e-15f, 2.701385f, 2.384186e-07f),
                        localRotation = new Vector3(11.941f, 180.000f, 180.000f),
                        localScale = new Vector3(1.000f, 1.000f, 0.9999933f),
                        prefab = Helpers.ClonePrefab(assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoAcrid/TailAddon.prefab"))
                            .WithComponent<InsertBones>(c =>
                            {
                                // Add the skinned renderer paths onto the end of the existing list
                                c.rendererPaths.AddRange(skinnedRendererPaths);
                                // afterPath is a bone path below the model root; here it is only
                                // stored on the InsertBones component, like rendererPaths.
                                c.afterPath = "CrocoArmature/ROOT/base/hip/thigh.r/calf.r/foot.r/heelToBall.r/ballToToe.r/toe3.r";

                                // c.transform is the root of the cloned tail prefab. newBones
                                // takes it and then seven levels of first children, eight
                                // transforms in all, in parent-to-child order. The prefab needs
                                // that depth; otherwise GetChild throws and the whole section
                                // fails as "Game Object Activations".
                                Transform root = c.transform;
                                c.newBones.Add(root);
                                c.newBones.Add(root.GetChild(0));
                                c.newBones.Add(root.GetChild(0).GetChild(0));
                                c.newBones.Add(root.GetChild(0).GetChild(0).GetChild(0));
                                c.newBones.Add(root.GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                                c.newBones.Add(root.GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                                c.newBones.Add(root.GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                                c.newBones.Add(root.GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            }),
                    },
                };
            });

            // Only CrocoMesh gets a renderer info. Its material loads the same bundle path whose
            // shader ReplaceShaders set in Start.
            Helpers.TryCatchThrow("Renderer Infos", () =>
            {
                skinParams.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoAcrid/AcridNeoPureBlackMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(0, "There is no renderer with the name \"CrocoMesh\"", renderers.FirstOrDefault(r => r.name == "CrocoMesh")),
                        hideOnDeath = true,
                        ignoresMaterialOverrides = false
                    }
                };
            });

            // Swaps CrocoMesh's mesh for the bundle mesh; the renderer is looked up again by the
            // same name as in the renderer infos.
            Helpers.TryCatchThrow("MeshReplacements", () =>
            {
                skinParams.meshReplacements = new SkinDefParams.MeshReplacement[]
                {
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\LormeRio_Acrid\Meshes\CrocoBodyMesh.mesh"),
                        renderer = Helpers.ThrowIfNull(0, "There is no renderer with the name \"CrocoMesh\"", renderers.FirstOrDefault(r => r.name == "CrocoMesh")),
                    }
                };
            });

            // This and the next two fields get empty arrays rather than null, so this skin
            // replaces no lights, minion skins or projectile ghosts.
            Helpers.TryCatchThrow("Light Infos", () =>
            {
                skinParams.lightReplacements = Array.Empty<CharacterModel.LightInfo>();
            });

            Helpers.TryCatchThrow("Minion Skin Replacements", () =>
            {
                skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
            });

            Helpers.TryCatchThrow("Projectile Ghost Replacements", () =>
            {
                skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            });

            return skin;
        }

        /// <summary>
        /// Finds the CrocoBody prefab, builds the skin and appends it to the model's skin list. A
        /// missing body, ModelLocator or ModelSkinController logs a warning and returns. Exceptions
        /// from building are caught and logged before the append, so a failed build leaves the skin
        /// list unchanged.
        /// </summary>
        private static void AddCrocoBodyTorriRelAcridSkinDefSkin()
        {
            var BodyName = "CrocoBody";
            var SkinName = "TorriRelAcridSkinDef";

            var bodyPrefab = BodyCatalog.FindBodyPrefab(BodyName);
            if (!bodyPrefab)
            {
                InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin because \"{BodyName}\" doesn't exist");
                return;
            }

            try
            {
                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin to \"{BodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                var mdl = modelLocator.modelTransform.gameObject;
                var skinController = mdl ? mdl.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin to \"{BodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                var skin = CreateCrocoBodyTorriRelAcridSkinDefSkin(mdl, skinController);

                // Array.Resize copies into a longer array and assigns it back to the field.
                // Existing skins keep their indices, and the new one takes the old length as its
                // index: 3 skins become 4, with this one at index 3.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
            }
            catch (FieldException ex)
            {
                // ex.Message holds the section label given to TryCatchThrow. When a ThrowIfNull or
                // ThrowIfOutOfBounds check failed, the inner ElementException also says which
                // entry of that section failed.
                if (ex.InnerException is ElementException elementException)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin to \"{BodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {ex.Message}, element: {elementException.Index}");
                    InstanceLogger.LogWarning(elementException.Message);
                    InstanceLogger.LogError(ex.InnerException);
                }
                else
                {
                    InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin to \"{BodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                    InstanceLogger.LogError(ex.InnerException);
                }
            }
            catch (Exception ex)
            {
                // Anything else, such as a null modelTransform, is logged with its full exception.
                InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin to \"{BodyName}\"");
                InstanceLogger.LogError(ex);
            }
        }
    }
}
