/*
 * Steps the skin effects through Frame.Run and checks what they leave on materials, meshes and
 * objects: the Acrid bile glow overlay, the Artificer crystal colour, and the Merc head mesh swaps
 * and particles. Each test starts a Pack, optionally with setting overrides, spawns a body,
 * triggers skills and alternates Frame.Run with asserts. The expected values therefore depend on
 * how many steps lie between the asserts.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace LormeRio.Tests
{
    public class EffectsTests
    {
        /// <summary>
        /// Builds one override for the Pack; the key joins config section and key with '|', and
        /// callers may add more entries to the returned dictionary.
        /// </summary>
        private static Dictionary<string, string> Setting(string sectionAndKey, string value) => new Dictionary<string, string> { { sectionAndKey, value } };

        /// <summary>
        /// Green and white are the _Heat2offset and _Heat3offset floats of the overlay material.
        /// Single throws unless the model has exactly one temporary overlay, so every read also
        /// checks that.
        /// </summary>
        private static (float Green, float White) Glow(GameObject acrid)
        {
            var material = Pack.Model(acrid).GetComponent<CharacterModel>().temporaryOverlays.Single().materialInstance;
            return (material.GetFloat("_Heat2offset"), material.GetFloat("_Heat3offset"));
        }

        private static Color Crystal(GameObject mage) => Pack.Part(mage, "MageMesh").GetComponent<Renderer>().sharedMaterial.GetColor("_Color");

        /// <summary>
        /// Adds a new GenericSkill whose SkillDef has only its name token set, then reports it to
        /// the body as activated.
        /// </summary>
        private static void UseSkill(GameObject body, string token)
        {
            var skill = body.AddComponent<GenericSkill>();
            skill.skillDef = ScriptableObject.CreateInstance<SkillDef>();
            skill.skillDef.skillNameToken = token;
            body.GetComponent<CharacterBody>().OnSkillActivated(skill);
        }

        [Fact]
        public void BileGlowRisesHoldsInTheAirAndFallsBack()
        {
            using (new Pack(Setting("Acrid_AshenOne|Poison Color", "0000FFFF")))
            {
                var acrid = Pack.Spawn(Pack.Body("CrocoBody"));
                // The Poison Color override is already on the overlay's _Heat2Color at spawn; the
                // resting offsets are green -1 and white 0.16.
                Assert.Equal(new Color(0f, 0f, 1f, 1f), Pack.Model(acrid).GetComponent<CharacterModel>().temporaryOverlays.Single().materialInstance.GetColor("_Heat2Color"));
                Assert.Equal((-1f, 0.16f), Glow(acrid));

                // A separate Artificer, made with Instantiate rather than Spawn, uses a fire
                // skill; the Acrid's glow must not move.
                UseSkill(Object.Instantiate(Pack.Body("MageBody")), "MAGE_PRIMARY_FIRE_NAME");
                Frame.Run(10);
                Assert.Equal((-1f, 0.16f), Glow(acrid));

                // Acrid skill while airborne: four steps in, green is on its way up. Four steps
                // later it sits at 0.25 with white at 0.56, and it stays there while the Acrid
                // remains in the air.
                Pack.UseSkill(acrid, "CROCO_PRIMARY_NAME");
                acrid.GetComponent<CharacterMotor>().isGrounded = false;
                Frame.Run(4);
                Assert.InRange(Glow(acrid).Green, -0.9f, 0.2f);
                Frame.Run(4);
                Assert.Equal(0.25f, Glow(acrid).Green, 3);
                Assert.Equal(0.56f, Glow(acrid).White, 3);
                Frame.Run(200);
                Assert.Equal(0.25f, Glow(acrid).Green, 3);

                // Landing starts the hold: green is still 0.25 after 70 steps, and 35 steps later
                // both offsets are back at rest.
                acrid.GetComponent<CharacterMotor>().isGrounded = true;
                Frame.Run(70);
                Assert.Equal(0.25f, Glow(acrid).Green, 3);
                Frame.Run(35);
                Assert.Equal(-1f, Glow(acrid).Green, 3);
                Assert.Equal(0.16f, Glow(acrid).White, 3);
            }
        }

        [Fact]
        public void NoBileGlowWithBileRadiationOff()
        {
            using (new Pack(Setting("Acrid_AshenOne|Bile Radiation", "false")))
            {
                var acrid = Pack.Spawn(Pack.Body("CrocoBody"));
                // With Bile Radiation off, even the special skill adds no overlay.
                Pack.UseSkill(acrid, "CROCO_SPECIAL_NAME");
                Frame.Run(10);
                Assert.Empty(Pack.Model(acrid).GetComponent<CharacterModel>().temporaryOverlays);
            }
        }

        [Fact]
        public void CrystalTakesTheFirstMatchingElementColourThenEasesBack()
        {
            using (new Pack())
            {
                var mage = Pack.Spawn(Pack.Body("MageBody"));
                var fire = LormeRio_Core.CorePlugin.Artificer_AstroDeus_FireColorCrystal.Value;
                Assert.Equal(Color.white, Crystal(mage));

                // A token that contains no element keyword leaves the crystal white.
                UseSkill(mage, "MAGE_PLAIN_NAME");
                Frame.Run(10);
                Assert.Equal(Color.white, Crystal(mage));

                // "_ICE" also matches, but Fire comes first in the rules.
                UseSkill(mage, "MAGE_ICE_FIRE_NAME");
                Frame.Run(8);
                // Red and green are checked 8 steps after the skill and blue 60 steps later; 40
                // more steps bring the crystal back to white.
                Assert.Equal(fire.r, Crystal(mage).r, 3);
                Assert.Equal(fire.g, Crystal(mage).g, 3);
                Frame.Run(60);
                Assert.Equal(fire.b, Crystal(mage).b, 3);
                Frame.Run(40);
                Assert.Equal(Color.white, Crystal(mage));
            }
        }

        [Fact]
        public void CrystalKeepsItsColourWithTheSwapperOff()
        {
            using (new Pack(Setting("Artificer_AstroDeus|Skill Color Swapper", "false")))
            {
                var mage = Pack.Spawn(Pack.Body("MageBody"));
                Pack.UseSkill(mage, "MAGE_PRIMARY_FIRE_NAME");
                Frame.Run(10);
                Assert.Equal(Color.white, Crystal(mage));
                // The bundle's own material stays on the renderer: nothing was copied.
                Assert.Same(GardeNex.GardeNexPlugin.assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/LormeRio/NeoArti2/TorriRelArti2Crystal.mat"), Pack.Part(mage, "MageMesh").GetComponent<Renderer>().sharedMaterial);
            }
        }

        [Fact]
        public void MercHeadSwapsMeshesWithoutQuickRepeatsAndShowsItsParticles()
        {
            using (new Pack())
            {
                var merc = Pack.Spawn(Pack.Body("MercBody"));
                var head = Pack.Part(merc, "MercArmature/ROOT/MercHeadPrefab/MercHeadMesh").GetComponent<SkinnedMeshRenderer>();
                // 31 meshes are sampled 150 steps apart, starting with the mesh at spawn.
                var picks = new List<Mesh> { head.sharedMesh };
                for (int i = 0; i < 30; i++)
                {
                    Frame.Run(150);
                    picks.Add(head.sharedMesh);
                }
                // Each pick must differ from the two before it, so the head has to rotate through
                // at least three distinct meshes.
                for (int i = 1; i < picks.Count; i++)
                {
                    Assert.NotSame(picks[i - 1], picks[i]);
                    if (i > 1) Assert.NotSame(picks[i - 2], picks[i]);
                }
                Assert.True(Pack.Part(merc, "MercArmature/ROOT/base/stomach/chest/neck/head/MercHeadParticles").gameObject.activeSelf);
            }
        }

        [Fact]
        public void MercHeadAndParticlesStayStillWhenTurnedOff()
        {
            var settings = Setting("Merc_NullPointer|MeshSwapper", "false");
            settings["Merc_NullPointer|Glitch Particles"] = "false";
            using (new Pack(settings))
            {
                var merc = Pack.Spawn(Pack.Body("MercBody"));
                var head = Pack.Part(merc, "MercArmature/ROOT/MercHeadPrefab/MercHeadMesh").GetComponent<SkinnedMeshRenderer>();
                // With both settings off, the head keeps its first mesh, MercHeadGlitchA, through
                // 400 steps, and both particle objects stay inactive.
                Frame.Run(400);
                Assert.Equal("MercHeadGlitchA", head.sharedMesh.name);
                Assert.False(Pack.Part(merc, "MercArmature/ROOT/base/stomach/chest/neck/head/MercHeadParticles").gameObject.activeSelf);
                Assert.False(Pack.Part(merc, "MercArmature/ROOT/base/stomach/chest/SwingCenter/SwordBase/SwordLength.1/MercSwordParticles").gameObject.activeSelf);
            }
        }
    }
}
