using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace LormeRio_Core
{
    /// <summary>
    /// Added to a skin prefab that brings its own bones. Once spawned on a model, it puts newBones,
    /// in order, right after the bone at afterPath in each listed skinned renderer that holds that
    /// bone. Paths are relative to the model root, the object holding the ModelSkinController.
    /// </summary>
    public class InsertBones : MonoBehaviour
    {
        public List<string> rendererPaths = new List<string>();
        public string afterPath;
        public List<Transform> newBones = new List<Transform>();

        private void Start()
        {
            // Start runs a frame after the spawn, so every prefab of the skin is in place by then.
            var skinController = GetComponentInParent<ModelSkinController>();
            if (!skinController)
            {
                return;
            }

            Transform root = skinController.transform;
            Transform afterBone = root.Find(afterPath);
            foreach (var rendererPath in rendererPaths)
            {
                var renderer = root.Find(rendererPath)?.GetComponent<SkinnedMeshRenderer>();
                if (!renderer)
                {
                    continue;
                }

                // A renderer that does not hold the bone keeps its bones as they are.
                var bones = renderer.bones.ToList();
                int index = bones.IndexOf(afterBone);
                if (index < 0)
                {
                    continue;
                }

                bones.InsertRange(index + 1, newBones);
                renderer.bones = bones.ToArray();
            }
        }
    }
}
