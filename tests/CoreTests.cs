/*
 * Exercises the core plugin from outside, through the BepInEx chainloader, the config file it
 * writes, the options-menu registry and the Artificer element rules. Each test works inside a
 * using block on a Pack built without content. It reads the Pack's config folder and log lines,
 * and calls Start again so that values edited on disk are read back through the static entries the
 * plugin exposes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using LormeRio_Core;
using RiskOfOptions;
using RiskOfOptions.Options;
using UnityEngine;
using Xunit;

namespace LormeRio.Tests
{
    public class CoreTests
    {
        [Fact]
        public void LoaderStartsCoreBeforeItsDependentsAndSkipsAPluginWithoutIt()
        {
            using (var pack = new Pack(loadContent: false))
            {
                // Plugin GUIDs in load order; of the five, the core GUID must come first.
                var order = Chainloader.Plugins.Select(p => p.Info.GUID).ToList();
                Assert.Equal(5, order.Count);
                Assert.Equal("com.BraneLor.LormeRio_Core", order[0]);

                // A second start from a folder that holds only the Acrid DLL: without the core it
                // depends on, nothing loads, and one error line must name both the DLL and the
                // core GUID it needs.
                var folder = Path.Combine(pack.ConfigFolder, "plugins");
                Directory.CreateDirectory(folder);
                File.Copy(Path.Combine(AppContext.BaseDirectory, "LormeRio_Acrid.dll"), Path.Combine(folder, "LormeRio_Acrid.dll"));
                pack.Start(loadContent: false, pluginFolder: folder);

                Assert.Empty(Chainloader.Plugins);
                Assert.Contains(pack.Log, l => l.StartsWith("Error BepInEx") && l.Contains("LormeRio_Acrid") && l.Contains("com.BraneLor.LormeRio_Core"));
            }
        }

        [Fact]
        public void SettingsAreBoundWithDefaultsAndSavedValuesWinOnTheNextStart()
        {
            using (var pack = new Pack(loadContent: false))
            {
                var file = Path.Combine(pack.ConfigFolder, "com.BraneLor.LormeRio_Core.cfg");
                var text = File.ReadAllText(file);
                Assert.Contains("[Artificer_AstroDeus]", text);
                Assert.Contains("Skill Color Swapper = true", text);
                Assert.Contains("Fire Token = _FIRE,_MAGEFLAME", text);
                Assert.Contains("Poison Color = 42FF00FF", text);
                Assert.Contains("Poison Hold Duration = 1.5", text);
                Assert.Contains("Console Debug = false", text);
                // Setting lines are counted by their " = " separator. There must be 34, the same
                // count as the keys listed in the options-menu test.
                Assert.Equal(34, text.Split('\n').Count(l => l.Contains(" = ")));
                Assert.Equal(-1f, CorePlugin.Acrid_AshenOne_PoisonGradient_Min.Value);
                Assert.True(CorePlugin.Engi_AgentBungus_WungusEnabled.Value);

                // Each Replace needs the exact text of the default line; if a default changes, the
                // Replace does nothing and the matching assert after the restart fails. "soon" is
                // not a number, which tests the fallback checked below.
                File.WriteAllText(file, text
                    .Replace("Bile Radiation = true", "Bile Radiation = false")
                    .Replace("Open Wing Speed = 30", "Open Wing Speed = 12.5")
                    .Replace("Ice Token = _ICE,_MAGEICE", "Ice Token = _FROST")
                    .Replace("Poison Color = 42FF00FF", "Poison Color = 0000FFFF")
                    .Replace("Poison Hold Duration = 1.5", "Poison Hold Duration = soon"));
                // Starts again so that the entries are bound anew from the edited file.
                pack.Start(loadContent: false);

                Assert.False(CorePlugin.Acrid_AshenOne_Enabled.Value);
                Assert.Equal(12.5f, CorePlugin.Acolyte_MarkedCarapase_OpenWing.Value);
                Assert.Equal("_FROST", CorePlugin.Artificer_AstroDeus_IceToken.Value);
                // Colours are stored as RGBA hex, so 0000FFFF reads back as r 0, g 0, b 1, a 1.
                Assert.Equal(new Color(0f, 0f, 1f, 1f), CorePlugin.Acrid_AshenOne_PoisonColor.Value);
                // An unreadable value gives the default, which is written back.
                Assert.Equal(1.5f, CorePlugin.Acrid_AshenOne_PoisonHold_Duration.Value);
                Assert.Contains("Poison Hold Duration = 1.5", File.ReadAllText(file));
            }
        }

        [Fact]
        public void OptionsMenuListsEveryEntryInCodeOrderWithDescriptionAndIcon()
        {
            using (new Pack(loadContent: false))
            {
                var menu = ModSettingsManager.Mods["com.BraneLor.LormeRio_Core"];
                Assert.Equal("Skin Config options for LormeRio Skinpack", menu.Description);
                Assert.Equal(64f, menu.Icon.rect.width);
                Assert.Equal(64f, menu.Icon.rect.height);

                var keys = "Skill Color Swapper|Fire Token|Fire : Cloth|Fire : Crystal|Ice Token|Ice : Cloth|Ice : Crystal|Lightning Token|Lightning : Cloth|Lightning : Crystal|Earth Token|Earth : Cloth|Earth : Crystal|Water Token|Water : Cloth|Water : Crystal|Blood Token|Blood : Cloth|Blood : Crystal|Wing Animation|Open Wing Speed|Start Wing Flap Speed|Wungus Mode|Mushroom Particles|Bile Radiation|Poison Color|Poison Hold Duration|White Offset at Default|Poison Offset at Default|White Offset in Poison State|Poison Offset in Poison State|MeshSwapper|Glitch Particles|Console Debug";
                // Joining the keys in menu order checks count, names and order at once. Index 0 is
                // Skill Color Swapper and index 33 is Console Debug, and both are tied to their
                // entries by reference below.
                Assert.Equal(keys, string.Join("|", menu.Options.Select(o => o.Entry.Definition.Key)));
                Assert.Same(CorePlugin.Artificer_AstroDeus_Enabled, menu.Options[0].Entry);
                Assert.Same(CorePlugin.ConsoleDebug_Enabled, menu.Options[33].Entry);
                // By that order, index 2 is Fire : Cloth, 16 is Blood Token, 20 is Open Wing Speed
                // and 27 is White Offset at Default, so each of these lines ties one setting to
                // its option type.
                Assert.IsType<ColorOption>(menu.Options[2]);
                Assert.IsType<StringInputFieldOption>(menu.Options[16]);
                Assert.IsType<FloatFieldOption>(menu.Options[20]);
                var slider = Assert.IsType<StepSliderOption>(menu.Options[27]);
                Assert.Equal((-3f, 3f, 0.01f), (slider.Config.min, slider.Config.max, slider.Config.increment));
            }
        }

        [Fact]
        public void ElementRulesFollowTheTokenListsInElementOrder()
        {
            using (new Pack(loadContent: false))
            {
                var rules = CorePlugin.GetArtificerElementRules();
                // There is one rule per token, with elements in the order fire, ice, lightning,
                // earth, water, blood. So index 1 is fire's _MAGEFLAME, 7 is water's _WATER and 8
                // is blood's _MAGEBLOOD.
                Assert.Equal("_FIRE _MAGEFLAME _ICE _MAGEICE _LIGHTNING _ALT _ROCK _WATER _MAGEBLOOD", string.Join(" ", rules.Select(r => r.Keyword)));
                Assert.Equal(CorePlugin.Artificer_AstroDeus_FireColorCloth.Value, rules[1].Cloth);
                Assert.Equal(CorePlugin.Artificer_AstroDeus_FireColorCrystal.Value, rules[1].Crystal);
                Assert.Equal(CorePlugin.Artificer_AstroDeus_WaterColorCrystal.Value, rules[7].Crystal);
                Assert.Equal(CorePlugin.Artificer_AstroDeus_BloodColorCloth.Value, rules[8].Cloth);

                // Tokens are trimmed and empty pieces are dropped. Fire gives _EMBER and _ASH;
                // ice, lightning and earth give none; water's _ASH stays as a separate rule
                // despite the repeat; blood keeps its default. That makes four rules, with water's
                // at index 2.
                CorePlugin.Artificer_AstroDeus_FireToken.Value = " _EMBER , ,_ASH,,";
                CorePlugin.Artificer_AstroDeus_IceToken.Value = "   ";
                CorePlugin.Artificer_AstroDeus_ThunderToken.Value = "";
                CorePlugin.Artificer_AstroDeus_RockToken.Value = ",";
                CorePlugin.Artificer_AstroDeus_WaterToken.Value = "_ASH";
                rules = CorePlugin.GetArtificerElementRules();
                Assert.Equal("_EMBER _ASH _ASH _MAGEBLOOD", string.Join(" ", rules.Select(r => r.Keyword)));
                Assert.Equal(CorePlugin.Artificer_AstroDeus_WaterColorCloth.Value, rules[2].Cloth);
            }
        }
    }
}
