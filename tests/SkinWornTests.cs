/*
 * Spawns each body with its newest skin and checks what the worn model looks like after the frames
 * run. It covers swapped meshes and materials, hidden parts, addon objects placed under the
 * armature, and bone lists that addons extend or share. Two tests drive pack components directly
 * on hand-built objects: InsertBones splicing bones into renderers, and ClonePrefab storing an
 * inactive copy whose spawns keep the plain name. Bone and renderer lists are compared as
 * space-joined names.
 */
using System.Linq;
using LormeRio_Core;
using RoR2;
using UnityEngine;
using Xunit;

namespace LormeRio.Tests
{
    public class SkinWornTests
    {
        private static string Bones(Transform part) => string.Join(" ", part.GetComponent<SkinnedMeshRenderer>().bones.Select(b => b.name));
        /// <summary>
        /// Renderer names in CharacterModel order, which shows where added renderers joined the
        /// list.
        /// </summary>
        private static string Listed(GameObject instance) => string.Join(" ", Pack.Model(instance).GetComponent<CharacterModel>().baseRendererInfos.Select(r => r.renderer.name));

        [Fact]
        public void AshenRatIsWornWithItsAddonAndTail()
        {
            using (new Pack())
            {
                var acrid = Pack.Spawn(Pack.Body("CrocoBody"));
                var mesh = Pack.Part(acrid, "CrocoMesh").GetComponent<SkinnedMeshRenderer>();
                Assert.Equal(("CrocoBodyMesh", "AcridNeoPureBlackMat"), (mesh.sharedMesh.name, mesh.sharedMaterial.name));
                Assert.False(Pack.Part(acrid, "CrocoSpineMesh").gameObject.activeSelf);
                // The hidden spine mesh keeps its own short bone list.
                Assert.Equal("ROOT base", Bones(Pack.Part(acrid, "CrocoSpineMesh")));

                var toe = "ROOT base hip thigh.r calf.r foot.r heelToBall.r ballToToe.r toe3.r";
                // The first nine names are the leg chain, so TailAddon sits at index 9 and tail.1
                // at index 10, which the next line checks by reference.
                Assert.Equal(toe + " TailAddon tail.1 tail.2 tail.3 tail.4 tail.5 tail.6 tail.7", Bones(mesh.transform));
                Assert.Same(Pack.Part(acrid, "CrocoArmature/ROOT/base/hip/TailAddon/tail.1"), mesh.bones[10]);

                var addon = Pack.Part(acrid, "CrocoArmature/ROOT/base/CrocoNeoAddon").GetComponent<SkinnedMeshRenderer>();
                // The addon shares the body mesh's bone array, so it follows the same bones,
                // including the added tail.
                Assert.Same(mesh.bones, addon.bones);
                Assert.Equal("CrocoMesh CrocoSpineMesh CrocoNeoAddon", Listed(acrid));
                Assert.Equal("AcridNeoBoneMat", addon.sharedMaterial.name);
            }
        }

