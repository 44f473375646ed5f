using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace LormeRio_Core
{
    /// <summary>
    /// Added to a skin prefab with dynamic bones. Once spawned on a model, the DynamicBoneColliders
    /// found at each path under the model root are added to every DynamicBone in this prefab.
    /// </summary>
    public class AddDynamicColliders : MonoBehaviour
    {
        public List<string> paths = new List<string>();

        private void Start()
        {
            // Start runs a frame after the spawn, so colliders spawned by the same skin exist.
            var skinController = GetComponentInParent<ModelSkinController>();
            if (!skinController)
            {
                return;
            }

            var dynamicBones = GetComponentsInChildren<DynamicBone>(true);
            foreach (var path in paths)
            {
                var target = skinController.transform.Find(path);
                if (!target)
                {
                    continue;
                }

                foreach (var collider in target.GetComponents<DynamicBoneCollider>())
                {
                    foreach (var dynamicBone in dynamicBones)
                    {
                        if (!dynamicBone.m_Colliders.Contains(collider))
                        {
                            dynamicBone.m_Colliders.Add(collider);
                        }
                    }
                }
            }
        }
    }
}
