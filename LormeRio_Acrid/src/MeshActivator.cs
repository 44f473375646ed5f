/*
 * Attaches the renderer on this object to a CharacterModel found near a named reference object.
 * Start waits two frames, then Register locates the reference by walking up the hierarchy. It
 * optionally shares the reference's skinned bones and root bone and picks a material. It then
 * writes a RendererInfo into the model's baseRendererInfos, refreshes materials and sets this
 * object's active state. The registered flag allows registration at most once per component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using RoR2;

namespace LormeRio_Acrid
{
    public class MeshActivator : MonoBehaviour
    {
        /// <summary>
        /// Name searched by FindReference; an empty value makes registration stop with a "not
        /// found" warning.
        /// </summary>
        [Header("Reference Settings")]
        [Tooltip("Name of the in-game original mesh object.")]
        public string referenceObjectName;
        /// <summary>
        /// When true, this renderer takes the reference's bones and root bone, so it deforms with
        /// the same skeleton.
        /// </summary>
        [Tooltip("Copy Bone Data From Reference Object.")]
        public bool CopyBoneData = true;

        /// <summary>
        /// Copied into the RendererInfo; with no material and no addressable path, the renderer's
        /// shared material is used.
        /// </summary>
        [Tooltip("Custom configuration for the renderer info applied to the CharacterModel.")]
        public MeshActivator.CustomRendererInfo customRendererInfo = new MeshActivator.CustomRendererInfo
        {
            shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
            ignoreOverlays = false
        };

        /// <summary>
        /// material takes priority; addressableMaterialPath is only loaded when material is unset.
        /// </summary>
        [Serializable]
        public struct CustomRendererInfo
        {
            public Material material;
            public string addressableMaterialPath;
            public bool ignoreOverlays;
            public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode;
        }

        /// <summary>
        /// Applied at the end of Register, after the renderer info is in place; a failed
        /// registration leaves the active state unchanged.
        /// </summary>
        [Tooltip("Active state applied once registered.")]
        public bool initialActiveState = true;

        private CharacterModel characterModel;
        /// <summary>
        /// Set only after the renderer info is written, so any early return leaves it false.
        /// </summary>
        private bool registered;

        private IEnumerator Start()
        {

            // Two null yields defer registration by two frames after Start begins.
            for (int i = 0; i < 2; i++) yield return null;

            Register();
        }

        private void Register()
        {
            if (registered)
            {
                return;
            }

            var renderer = GetComponent<Renderer>();
            if (!renderer)
            {
                Debug.LogWarning($"[MeshActivator] '{name}' has no Renderer.", this);
                return;
            }

            var referenceObject = FindReference();
            if (!referenceObject)
            {
                Debug.LogWarning($"[MeshActivator] '{name}': '{referenceObjectName}' not found in its hierarchy.", this);
                return;
            }

            // The model is looked for above the reference first, then above this object, so either
            // may be the one under the CharacterModel.
            characterModel = referenceObject.GetComponentInParent<CharacterModel>();
            if (!characterModel)
            {
                characterModel = GetComponentInParent<CharacterModel>();
            }
            if (!characterModel)
            {
                Debug.LogWarning($"[MeshActivator] '{name}': no CharacterModel found above '{referenceObject.name}'", this);
                return;
            }

            if (CopyBoneData)
            {
                var refSMR = referenceObject.GetComponent<SkinnedMeshRenderer>();
                if (!refSMR)
                {
                    refSMR = referenceObject.GetComponentInChildren<SkinnedMeshRenderer>(true);
                }

                if (refSMR && renderer is SkinnedMeshRenderer thisSMR)
                {
                    thisSMR.rootBone = refSMR.rootBone;
                    thisSMR.bones = refSMR.bones;
                }
                else
                {
                    Debug.LogWarning($"[MeshActivator] '{referenceObject.name}' has no SkinnedMeshRenderer to copy bones from.", this);
                }
            }

            // Material priority is the inspector material, then the Addressables path, then the
            // renderer's current shared material. Example: with the material unset and a path that
            // fails to load, a warning is logged and sharedMaterial is used.
            Material mat = customRendererInfo.material;
            if (!mat && !string.IsNullOrEmpty(customRendererInfo.addressableMaterialPath))
            {
                // WaitForCompletion loads synchronously, blocking this frame until the material is
                // available.
                var op = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Material>(customRendererInfo.addressableMaterialPath);
                mat = op.WaitForCompletion();
                if (!mat)
                {
                    Debug.LogWarning($"[MeshActivator] Failed to load material via Addressables path: '{customRendererInfo.addressableMaterialPath}'. Falling back to sharedMaterial.", this);
                }
            }
            if (!mat)
            {
                mat = renderer.sharedMaterial;
            }

            var rendererInfo = new CharacterModel.RendererInfo
            {
                renderer = renderer,
                defaultMaterial = mat,
                defaultShadowCastingMode = customRendererInfo.shadowCastingMode,
                ignoreOverlays = customRendererInfo.ignoreOverlays
            };

            // rendererInfos references the model's own array, so writing at replaceIndex changes
            // the model directly; only appending needs a new array.
            var rendererInfos = characterModel.baseRendererInfos;
            int replaceIndex = -1;
            for (int i = 0; i < rendererInfos.Length; i++)
            {
                if (rendererInfos[i].renderer == renderer)
                {
                    replaceIndex = i;
                    break;
                }
            }

            // An existing entry for this renderer is overwritten rather than duplicated; otherwise
            // Array.Resize grows the model's field by one and the entry goes last.
            if (replaceIndex >= 0)
            {
                rendererInfos[replaceIndex] = rendererInfo;
            }
            else
            {
                Array.Resize(ref characterModel.baseRendererInfos, rendererInfos.Length + 1);
                characterModel.baseRendererInfos[characterModel.baseRendererInfos.Length - 1] = rendererInfo;
            }

            registered = true;
            // UpdateMaterials applies the changed baseRendererInfos immediately.
            characterModel.UpdateMaterials();

            gameObject.SetActive(initialActiveState);
        }

        /// <summary>
        /// Walks up from the parent, checking each ancestor's name and then its whole subtree,
        /// inactive objects included. This object and its descendants are skipped. Closer ancestors
        /// are searched first, so a match near this object beats one farther up. Returns null for
        /// an empty name or once the root is passed without a match.
        /// </summary>
        private Transform FindReference()
        {
            if (string.IsNullOrEmpty(referenceObjectName))
            {
                return null;
            }

            Transform current = transform.parent;
            while (current)
            {
                if (current.name == referenceObjectName)
                {
                    return current;
                }

                foreach (var child in current.GetComponentsInChildren<Transform>(true))
                {
                    if (child == transform || child.IsChildOf(transform))
                    {
                        continue;
                    }
                    if (child.name == referenceObjectName)
                    {
                        return child;
                    }
                }

                current = current.parent;
            }

            return null;
        }
    }
}
