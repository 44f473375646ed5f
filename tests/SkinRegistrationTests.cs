/*
 * Checks that each pack plugin registers one new skin on its vanilla body, filled from its asset
 * bundle. Names, renderers, materials, mesh replacements and object activations are compared as
 * joined name strings. One test reads materials straight from the bundles to confirm their shader
 * and property values once the pack has started. The last test breaks the game content between
 * loading it and releasing the body catalog. It checks that each builder logs the problem and
 * leaves that body's skins as they were instead of adding a partial skin.
 */
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

namespace LormeRio.Tests
{
    public class SkinRegistrationTests
    {
        /// <summary>
        /// Shared precondition for every body: exactly the default skin plus the new one, with the
        /// default as the new skin's only base skin and an icon set. Returns the new skin.
        /// </summary>
        private static SkinDef NewSkin(string body)
        {
            var skins = Pack.Skins(Pack.Body(body));
            Assert.Equal(2, skins.Length);
            Assert.Same(skins[0], skins[1].baseSkins.Single());
            Assert.NotNull(skins[1].icon);
            return skins[1];
        }

        [Fact]
        public void AshenRatIsAddedToCrocoBody()
        {
            using (new Pack())
            {
                var skin = NewSkin("CrocoBody");
                Assert.Equal("Ashen Rat", Language.GetString(skin.nameToken));
                Assert.Same(Pack.Model(Pack.Body("CrocoBody")), skin.rootObject);
                var info = skin.skinDefParams.rendererInfos.Single();
                // A tuple compares the renderer name and the material name in one assertion.
                Assert.Equal(("CrocoMesh", "AcridNeoPureBlackMat"), (info.renderer.name, info.defaultMaterial.name));
                Assert.Equal("CrocoBodyMesh", skin.skinDefParams.meshReplacements.Single().mesh.name);
                // Activations are compared in list order, so reordering them in the skin changes
                // this string.
                Assert.Equal("CrocoSpineMesh base hip", string.Join(" ", skin.skinDefParams.gameObjectActivations.Select(a => a.gameObject.name)));
                // The material ends up on the game's HGStandard shader.
                Assert.Equal("HGStandard", info.defaultMaterial.shader.name);
            }
        }

        [Fact]
        public void AstroDeusIsAddedToMageBodyAndItsLobbyModel()
        {
            using (new Pack())
            {
                var skin = NewSkin("MageBody");
                Assert.Equal("Astro Deus", Language.GetString(skin.nameToken));
                // Nine activations in game, while the lobby skin below lists five; the two skins
                // are checked separately.
                Assert.Equal(9, skin.skinDefParams.gameObjectActivations.Length);
                Assert.Equal("MageNeoCrystal", skin.skinDefParams.meshReplacements.Single().mesh.name);

                // The lobby skin lives on the survivor's display prefab, a separate model from the
                // body prefab.
                var display = ContentManager.survivorDefs.Single(s => s.bodyPrefab == Pack.Body("MageBody")).displayPrefab;
                var lobby = Pack.Skins(display).Last();
                Assert.Equal(2, Pack.Skins(display).Length);
                Assert.Equal("Astro Deus", Language.GetString(lobby.nameToken));
                Assert.Same(Pack.Model(display), lobby.rootObject);
                // The lobby skin's five activations hide the cape and touch armature parts, with
                // no jet or fire entries.
                Assert.Equal("MageCapeMesh MageArmature pelvis chest head", string.Join(" ", lobby.skinDefParams.gameObjectActivations.Select(a => a.gameObject.name)));
            }
        }

        [Fact]
        public void NullPointerIsAddedToMercBody()
        {
            using (new Pack())
            {
                var skin = NewSkin("MercBody");
                Assert.Equal("Null Pointer", Language.GetString(skin.nameToken));
                Assert.Equal(("MercMesh", "MercNeoMat"), (skin.skinDefParams.rendererInfos.Single().renderer.name, skin.skinDefParams.rendererInfos.Single().defaultMaterial.name));
                // Activations that spawn prefabs print the prefab's name. The fourth has no prefab
                // and prints empty, hence the double space.
                Assert.Equal("MercBaseAddon MercHeadPrefab MercSwordsPrefab  MercHeadParticles MercSwordParticles", string.Join(" ", skin.skinDefParams.gameObjectActivations.Select(a => a.prefab ? a.prefab.name : "")));
            }
        }

        [Fact]
        public void CasualIsAddedToHuntressBody()
        {
            using (new Pack())
            {
                var skin = NewSkin("HuntressBody");
                Assert.Equal("Casual", Language.GetString(skin.nameToken));
                // Quad 1 is listed with its own material, HuntNeoCrowbar, while body and bow share
                // HuntNeo2Mat.
                Assert.Equal("HuntressMesh:HuntNeo2Mat BowMesh:HuntNeo2Mat Quad 1:HuntNeoCrowbar", string.Join(" ", skin.skinDefParams.rendererInfos.Select(r => r.renderer.name + ":" + r.defaultMaterial.name)));
                Assert.Equal("HuntNeo_Body HuntNeo_Bow HuntNeo_Crowbar", string.Join(" ", skin.skinDefParams.meshReplacements.Select(m => m.mesh.name)));
            }
        }

