/*
 * Rebuilds two bundle materials from the game's own Addressable materials once Start has loaded
 * the bundle; the other three stage methods do nothing. AfterStart wraps each material in its own
 * try, so a failure in the Crystal step (logged as entry 0) does not skip the JetFlame step (entry
 * 1). Each step copies shader, properties, keywords and render queue from a reference material,
 * then overrides a few properties.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using MonoMod.RuntimeDetour;
using LormeRio_Core;


namespace GardeNex
{
    public partial class GardeNexPlugin
    {
        public class MaterialDuplicatorExtension
        {
            internal void BeforeStart()
            {
                // no-op
            }

            internal void AfterStart()
            {
                try { TorriRelArti2Crystal(); } catch (Exception exception) { GardeNexPlugin.InstanceLogger?.LogWarning($"MaterialDuplicator entry 0 failed: {exception}"); }
                try { TorriRelArti2JetFlame(); } catch (Exception exception) { GardeNexPlugin.InstanceLogger?.LogWarning($"MaterialDuplicator entry 1 failed: {exception}"); }
            }

            internal void BeforeBodyCatalogInit()
            {
                // no-op
            }

            internal void AfterBodyCatalogInit()
            {
                // no-op
            }

            private void TorriRelArti2Crystal()
            {
                var mat = GardeNexPlugin.assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/TorriRelArti2Crystal.mat");
                // A missing bundle material or reference material ends the step with a warning and
                // leaves the material as it was.
                if (mat == null)
                {
                    GardeNexPlugin.InstanceLogger?.LogWarning("MaterialDuplicator: material not found in bundle: Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/TorriRelArti2Crystal.mat");
                    return;
                }
                var refMat = MaterialDuplicator_LoadAddressable<Material>("RoR2/Base/Mage/matMageIce.mat");
                if (refMat == null)
                {
                    GardeNexPlugin.InstanceLogger?.LogWarning("MaterialDuplicator: reference material missing, skipping TorriRelArti2Crystal");
                    return;
                }
                // The shader is set before CopyPropertiesFromMaterial so the copied values land on
                // the reference shader's properties. Keywords and render queue are then copied
                // explicitly.
                mat.shader = refMat.shader;
                mat.CopyPropertiesFromMaterial(refMat);
                mat.shaderKeywords = refMat.shaderKeywords;
                mat.renderQueue = refMat.renderQueue;
                // Runs after the copy, so it replaces the reference's _Color with opaque white.
                mat.SetColor("_Color", new Color(1f, 1f, 1f, 1f));
            }

            private void TorriRelArti2JetFlame()
            {
                var mat = GardeNexPlugin.assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/TorriRelArti2JetFlame.mat");
                if (mat == null)
                {
                    GardeNexPlugin.InstanceLogger?.LogWarning("MaterialDuplicator: material not found in bundle: Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/TorriRelArti2JetFlame.mat");
                    return;
                }
                var refMat = MaterialDuplicator_LoadAddressable<Material>("RoR2/Base/Common/VFX/mageMageFireStarburst.mat");
                if (refMat == null)
                {
                    GardeNexPlugin.InstanceLogger?.LogWarning("MaterialDuplicator: reference material missing, skipping TorriRelArti2JetFlame");
                    return;
                }
                mat.shader = refMat.shader;
                mat.CopyPropertiesFromMaterial(refMat);
                mat.shaderKeywords = refMat.shaderKeywords;
                mat.renderQueue = refMat.renderQueue;
                var texRemap = GardeNexPlugin.assetBundle.LoadAsset<Texture>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/texRampCamuflage.png");
                // A missing texture only logs a warning. In that case _RemapTex keeps the value
                // copied from the reference material.
                if (texRemap == null)
                {
                    GardeNexPlugin.InstanceLogger?.LogWarning("MaterialDuplicator: texture for _RemapTex could not be loaded.");
                }
                else
                {
                    mat.SetTexture("_RemapTex", texRemap);
                }
                // Applied whether or not the remap texture loaded.
                mat.SetFloat("_AlphaBoost", 0.8232449f);
            }

            /// <summary>
            /// Loads synchronously. Any exception is logged with just its message and turned into
            /// null, which the callers treat as a missing reference material.
            /// </summary>
            private static T MaterialDuplicator_LoadAddressable<T>(string key) where T : UnityEngine.Object
            {
                try
                {
                    var handle = Addressables.LoadAssetAsync<T>(key);
                    return handle.WaitForCompletion();
                }
                catch (System.Exception exception)
                {
                    GardeNexPlugin.InstanceLogger?.LogWarning($"MaterialDuplicator: could not load addressable '{key}': {exception.Message}");
                    return null;
                }
            }
        }
    }
}