        [Fact]
        public void AstroDeusIsWornInGameAndInTheLobby()
        {
            using (new Pack())
            {
                var mage = Pack.Spawn(Pack.Body("MageBody"));
                var mesh = Pack.Part(mage, "MageMesh").GetComponent<SkinnedMeshRenderer>();
                Assert.Equal(("MageNeoCrystal", "TorriRelArti2Crystal"), (mesh.sharedMesh.name, mesh.sharedMaterial.name));
                foreach (var hidden in new[] { "JetsL", "JetsR", "MageCapeMesh", "Fire", "FireRing" })
                {
                    Assert.False(Pack.Part(mage, hidden).gameObject.activeSelf, hidden);
                }
                Assert.NotNull(Pack.Part(mage, "MageArmature/MageClothAdd"));
                var pelvis = Pack.Part(mage, "MageArmature/ROOT/base/pelvis/PelvisAddon");
                var cloak = Pack.Part(mage, "MageArmature/ROOT/base/stomach/chest/ChestCloakAddon");
                var bones = mesh.bones.Select(b => b.name).ToList();
                // Cloak bones are located by their offset from thumbIKTarget.r, the bone they
                // follow.
                var thumb = bones.IndexOf("thumbIKTarget.r");
                Assert.Equal("ChestCloakAddon cloak4.0 cloak4.1", string.Join(" ", bones.Skip(thumb + 1).Take(3)));
                // 41 bones run from ChestCloakAddon to cloak0.7 at offsets 1 to 41 after the
                // thumb. All of them lie inside the cloak, since IsChildOf is also true for the
                // cloak itself.
                Assert.Equal("cloak0.7", bones[thumb + 41]);
                Assert.True(mesh.bones.Skip(thumb + 1).Take(41).All(b => b.IsChildOf(cloak)));
                Assert.Equal("head HatBone hat.brim hat.brim.end clavicle.r", string.Join(" ", bones.Skip(bones.IndexOf("head")).Take(5)));
                // 57 bones in all: 41 cloak bones, 3 hat bones after head, and 13 more.
                Assert.Equal(13 + 41 + 3, bones.Count);
                // The cloak's dynamic bone collides only with the pelvis addon's collider.
                Assert.Same(pelvis.GetComponent<DynamicBoneCollider>(), cloak.GetComponent<DynamicBone>().m_Colliders.Single());

                var lobby = Pack.Spawn(RoR2.ContentManagement.ContentManager.survivorDefs.Single().displayPrefab);
                Assert.Equal("MageNeoCrystal", Pack.Part(lobby, "MageMesh").GetComponent<SkinnedMeshRenderer>().sharedMesh.name);
                Assert.False(Pack.Part(lobby, "MageCapeMesh").gameObject.activeSelf);
                // Unlike in game, jets and fire stay visible in the lobby, while the cape is still
                // hidden.
                Assert.True(Pack.Part(lobby, "JetsL").gameObject.activeSelf && Pack.Part(lobby, "Fire").gameObject.activeSelf);
                // The lobby mesh gets the same 57 bones as the in-game one.
                Assert.Equal(57, Pack.Part(lobby, "MageMesh").GetComponent<SkinnedMeshRenderer>().bones.Length);
                Assert.Single(Pack.Part(lobby, "MageArmature/ROOT/base/stomach/chest/ChestCloakAddon").GetComponent<DynamicBone>().m_Colliders);
            }
        }

        [Fact]
        public void NullPointerIsWornWithItsAddons()
        {
            using (new Pack())
            {
                var merc = Pack.Spawn(Pack.Body("MercBody"));
                var mesh = Pack.Part(merc, "MercMesh").GetComponent<SkinnedMeshRenderer>();
                Assert.Equal(("NeoMercBody", "MercNeoMat"), (mesh.sharedMesh.name, mesh.sharedMaterial.name));
                Assert.False(Pack.Part(merc, "MercSwordMesh").gameObject.activeSelf);
                foreach (var spawned in new[] { "MercArmature/MercBaseAddon", "MercArmature/ROOT/MercHeadPrefab", "MercArmature/ROOT/base/MercSwordsPrefab",
                    "MercArmature/ROOT/base/stomach/chest/neck/head/MercHeadParticles", "MercArmature/ROOT/base/stomach/chest/SwingCenter/SwordBase/SwordLength.1/MercSwordParticles" })
                {
                    Assert.NotNull(Pack.Part(merc, spawned));
                }
                // The head particles are spawned at a scale of 0.01.
                Assert.Equal(0.01f, Pack.Part(merc, "MercArmature/ROOT/base/stomach/chest/neck/head/MercHeadParticles").localScale.x);
            }
        }

