/*
 * Attaches an extra skinned mesh to a character model at runtime. A few frames after Start,
 * Register finds a named reference object among this object's ancestors and their descendants,
 * then finds the CharacterModel above the reference or above this object. It copies the reference
 * renderer's bones onto this object's SkinnedMeshRenderer, resolves a material, and adds or
 * updates this renderer's entry in the model's baseRendererInfos before refreshing materials. The
 * registered flag keeps Register from adding the entry twice.
 */
using RoR2;
using System.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using MonoMod.RuntimeDetour;
using Object = UnityEngine.Object;

namespace ZalviRex
{
    public class MeshActivator : MonoBehaviour
    {
        /// <summary>
        /// Settings copied into the CharacterModel.RendererInfo that Register builds. The
        /// addressable path is read only when material is empty, and the renderer's own shared
        /// material is the last fallback.
        /// </summary>
        [System.Serializable]
        public struct CustomRendererInfo
        {
            [Tooltip("Direct material asset reference from your asset bundle or project.")]
            public Material material;

            [Tooltip("Addressable path to load an in-game vanilla material (e.g., 'RoR2/Base/Mage/matMage.mat'). Takes precedence if specified.")]
            public string addressableMaterialPath;

            [Tooltip("Whether this renderer ignores visual status overlays (e.g., stealth, low health red tint).")]
            public bool ignoreOverlays;

            [Tooltip("Shadow casting mode for this renderer.")]
            public ShadowCastingMode shadowCastingMode;
        }

        [Header("Reference Settings")]
        [Tooltip("Name of the in-game original mesh object to look for, e.g. 'MageMesh' or 'MageCapeMesh'.")]
        public string referenceObjectName = "MageMesh";

        /// <summary>
        /// Applied with SetActive only at the end of a successful Register; false hides this mesh
        /// after its entry is added, while early returns leave the active state alone.
        /// </summary>
        [Tooltip("Active state applied once the mesh has been registered.")]
        public bool initialActiveState = true;

        [Header("Renderer & Material Configuration")]
        [Tooltip("Custom configuration for the renderer info applied to the CharacterModel.")]
        public CustomRendererInfo customRendererInfo = new CustomRendererInfo
        {
            shadowCastingMode = ShadowCastingMode.On,
            ignoreOverlays = false
        };

        private CharacterModel characterModel;
        private SkinnedMeshRenderer ownRenderer;
        /// <summary>
        /// Set only after the renderer entry is written, so an early return in Register leaves it
        /// false; once true, later Register calls return at once.
        /// </summary>
        private bool registered;

        /// <summary>
        /// Running as a coroutine lets Start yield; Register is called once, after five null
        /// yields, which is five frames later.
        /// </summary>
        private IEnumerator Start()
        {
            // Wait a few frames so the whole prefab hierarchy, including the
            // reference mesh object, has had a chance to initialise.
            for (var i = 0; i < 5; i++)
                yield return null;

            Register();
        }

