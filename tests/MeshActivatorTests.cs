/*
 * Checks MeshActivator, which an addon renderer carries to join a character model. The helpers
 * build a model with a child "Body" renderer and attach addon objects beside it. The tests then
 * read back the model's CharacterModel.baseRendererInfos, the addon's material and its bones. Each
 * Attach configures the activator before the addon is parented and before three frames run, so
 * every assertion sees the state after those frames.
 */
using System;
using System.Linq;
using LormeRio_Acrid;
using RoR2;
using UnityEngine;
using Xunit;

namespace LormeRio.Tests
{
    public class MeshActivatorTests
    {
        /// <summary>
        /// Body's only bone is the model root, so an addon that takes Body's bones can be
        /// recognised by holding that same array.
        /// </summary>
        private static GameObject Model(bool withCharacterModel)
        {
            var model = new GameObject("model");
            if (withCharacterModel) model.AddComponent<CharacterModel>();
            var body = new GameObject("Body");
            body.transform.SetParent(model.transform);
            body.AddComponent<SkinnedMeshRenderer>().bones = new[] { model.transform };
            return model;
        }

        private static SkinnedMeshRenderer Attach(GameObject model, Action<MeshActivator> setup)
        {
            var addon = new GameObject("Addon");
            var renderer = addon.AddComponent<SkinnedMeshRenderer>();
            // Named "own" so the tests can tell the renderer's own material from one the activator
            // supplies.
            renderer.sharedMaterial = new Material((Shader)null) { name = "own" };
            var activator = addon.AddComponent<MeshActivator>();
            activator.referenceObjectName = "Body";
            setup(activator);
            // Parenting and the frame run both come after setup, so the configured values are in
            // place before the three frames run.
            addon.transform.SetParent(model.transform);
            Frame.Run(3);
            return renderer;
        }

        [Fact]
        public void WithoutReferenceOrCharacterModelNothingIsRegistered()
        {
            using (var pack = new Pack(loadContent: false))
            {
                var model = Model(true);
                Attach(model, a => a.referenceObjectName = "Nowhere");
                Assert.Contains(pack.Log, l => l.Contains("'Nowhere' not found"));
                // A reference name that matches nothing leaves the list empty even though a
                // CharacterModel is present.
                Assert.Empty(model.GetComponent<CharacterModel>().baseRendererInfos);

                var bare = Attach(Model(false), a => { });
                Assert.Contains(pack.Log, l => l.Contains("no CharacterModel found above 'Body'"));
                // With no CharacterModel above it, the addon's bones are not filled in from Body.
                Assert.Empty(bare.bones);
            }
        }

        [Fact]
        public void MaterialComesFromTheInfoThenTheAddressablePathThenTheRenderer()
        {
            using (new Pack(loadContent: false))
            {
                var model = Model(true);
                var characterModel = model.GetComponent<CharacterModel>();
                var given = new Material((Shader)null) { name = "given" };
                var fromInfo = Attach(model, a => a.customRendererInfo.material = given);
                var fromAddress = Attach(model, a => a.customRendererInfo.addressableMaterialPath = "RoR2/Base/Mage/matMageIce.mat");
                var fromRenderer = Attach(model, a => a.customRendererInfo.addressableMaterialPath = "RoR2/Nowhere.mat");

                // Entries follow attach order. The third path does not resolve, so its entry falls
                // back to the renderer's own material "own" instead of failing.
                Assert.Equal("given matMageIce own", string.Join(" ", characterModel.baseRendererInfos.Select(r => r.defaultMaterial.name)));
                Assert.Same(given, fromInfo.sharedMaterial);
                Assert.Equal("matMageIce", fromAddress.sharedMaterial.name);
                // The addon gets Body's bones array itself, not an equal copy, since Assert.Same
                // compares references.
                Assert.Same(model.transform.Find("Body").GetComponent<SkinnedMeshRenderer>().bones, fromRenderer.bones);

                // A renderer already listed keeps its place and gets the new info.
                var listed = new GameObject("Listed");
                // Kept inactive while it is set up and parented, so the activator only runs once
                // the list already names this renderer.
                listed.SetActive(false);
                var renderer = listed.AddComponent<SkinnedMeshRenderer>();
                listed.AddComponent<MeshActivator>().referenceObjectName = "Body";
                characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer } };
                listed.transform.SetParent(model.transform);
                listed.SetActive(true);
                Frame.Run(3);
                Assert.Same(renderer, characterModel.baseRendererInfos.Single().renderer);
                // There is one entry, not two: the existing entry is updated in place, here with
                // shadow casting turned on.
                Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.On, characterModel.baseRendererInfos.Single().defaultShadowCastingMode);
            }
        }
    }
}
