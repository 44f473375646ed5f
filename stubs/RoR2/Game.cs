// Stand-in for the game's (RoR2) types that the plugins use: bodies, models, skins, the body
// catalog, language and overlays. Plain data and the little behaviour the plugins rely on.
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMod.RuntimeDetour.HookGen;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        public CharacterMotor characterMotor;

        /// <summary>Runs the hooks on OnSkillActivated; the game's own part does nothing here.</summary>
        public void OnSkillActivated(GenericSkill skill)
        {
            On.RoR2.CharacterBody.orig_OnSkillActivated orig = (self, s) => { };
            orig = HookEndpointManager.RunHooks(On.RoR2.CharacterBody.OnSkillActivatedMethod, orig,
                (hook, inner) => (self, s) => hook.DynamicInvoke(inner, self, s));
            orig(this, skill);
        }
    }

    public class CharacterMotor : MonoBehaviour
    {
        public bool isGrounded = true;
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillDef skillDef;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
            public bool ignoresMaterialOverrides;
        }

        public struct LightInfo
        {
            public Light light;
            public Color defaultColor;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public readonly List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();

        /// <summary>Puts each renderer info's default material on its renderer.</summary>
        public void UpdateMaterials()
        {
            foreach (var info in baseRendererInfos)
            {
                // Only the default material is set here. The game's version also appends the
                // model's active temporary overlays to each renderer that does not ignore them.
                if (info.renderer) info.renderer.sharedMaterial = info.defaultMaterial;
            }
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];

        public void ApplySkin(int skinIndex) => skins[skinIndex].Apply(gameObject);
    }

    public class UnlockableDef : ScriptableObject { }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
    }

    public class SkinDefParams : ScriptableObject
    {
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
            public bool spawnPrefabOnModelObject;
            public GameObject prefab;
            public Vector3 localPosition;
            public Vector3 localRotation;
            public Vector3 localScale;
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }

        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public CharacterModel.LightInfo[] lightReplacements = new CharacterModel.LightInfo[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
    }

    public class SkinDef : ScriptableObject
    {
        public SkinDefParams skinDefParams;
        public string nameToken;
        public GameObject rootObject;
        public Sprite icon;
        public UnlockableDef unlockableDef;
        public SkinDef[] baseSkins = new SkinDef[0];

        /// <summary>
        /// Dresses a model: base skins first, then this skin's references, each found again by its
        /// path under rootObject in the model being dressed.
        /// </summary>
        public void Apply(GameObject modelObject)
        {
            foreach (var baseSkin in baseSkins) baseSkin.Apply(modelObject);
            if (!skinDefParams) return;
            var model = modelObject.GetComponent<CharacterModel>();
            foreach (var activation in skinDefParams.gameObjectActivations)
            {
                var target = Find(modelObject, activation.gameObject.transform);
                if (activation.spawnPrefabOnModelObject)
                {
                    var spawned = Instantiate(activation.prefab, target);
                    spawned.transform.localPosition = activation.localPosition;
                    spawned.transform.localEulerAngles = activation.localRotation;
                    spawned.transform.localScale = activation.localScale;
                }
                else
                {
                    target.gameObject.SetActive(activation.shouldActivate);
                }
            }
            foreach (var info in skinDefParams.rendererInfos)
            {
                var placed = info;
                placed.renderer = (Renderer)Find(modelObject, info.renderer.transform).GetComponent(info.renderer.GetType());
                int index = Array.FindIndex(model.baseRendererInfos, r => r.renderer == placed.renderer);
                if (index < 0)
                {
                    index = model.baseRendererInfos.Length;
                    Array.Resize(ref model.baseRendererInfos, index + 1);
                }
                model.baseRendererInfos[index] = placed;
            }
            foreach (var replacement in skinDefParams.meshReplacements)
            {
                var renderer = Find(modelObject, replacement.renderer.transform);
                if (renderer.GetComponent<SkinnedMeshRenderer>() is SkinnedMeshRenderer skinned) skinned.sharedMesh = replacement.mesh;
                else renderer.GetComponent<MeshFilter>().sharedMesh = replacement.mesh;
            }
            model.UpdateMaterials();
        }

        private Transform Find(GameObject modelObject, Transform original)
        {
            var path = Util.BuildPrefabTransformPath(rootObject.transform, original);
            return path.Length == 0 ? modelObject.transform : modelObject.transform.Find(path);
        }
    }

    public class ResourceAvailability
    {
        private Action onAvailable;

        public bool available { get; private set; }

        /// <summary>Runs the callback now when available, else once it becomes available.</summary>
        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            var callbacks = onAvailable;
            onAvailable = null;
            callbacks?.Invoke();
        }
    }

    public static class BodyCatalog
    {
        public static ResourceAvailability availability = new ResourceAvailability();
        internal static GameObject[] bodyPrefabs = new GameObject[0];

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(b => b.name == bodyName);
    }

    public class Language
    {
        private readonly Dictionary<string, string> ownStrings;
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static Language currentLanguage { get; private set; }
        public string name { get; }

        public Language(string name, Dictionary<string, string> ownStrings)
        {
            this.name = name;
            this.ownStrings = ownStrings;
        }

        /// <summary>Makes the language current and loads its strings.</summary>
        public static void SetCurrentLanguage(Language language)
        {
            currentLanguage = language;
            language.LoadStrings();
        }

        /// <summary>The language's own strings, then whatever the hooks on this method add.</summary>
        public void LoadStrings()
        {
            Action<Language> orig = self =>
            {
                foreach (var pair in self.ownStrings) self.strings[pair.Key] = pair.Value;
            };
            orig = HookEndpointManager.RunHooks(typeof(Language).GetMethod(nameof(LoadStrings)), orig,
                (hook, inner) => self => hook.DynamicInvoke(inner, self));
            orig(this);
        }

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        /// <summary>
        /// A missing token gives the token itself in this stub, while the game first falls back to
        /// the English string.
        /// </summary>
        public static string GetString(string token) => currentLanguage != null && currentLanguage.strings.TryGetValue(token, out var value) ? value : token;
    }

    public static class Util
    {
        /// <summary>The names from below root down to transform, joined with '/'.</summary>
        public static string BuildPrefabTransformPath(Transform root, Transform transform, bool appendCloneSuffix = false, bool includeRoot = false)
        {
            var names = new List<string>();
            for (var t = transform; t != null && t != root; t = t.parent) names.Insert(0, t.name);
            if (includeRoot) names.Insert(0, root.name + (appendCloneSuffix ? "(Clone)" : ""));
            return string.Join("/", names);
        }
    }

    public class TemporaryOverlayInstance
    {
        public GameObject gameObject;
        public Material originalMaterial;
        public Material materialInstance;
        public CharacterModel inspectorCharacterModel;
        public CharacterModel assignedCharacterModel;

        public TemporaryOverlayInstance(GameObject gameObject)
        {
            this.gameObject = gameObject;
        }

        /// <summary>Makes the instance's own material from originalMaterial and puts the overlay on the model.</summary>
        public void AddToCharacterModel(CharacterModel characterModel)
        {
            materialInstance = new Material(originalMaterial);
            characterModel.temporaryOverlays.Add(this);
        }
    }

    public static class TemporaryOverlayManager
    {
        public static TemporaryOverlayInstance AddOverlay(GameObject gameObject) => new TemporaryOverlayInstance(gameObject);
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillNameToken;
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public static SurvivorDef[] survivorDefs { get; internal set; } = new SurvivorDef[0];
    }
}

public class DynamicBoneCollider : MonoBehaviour { }

public class DynamicBone : MonoBehaviour
{
    public List<DynamicBoneCollider> m_Colliders = new List<DynamicBoneCollider>();
}

// Namespaces the plugins import and use nothing from: one empty type each, so they exist.
namespace RoR2.Audio { public class AudioMarker { } }
namespace RoR2.UI { public class UIMarker { } }
namespace RoR2.Networking { public class NetworkingMarker { } }
namespace RoR2.Orbs { public class OrbsMarker { } }
namespace RoR2.Navigation { public class NavigationMarker { } }
namespace RoR2.CharacterAI { public class CharacterAIMarker { } }
namespace RoR2.Projectile { public class ProjectileMarker { } }
namespace EntityStates { public class EntityStatesMarker { } }