        private void Register()
        {
            if (registered)
                return;

            ownRenderer = GetComponent<SkinnedMeshRenderer>();

            if (!ownRenderer)
            {
                Debug.LogWarning($"[MeshActivator] '{name}' has no SkinnedMeshRenderer.", this);
                return;
            }

            var reference = FindReference();

            if (!reference)
            {
                Debug.LogWarning($"[MeshActivator] '{name}': no object named '{referenceObjectName}' found in its hierarchy.", this);
                return;
            }

            characterModel = reference.GetComponentInParent<CharacterModel>();

            // Backup: the CharacterModel may sit on this prefab's root above us.
            if (!characterModel)
                characterModel = GetComponentInParent<CharacterModel>();

            if (!characterModel)
            {
                Debug.LogWarning($"[MeshActivator] '{name}': no CharacterModel found above '{reference.name}'.", this);
                return;
            }

            // Copy the skeleton from the original mesh so the bones line up.
            var referenceRenderer = reference.GetComponent<SkinnedMeshRenderer>();
            if (!referenceRenderer)
                referenceRenderer = reference.GetComponentInChildren<SkinnedMeshRenderer>(true);

            // Sharing the reference's root bone and bone array makes this mesh deform with the
            // original skeleton; if no renderer is found the mesh is still registered, keeping its
            // own bones.
            if (referenceRenderer)
            {
                ownRenderer.rootBone = referenceRenderer.rootBone;
                ownRenderer.bones = referenceRenderer.bones;
            }
            else
            {
                Debug.LogWarning($"[MeshActivator] '{reference.name}' has no SkinnedMeshRenderer to copy bones from.", this);
            }

            // 1. Resolve material: the inspector reference first, then the Addressables path
            Material resolvedMaterial = customRendererInfo.material;
            // Order of resolution: inspector material, then the Addressables path, then the
            // renderer's sharedMaterial. WaitForCompletion blocks this frame until the load
            // finishes.
            if (!resolvedMaterial && !string.IsNullOrEmpty(customRendererInfo.addressableMaterialPath))
            {
                var materialHandle = Addressables.LoadAssetAsync<Material>(customRendererInfo.addressableMaterialPath);
                resolvedMaterial = materialHandle.WaitForCompletion();
                if (!resolvedMaterial)
                {
                    Debug.LogWarning($"[MeshActivator] Failed to load material via Addressables path: '{customRendererInfo.addressableMaterialPath}'. Falling back to sharedMaterial.", this);
                }
            }
            
            if (!resolvedMaterial)
            {
                resolvedMaterial = ownRenderer.sharedMaterial;
            }

            // 2. Register the renderer into the CharacterModel runtime layer
            var renderInfo = new CharacterModel.RendererInfo
            {
                renderer = ownRenderer,
                defaultMaterial = resolvedMaterial,
                defaultShadowCastingMode = customRendererInfo.shadowCastingMode,
                ignoreOverlays = customRendererInfo.ignoreOverlays
            };

            // existing is the same array object as baseRendererInfos, so writing existing[index]
            // updates the model directly; the search keeps a repeat registration from adding a
            // second entry for this renderer.
            var existing = characterModel.baseRendererInfos;
            var index = -1;

            for (var i = 0; i < existing.Length; i++)
            {
                if (existing[i].renderer == ownRenderer)
                {
                    index = i;
                    break;
                }
            }

            if (index >= 0)
            {
                existing[index] = renderInfo;
            }
            else
            {
                // Array.Resize allocates a larger copy and assigns it back through ref; with 3
                // entries and no match the array grows to 4 and the new info goes at index 3.
                System.Array.Resize(ref characterModel.baseRendererInfos, existing.Length + 1);
                characterModel.baseRendererInfos[characterModel.baseRendererInfos.Length - 1] = renderInfo;
            }

            registered = true;
            characterModel.UpdateMaterials();
            gameObject.SetActive(initialActiveState);
        }

        /// <summary>
        /// Walks up through the ancestors of this prefab and, at each level, checks
        /// the ancestor itself and its descendants for an object with the configured name.
        /// </summary>
        private Transform FindReference()
        {
            if (string.IsNullOrEmpty(referenceObjectName))
                return null;

            // Starts at the parent, so this object's own name is never tested, and the nearest
            // ancestor whose subtree holds a match wins. With root R holding 'MageMesh' and this
            // object under R/Accessories, the Accessories level finds nothing and the R level
            // returns R/MageMesh.
            for (var ancestor = transform.parent; ancestor; ancestor = ancestor.parent)
            {
                if (ancestor.name == referenceObjectName)
                    return ancestor;

                foreach (var candidate in ancestor.GetComponentsInChildren<Transform>(true))
                {
                    // Skips this object and its own children, so a part of the added mesh carrying
                    // the same name is not taken as the reference.
                    if (candidate == transform || candidate.IsChildOf(transform))
                        continue;

                    if (candidate.name == referenceObjectName)
                        return candidate;
                }
            }

            return null;
        }
    }
}