        [Fact]
        public void CasualIsWornWithItsOutfitOnTheHuntressBones()
        {
            using (new Pack())
            {
                var huntress = Pack.Spawn(Pack.Body("HuntressBody"));
                Assert.Equal("HuntNeo_Body", Pack.Part(huntress, "HuntressMesh").GetComponent<SkinnedMeshRenderer>().sharedMesh.name);
                Assert.Equal("HuntNeo_Bow", Pack.Part(huntress, "BowMesh").GetComponent<SkinnedMeshRenderer>().sharedMesh.name);
                // Quad 1 is a plain mesh, so its replacement shows on the MeshFilter instead of a
                // skinned renderer.
                Assert.Equal("HuntNeo_Crowbar", Pack.Part(huntress, "Quad 1").GetComponent<MeshFilter>().sharedMesh.name);
                Assert.Equal("HuntNeoCrowbar", Pack.Part(huntress, "Quad 1").GetComponent<Renderer>().sharedMaterial.name);
                Assert.False(Pack.Part(huntress, "Quad 2").gameObject.activeSelf || Pack.Part(huntress, "HuntressScarfMesh").gameObject.activeSelf);
                Assert.NotNull(Pack.Part(huntress, "HuntressArmature/HuntNeo_Accesories"));
                var outfit = Pack.Part(huntress, "HuntressArmature/ROOT/HuntNeo_Outfit").GetComponent<SkinnedMeshRenderer>();
                // The outfit shares the body's bone array, as the Acrid addon does.
                Assert.Same(Pack.Part(huntress, "HuntressMesh").GetComponent<SkinnedMeshRenderer>().bones, outfit.bones);
                // The outfit is added at the end of the model's renderer list.
                Assert.EndsWith("HuntNeo_Outfit", Listed(huntress));
            }
        }

        [Fact]
        public void InsertBonesPutsTheNewBonesAfterTheirBoneOnlyWhereItIsHeld()
        {
            using (new Pack(loadContent: false))
            {
                // Minimal hierarchy: a holds b, and two renderers sit beside them, one holding a
                // and b, one holding only b.
                var model = new GameObject("model");
                model.AddComponent<ModelSkinController>();
                var a = new GameObject("a").transform;
                var b = new GameObject("b").transform;
                a.SetParent(model.transform);
                b.SetParent(a);
                var withBone = new GameObject("withBone");
                var without = new GameObject("without");
                withBone.transform.SetParent(model.transform);
                without.transform.SetParent(model.transform);
                withBone.AddComponent<SkinnedMeshRenderer>().bones = new[] { a, b };
                var untouched = without.AddComponent<SkinnedMeshRenderer>().bones = new[] { b };

                var addon = new GameObject("addon");
                // Inactive until fully configured and parented, so the component's lists are
                // complete before the object becomes active.
                addon.SetActive(false);
                var n1 = new GameObject("n1").transform;
                var n2 = new GameObject("n2").transform;
                n1.SetParent(addon.transform);
                n2.SetParent(addon.transform);
                var insert = addon.AddComponent<InsertBones>();
                // "missing" names no object, and the run must still finish.
                insert.rendererPaths.AddRange(new[] { "withBone", "without", "missing" });
                insert.afterPath = "a";
                insert.newBones.AddRange(new[] { n1, n2 });
                addon.transform.SetParent(a);
                addon.SetActive(true);
                Frame.Run();

                // n1 and n2 follow a in their given order, before b.
                Assert.Equal("a n1 n2 b", string.Join(" ", withBone.GetComponent<SkinnedMeshRenderer>().bones.Select(t => t.name)));
                // The renderer that never held a keeps its original array.
                Assert.Same(untouched, without.GetComponent<SkinnedMeshRenderer>().bones);
            }
        }

        [Fact]
        public void ClonedPrefabsStayDormantAndTheirSpawnsLoseTheCloneSuffix()
        {
            using (new Pack(loadContent: false))
            {
                var prefab = LormeRio_Acrid.LormeRio_AcridPlugin.assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoAcrid/TailAddon.prefab");
                // The stored clone keeps the prefab's name and is inactive in the hierarchy, so it
                // stays dormant while stored.
                var stored = prefab.ClonePrefab();
                Assert.Equal("TailAddon", stored.name);
                Assert.False(stored.activeInHierarchy);
                var parent = new GameObject("parent");
                var spawned = Object.Instantiate(stored, parent.transform);
                // Instantiate normally appends "(Clone)"; here the spawn carries the plain name,
                // and the stored copy is not renamed.
                Assert.Equal("TailAddon", spawned.name);
                Assert.Equal("TailAddon", stored.name);
            }
        }
    }
}
