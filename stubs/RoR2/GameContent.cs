// Stand-in for the game's content: the addressable catalog (shaders, reference materials and a
// texture), the four bodies and the Mage survivor's display model, all built here as assets with
// the parts the skins look up. Load() makes them known to the game as it would on boot.
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public static class GameContent
    {
        internal static Dictionary<string, Object> Catalog { get; private set; }
        private static GameObject[] bodies;
        private static SurvivorDef[] survivors;
        private static Language english;

        static GameContent()
        {
            Build();
        }

        /// <summary>Registers the bodies and survivors, then makes the body catalog available.</summary>
        public static void Load()
        {
            ContentManager.survivorDefs = survivors;
            BodyCatalog.bodyPrefabs = bodies;
            BodyCatalog.availability.MakeAvailable();
        }

        /// <summary>Makes English the current language and loads its strings.</summary>
        public static void LoadLanguage() => Language.SetCurrentLanguage(english);

        /// <summary>Spawns a copy of the prefab and dresses its model in the skin with that name token.</summary>
        public static GameObject Spawn(GameObject prefab, string skinNameToken)
        {
            var instance = Object.Instantiate(prefab);
            var skins = instance.GetComponentInChildren<ModelSkinController>();
            skins.ApplySkin(System.Array.FindIndex(skins.skins, s => s.nameToken == skinNameToken));
            return instance;
        }

        internal static void Build()
        {
            GameObject.buildingAssets = true;
            // The shaders are empty objects that carry only a name, unlike the game's addressable
            // shaders, which hold compiled shader programs.
            var shaders = new[] { "RoR2/Base/Shaders/HGStandard.shader", "RoR2/Base/Shaders/HGOpaqueCloudRemap.shader", "RoR2/Base/Shaders/HGCloudRemap.shader", "RoR2/DLC3/TransparentTextureScrolling.shader", "RoR2/Base/Shaders/HGDistortion.shader" }
                .ToDictionary(k => k, k => new Shader { name = System.IO.Path.GetFileNameWithoutExtension(k) });
            var catalog = new Dictionary<string, Object>();
            foreach (var shader in shaders) catalog[shader.Key] = shader.Value;
            var arrowMask = catalog["RoR2/Base/Huntress/texHuntressArrowBigMask.png"] = new Texture2D(64, 64) { name = "texHuntressArrowBigMask" };
            var fireRamp = new Texture2D(256, 8) { name = "texRampMageFire" };
            var standard = shaders["RoR2/Base/Shaders/HGStandard.shader"];
            var cloudRemap = shaders["RoR2/Base/Shaders/HGCloudRemap.shader"];
            var scrolling = shaders["RoR2/DLC3/TransparentTextureScrolling.shader"];

            var ice = Reference(catalog, "RoR2/Base/Mage/matMageIce.mat", standard, 2000, "_EMISSION");
            ice.SetColor("_Color", new Color(0.45f, 0.75f, 1f));
            ice.SetFloat("_EmPower", 1.2f);
            var fire = Reference(catalog, "RoR2/Base/Common/VFX/mageMageFireStarburst.mat", cloudRemap, 3000, "USE_CLOUDS");
            fire.SetTexture("_RemapTex", fireRamp);
            fire.SetFloat("_AlphaBoost", 2f);
            fire.SetColor("_TintColor", new Color(1f, 0.5f, 0.2f));
            var solus = Reference(catalog, "RoR2/Base/Loader/matLoaderAltSolus.mat", scrolling, 3000, "_EMISSION");
            solus.SetTexture("_MainTex", new Texture2D(128, 128) { name = "texSolusGrid" });
            solus.SetColor("_Color", new Color(0.2f, 0.2f, 0.2f));
            solus.SetFloat("_EmPower", 1f);
            var glitch = Reference(catalog, "RoR2/DLC3/Items/SharedSuffering/matSharedSufferingGlitch.mat", cloudRemap, 3100, "DISSOLVE");
            glitch.SetTexture("_MainTex", new Texture2D(32, 32) { name = "texGlitch" });
            glitch.SetFloat("_AlphaBoost", 1f);
            var arrow = Reference(catalog, "RoR2/Base/Huntress/matHuntressArrow.mat", cloudRemap, 3000);
            arrow.SetTexture("_MainTex", new Texture2D(64, 64) { name = "texHuntressArrow" });
            arrow.SetFloat("_Boost", 1f);
            arrow.SetFloat("_AlphaBoost", 1f);

            var croco = Body("CrocoBody", "CROCO", new[] { "CROCO_PRIMARY_NAME", "CROCO_SECONDARY_NAME", "CROCO_UTILITY_NAME", "CROCO_SPECIAL_NAME" },
                Model("mdlCroco", standard,
                    "CrocoArmature/ROOT/base/hip/thigh.r/calf.r/foot.r/heelToBall.r/ballToToe.r/toe3.r",
                    "CrocoMesh=CrocoArmature/ROOT/base/hip/thigh.r/calf.r/foot.r/heelToBall.r/ballToToe.r/toe3.r",
                    "CrocoSpineMesh=CrocoArmature/ROOT/base"));
            var mageModel = new[]
            {
                "MageArmature/ROOT/base/pelvis",
                "MageArmature/ROOT/base/stomach/chest/neck/head",
                "MageArmature/ROOT/base/stomach/chest/clavicle.r/upper_arm.r/lower_arm.r/hand.r/GripControl.r/thumbIKTarget.r",
                "JetsL", "JetsR", "Fire", "FireRing",
                "MageCapeMesh=MageArmature/ROOT/base/stomach/chest",
                "MageMesh=MageArmature/ROOT/base/pelvis,MageArmature/ROOT/base/stomach/chest/neck/head,MageArmature/ROOT/base/stomach/chest/clavicle.r/upper_arm.r/lower_arm.r/hand.r/GripControl.r/thumbIKTarget.r",
            };
            var mage = Body("MageBody", "MAGE", new[] { "MAGE_PRIMARY_FIRE_NAME", "MAGE_SECONDARY_ICE_NAME", "MAGE_UTILITY_ICE_NAME", "MAGE_SPECIAL_LIGHTNING_NAME" },
                Model("mdlMage", standard, mageModel));
            var mageDisplay = new GameObject("MageDisplay");
            Model("mdlMage", standard, mageModel).transform.SetParent(mageDisplay.transform);
            var merc = Body("MercBody", "MERC", new[] { "MERC_PRIMARY_NAME", "MERC_SECONDARY_NAME", "MERC_UTILITY_NAME", "MERC_SPECIAL_NAME" },
                Model("mdlMerc", standard,
                    "MercArmature/ROOT/base/stomach/chest/neck/head",
                    "MercArmature/ROOT/base/stomach/chest/SwingCenter/SwordBase/SwordLength.1",
                    "MercSwordMesh=MercArmature/ROOT/base/stomach/chest/SwingCenter/SwordBase/SwordLength.1",
                    "MercMesh=MercArmature/ROOT/base/stomach/chest/neck/head"));
            var huntress = Body("HuntressBody", "HUNTRESS", new[] { "HUNTRESS_PRIMARY_NAME", "HUNTRESS_SECONDARY_NAME", "HUNTRESS_UTILITY_NAME", "HUNTRESS_SPECIAL_NAME" },
                Model("mdlHuntress", standard,
                    "HuntressArmature/ROOT/base/stomach/chest",
                    "Quad 1", "Quad 2",
                    "HuntressScarfMesh=HuntressArmature/ROOT/base/stomach/chest",
                    "HuntressMesh=HuntressArmature/ROOT/base/stomach/chest",
                    "BowMesh=HuntressArmature/ROOT/base/stomach/chest"));
            GameObject.buildingAssets = false;

            Catalog = catalog;
            bodies = new[] { croco, mage, merc, huntress };
            var mageSurvivor = ScriptableObject.CreateInstance<SurvivorDef>();
            mageSurvivor.name = "Mage";
            mageSurvivor.bodyPrefab = mage;
            mageSurvivor.displayPrefab = mageDisplay;
            survivors = new[] { mageSurvivor };
            english = new Language("en", new Dictionary<string, string> { { "DEFAULT_SKIN", "Default" } });
        }

        private static Material Reference(Dictionary<string, Object> catalog, string key, Shader shader, int renderQueue, params string[] keywords)
        {
            var material = new Material(shader) { name = System.IO.Path.GetFileNameWithoutExtension(key), renderQueue = renderQueue, shaderKeywords = keywords };
            catalog[key] = material;
            return material;
        }

        private static GameObject Body(string name, string prefix, string[] skillTokens, GameObject model)
        {
            var body = new GameObject(name);
            var characterBody = body.AddComponent<CharacterBody>();
            characterBody.characterMotor = body.AddComponent<CharacterMotor>();
            var modelBase = new GameObject("ModelBase");
            modelBase.transform.SetParent(body.transform);
            model.transform.SetParent(modelBase.transform);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            model.GetComponent<CharacterModel>().body = characterBody;
            foreach (var token in skillTokens)
            {
                var skill = ScriptableObject.CreateInstance<SkillDef>();
                skill.skillNameToken = token;
                body.AddComponent<GenericSkill>().skillDef = skill;
            }
            return body;
        }

        /// <summary>
        /// A model root with CharacterModel and ModelSkinController (one default skin). Each part is
        /// a path of objects; a part written "Name=bone path,bone path" is a skinned renderer whose
        /// bones run along those paths, and a plain name outside any armature is a quad renderer.
        /// </summary>
        private static GameObject Model(string name, Shader shader, params string[] parts)
        {
            var model = new GameObject(name);
            var renderers = new List<CharacterModel.RendererInfo>();
            foreach (var part in parts)
            {
                var split = part.Split('=');
                var gameObject = Path(model.transform, split[0]).gameObject;
                Renderer renderer;
                if (split.Length > 1)
                {
                    var skinned = gameObject.AddComponent<SkinnedMeshRenderer>();
                    // Each mesh is created empty and has no vertices, unlike the game's models,
                    // which carry real geometry.
                    skinned.sharedMesh = new Mesh { name = split[0] };
                    skinned.bones = split[1].Split(',').SelectMany(p => Chain(model.transform, p)).Distinct().ToArray();
                    skinned.rootBone = skinned.bones[0];
                    renderer = skinned;
                }
                else if (!part.Contains("/"))
                {
                    gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = part };
                    renderer = gameObject.AddComponent<MeshRenderer>();
                }
                else continue;
                renderer.sharedMaterial = new Material(shader) { name = "mat" + split[0] };
                renderers.Add(new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial });
            }
            model.AddComponent<CharacterModel>().baseRendererInfos = renderers.ToArray();
            var defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = name + "Default";
            defaultSkin.nameToken = "DEFAULT_SKIN";
            defaultSkin.rootObject = model;
            model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
            return model;
        }

        private static Transform Path(Transform root, string path)
        {
            foreach (var part in path.Split('/'))
            {
                var child = root.Find(part);
                if (child == null)
                {
                    child = new GameObject(part).transform;
                    child.SetParent(root);
                }
                root = child;
            }
            return root;
        }

        private static IEnumerable<Transform> Chain(Transform root, string path)
        {
            var parts = path.Split('/');
            return Enumerable.Range(1, parts.Length - 1).Select(i => root.Find(string.Join("/", parts.Take(i + 1))));
        }
    }
}