        [Fact]
        public void MaterialsGetTheGameShadersAndTheirReferenceCopies()
        {
            using (new Pack())
            {
                var arti = GardeNex.GardeNexPlugin.assetBundle;
                var crystal = arti.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/TorriRelArti2Crystal.mat");
                // After the pack starts, the crystal has the HGStandard shader, _EmPower 1.2 and
                // _EMISSION as its only keyword.
                Assert.Equal(("HGStandard", 1.2f, "_EMISSION"), (crystal.shader.name, crystal.GetFloat("_EmPower"), crystal.shaderKeywords.Single()));
                Assert.Equal(Color.white, crystal.GetColor("_Color"));
                var flame = arti.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/TorriRelArti2JetFlame.mat");
                // The flame material's render queue stays at 3000, and its remap texture is
                // checked by name.
                Assert.Equal(("HGCloudRemap", 3000, "texRampCamuflage", 0.8232449f), (flame.shader.name, flame.renderQueue, flame.GetTexture("_RemapTex").name, flame.GetFloat("_AlphaBoost")));
                Assert.Equal("HGOpaqueCloudRemap", arti.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/TorriRelArti2StarCloth.mat").shader.name);

                var merc = LormeRio_Merc.LormeRio_MercPlugin.assetBundle;
                var wire = merc.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/MercNeoWireframeMat.mat");
                var head = merc.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/MercNeoWireframeHeadMat.mat");
                var pixel = merc.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/MercNeoGllitchPixelMat.mat");
                // The body wireframe has no main texture, while the head variant below uses
                // texSolusGrid.
                Assert.Null(wire.GetTexture("_MainTex"));
                Assert.Equal((1.26f, 3f, 30f), (wire.GetFloat("_GradientWidth"), wire.GetFloat("_GradientSmoothness"), wire.GetFloat("_EmBoost")));
                Assert.Equal(("texSolusGrid", 3.45f, 0.5f), (head.GetTexture("_MainTex").name, head.GetFloat("_GradientWidth"), head.GetFloat("_GradientSmoothness")));
                // Colours are compared as floats, so the channel value 5 out of 255 is written as
                // a fraction.
                Assert.Equal(new Color(5f / 255f, 5f / 255f, 5f / 255f, 1f), head.GetColor("_Color"));
                Assert.Equal(("HGCloudRemap", "PixelParticleDistort", 3100), (pixel.shader.name, pixel.GetTexture("_MainTex").name, pixel.renderQueue));
                Assert.Equal("HGDistortion", merc.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoMerc/MercNeoGlitchDistortionMat.mat").shader.name);

                var crowbar = ZalviRex.ZalviRexPlugin.assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoHuntress/HuntNeoCrowbar.mat");
                Assert.Equal(("texHuntressArrowBigMask", 4f, 5f), (crowbar.GetTexture("_MainTex").name, crowbar.GetFloat("_Boost"), crowbar.GetFloat("_AlphaBoost")));
                // Main texture scale (1, 2) and offset (0.5, -1), checked component by component.
                Assert.Equal((1f, 2f, 0.5f, -1f), (crowbar.GetTextureScale("_MainTex").x, crowbar.GetTextureScale("_MainTex").y, crowbar.GetTextureOffset("_MainTex").x, crowbar.GetTextureOffset("_MainTex").y));
            }
        }

        [Fact]
        public void BuildersLogWhatIsMissingInsteadOfAddingTheSkin()
        {
            using (var pack = new Pack(loadContent: false))
            {
                // The plugins wait on the catalog that was current when they started; the game
                // content is loaded first and changed before that catalog becomes ready.
                var pending = BodyCatalog.availability;
                // The fresh availability replaces the one the plugins are waiting on, so loading
                // content here does not release them yet.
                BodyCatalog.availability = new ResourceAvailability();
                GameContent.Load();
                // Each of the three edits breaks one builder: a renamed body, a missing renderer
                // and no base skin to build on.
                Pack.Body("CrocoBody").name = "GoneBody";
                Object.Destroy(Pack.Model(Pack.Body("MageBody")).transform.Find("JetsL").gameObject);
                Pack.Model(Pack.Body("MercBody")).GetComponent<ModelSkinController>().skins = new SkinDef[0];
                // Only now do the waiting builders run, and they run against the broken content.
                pending.MakeAvailable();

                Assert.Contains("Warning LormeRio_Acrid: Failed to add \"TorriRelAcridSkinDef\" skin because \"CrocoBody\" doesn't exist", pack.Log);
                Assert.Contains("Warning GardeNex: Field causing issue: Game Object Activations, element: 0", pack.Log);
                Assert.Contains("Warning GardeNex: There is no renderer with the name \"JetsL\"", pack.Log);
                Assert.Contains("Warning LormeRio_Merc: Field causing issue: Base Skins, element: 0", pack.Log);
                // Mage and Merc keep the skins they had before the builders ran: one and none.
                Assert.Single(Pack.Skins(Pack.Body("MageBody")));
                Assert.Empty(Pack.Skins(Pack.Body("MercBody")));
                // The lobby skin is added on its own even though the in-game one failed.
                Assert.Equal(2, Pack.Skins(ContentManager.survivorDefs.Single().displayPrefab).Length);
            }
        }
    }
}
