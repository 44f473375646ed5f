/*
 * Registers this BepInEx plugin's configuration: each skin section binds its settings to the
 * plugin's config file and adds matching controls to the RiskOfOptions settings menu, and a misc
 * section adds a console-debug toggle. All entries are exposed as static properties so other code
 * can read the live values without holding a reference to the plugin. Awake must run before any of
 * them are read, since every property is null until its section method has bound it.
 * GetArtificerElementRules turns the Artificer element settings into a flat keyword-to-colors
 * table, and LoadEmbeddedSprite builds the settings-menu icon from an image packed into the
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using BepInEx;
using UnityEngine;
using System.IO;

namespace LormeRio_Core
{
    /// <summary>
    /// A soft dependency lets BepInEx load this plugin whether or not RiskOfOptions is installed,
    /// and orders it after RiskOfOptions when it is.
    /// </summary>
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin("com.BraneLor.LormeRio_Core", "LormeRio_Core", "1.0.0")]
    public class CorePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set once in Awake; reads before Awake runs see null.
        /// </summary>
        public static CorePlugin Instance { get; private set; }
        /// <summary>
        /// Bound in the "Misc." section with a default of false.
        /// </summary>
        public static ConfigEntry<bool> ConsoleDebug_Enabled { get; private set; }
        
        /// <summary>
        /// Unity calls Awake once when the plugin component is created, so every config entry is
        /// bound and every menu option registered a single time per game session.
        /// </summary>
        private void Awake()
        {
            // Assigned first so that anything reaching for the singleton during the section setup
            // below already finds it.
            Instance = this;

            // Each call binds one skin's section; the order of these calls sets the order in which
            // their options are added to the settings menu.
            Artificer_AstroDeus();
            Acolyte_MarkedCarapase();
            Engi_AgentBungus();
            Acrid_AshenOne();
            Merc_NullPointer();

            // BepInEx keys an entry by its section and key strings, so renaming "Misc." or
            // "Console Debug" would start a new entry at its default and leave the old saved value
            // orphaned in the config file; the same holds for every Bind in this class.
            ConsoleDebug_Enabled = Config.Bind(
                "Misc.",
                "Console Debug",
                false,
                "Toggles Debug Console Output during of Skin Usage"
            );
            
            ModSettingsManager.AddOption(new CheckBoxOption(ConsoleDebug_Enabled));
            ModSettingsManager.SetModDescription("Skin Config options for LormeRio Skinpack");
            // The resource name must match the assembly's manifest name exactly; if it does not,
            // LoadEmbeddedSprite logs an error and returns null, which is what gets passed here.
            ModSettingsManager.SetModIcon(LoadEmbeddedSprite("Assets.SkinMods.LormeRio_Config.sprite.LormeRio_icon.png"));
        }

        /*---------------------------------------------------------------------------Artificer_AstroDeus_Config---------------------------------------------------------------------------*/
        public static ConfigEntry<bool> Artificer_AstroDeus_Enabled { get; private set; }
        /// <summary>
        /// Each element has a token string plus cloth and crystal colors; GetArtificerElementRules
        /// reads these triples and only passes them to AddElement in matching groups, so adding an
        /// element means adding all three entries and one more AddElement call.
        /// </summary>
        public static ConfigEntry<string> Artificer_AstroDeus_FireToken { get; private set; }
        public static ConfigEntry<Color> Artificer_AstroDeus_FireColorCloth { get; private set; }
        public static ConfigEntry<Color> Artificer_AstroDeus_FireColorCrystal { get; private set; }
        public static ConfigEntry<string> Artificer_AstroDeus_IceToken { get; private set; }
        public static ConfigEntry<Color> Artificer_AstroDeus_IceColorCloth { get; private set; }
        public static ConfigEntry<Color> Artificer_AstroDeus_IceColorCrystal { get; private set; }
        public static ConfigEntry<string> Artificer_AstroDeus_ThunderToken { get; private set; }
        public static ConfigEntry<Color> Artificer_AstroDeus_ThunderColorCloth { get; private set; }
        public static ConfigEntry<Color> Artificer_AstroDeus_ThunderColorCrystal { get; private set; }
        public static ConfigEntry<string> Artificer_AstroDeus_RockToken { get; private set; }
        public static ConfigEntry<Color> Artificer_AstroDeus_RockColorCloth { get; private set; }
        public static ConfigEntry<Color> Artificer_AstroDeus_RockColorCrystal { get; private set; }
        public static ConfigEntry<string> Artificer_AstroDeus_BloodToken { get; private set; }
        public static ConfigEntry<Color> Artificer_AstroDeus_BloodColorCloth { get; private set; }
        public static ConfigEntry<Color> Artificer_AstroDeus_BloodColorCrystal { get; private set; }
        public static ConfigEntry<string> Artificer_AstroDeus_WaterToken { get; private set; }
        public static ConfigEntry<Color> Artificer_AstroDeus_WaterColorCloth { get; private set; }
        public static ConfigEntry<Color> Artificer_AstroDeus_WaterColorCrystal { get; private set; }
        /// <summary>
        /// Binds the Artificer_AstroDeus section: one on/off switch, then six element groups, each
        /// with a comma-separated token list shown as a text field and two color pickers.
        /// </summary>
        void Artificer_AstroDeus()
        {
            // Defaults to true; the switch is bound here but is not read anywhere in this class.
            Artificer_AstroDeus_Enabled = Config.Bind(
                "Artificer_AstroDeus",
                "Skill Color Swapper",
                true,
                "Toggles AstroDeus uses the Skill Element color swapper"
            );
            ModSettingsManager.AddOption(new CheckBoxOption(Artificer_AstroDeus_Enabled));

            // The default holds two tokens, so it yields two rules that share the fire colors;
            // users may add more, separated by commas.
            Artificer_AstroDeus_FireToken = Config.Bind(
                "Artificer_AstroDeus", "Fire Token", "_FIRE,_MAGEFLAME",
                "Element Indicator in SkillNameToken. its the widest Net for compat with modded stuff."
            );
            Artificer_AstroDeus_FireColorCloth = Config.Bind(
                "Artificer_AstroDeus", "Fire : Cloth",
                new Color(0.678f, 0.227f, 0.067f), "A color option."
            );
            Artificer_AstroDeus_FireColorCrystal = Config.Bind(
                "Artificer_AstroDeus", "Fire : Crystal",
                new Color(0.839f, 0.192f, 0.082f), "A color option."
            );
            ModSettingsManager.AddOption(new StringInputFieldOption(Artificer_AstroDeus_FireToken));
            ModSettingsManager.AddOption(new ColorOption(Artificer_AstroDeus_FireColorCloth));
            ModSettingsManager.AddOption(new ColorOption(Artificer_AstroDeus_FireColorCrystal));

            // Same layout as fire: two default tokens mapped to one cloth/crystal pair.
            Artificer_AstroDeus_IceToken = Config.Bind(
                "Artificer_AstroDeus", "Ice Token", "_ICE,_MAGEICE",
                "Element Indicator in SkillNameToken. its the widest Net for compat with modded stuff."
            );
            Artificer_AstroDeus_IceColorCloth = Config.Bind(
                "Artificer_AstroDeus", "Ice : Cloth",
                new Color(0.239f, 0.341f, 0.337f), "A color option."
            );
            Artificer_AstroDeus_IceColorCrystal = Config.Bind(
                "Artificer_AstroDeus", "Ice : Crystal",
                new Color(0.51f, 0.8f, 0.839f), "A color option."
            );
            ModSettingsManager.AddOption(new StringInputFieldOption(Artificer_AstroDeus_IceToken));
            ModSettingsManager.AddOption(new ColorOption(Artificer_AstroDeus_IceColorCloth));
            ModSettingsManager.AddOption(new ColorOption(Artificer_AstroDeus_IceColorCrystal));

            // The properties are named Thunder while the saved key reads "Lightning Token"; only
            // the key string matters to the config file.
            Artificer_AstroDeus_ThunderToken = Config.Bind(
                "Artificer_AstroDeus", "Lightning Token", "_LIGHTNING",
                "Element Indicator in SkillNameToken. its the widest Net for compat with modded stuff."
            );
            Artificer_AstroDeus_ThunderColorCloth = Config.Bind(
                "Artificer_AstroDeus", "Lightning : Cloth",
                new Color(0.173f, 0.200f, 0.298f), "A color option."
            );
            Artificer_AstroDeus_ThunderColorCrystal = Config.Bind(
                "Artificer_AstroDeus", "Lightning : Crystal",
                new Color(0.204f, 0.208f, 0.376f), "A color option."
            );
            ModSettingsManager.AddOption(new StringInputFieldOption(Artificer_AstroDeus_ThunderToken));
            ModSettingsManager.AddOption(new ColorOption(Artificer_AstroDeus_ThunderColorCloth));
            ModSettingsManager.AddOption(new ColorOption(Artificer_AstroDeus_ThunderColorCrystal));

            // Properties say Rock while the keys say Earth, for the same reason as Lightning
            // above.
            Artificer_AstroDeus_RockToken = Config.Bind(
                "Artificer_AstroDeus", "Earth Token", "_ALT,_ROCK",
                "Element Indicator in SkillNameToken. its the widest Net for compat with modded stuff."
            );
            Artificer_AstroDeus_RockColorCloth = Config.Bind(
                "Artificer_AstroDeus", "Earth : Cloth",
                new Color(0.424f, 0.278f, 0.200f), "A color option."
            );
            Artificer_AstroDeus_RockColorCrystal = Config.Bind(
                "Artificer_AstroDeus", "Earth : Crystal",
                new Color(0.62f, 0.329f, 0.169f), "A color option."
            );
            ModSettingsManager.AddOption(new StringInputFieldOption(Artificer_AstroDeus_RockToken));
            ModSettingsManager.AddOption(new ColorOption(Artificer_AstroDeus_RockColorCloth));
            ModSettingsManager.AddOption(new ColorOption(Artificer_AstroDeus_RockColorCrystal));

            // Water is bound before Blood, but GetArtificerElementRules still adds Water's rules
            // before Blood's, matching this order.
            Artificer_AstroDeus_WaterToken = Config.Bind(
                "Artificer_AstroDeus", "Water Token", "_WATER",
                "Element Indicator in SkillNameToken. its the widest Net for compat with modded stuff.[Modded Element]"
            );
            Artificer_AstroDeus_WaterColorCloth = Config.Bind(
                "Artificer_AstroDeus", "Water : Cloth",
                new Color(0.694f, 0.82f, 0.808f), "A color option."
            );
            Artificer_AstroDeus_WaterColorCrystal = Config.Bind(
                "Artificer_AstroDeus", "Water : Crystal",
                new Color(0.482f, 0.576f, 0.584f), "A color option."
            );
            ModSettingsManager.AddOption(new StringInputFieldOption(Artificer_AstroDeus_WaterToken));
            ModSettingsManager.AddOption(new ColorOption(Artificer_AstroDeus_WaterColorCloth));
            ModSettingsManager.AddOption(new ColorOption(Artificer_AstroDeus_WaterColorCrystal));
            
            // Blood is bound last, and its rules are the last group added in
            // GetArtificerElementRules.
            Artificer_AstroDeus_BloodToken = Config.Bind(
                "Artificer_AstroDeus", "Blood Token", "_MAGEBLOOD",
                "Element Indicator in SkillNameToken. its the widest Net for compat with modded stuff. [Modded Element]"
            );
            Artificer_AstroDeus_BloodColorCloth = Config.Bind(
                "Artificer_AstroDeus", "Blood : Cloth",
                new Color(0.275f, 0.000f, 0.004f), "A color option."
            );
            Artificer_AstroDeus_BloodColorCrystal = Config.Bind(
                "Artificer_AstroDeus", "Blood : Crystal",
                new Color(0.792f, 0.200f, 0.216f), "A color option."
            );
            ModSettingsManager.AddOption(new StringInputFieldOption(Artificer_AstroDeus_BloodToken));
            ModSettingsManager.AddOption(new ColorOption(Artificer_AstroDeus_BloodColorCloth));
            ModSettingsManager.AddOption(new ColorOption(Artificer_AstroDeus_BloodColorCrystal));
        }

        //[Acolyte_MarkedCarapase]
        public static ConfigEntry<bool> Acolyte_MarkedCarapase_Enabled { get; private set; }
        /// <summary>
        /// FloatFieldOption sets no range, so any float the user types, including zero or a
        /// negative value, is stored as-is.
        /// </summary>
        public static ConfigEntry<float> Acolyte_MarkedCarapase_OpenWing { get; private set; }
        public static ConfigEntry<float> Acolyte_MarkedCarapase_FlapWing { get; private set; }
        /// <summary>
        /// Binds the Acolyte_MarkedCarapase section: a wing-animation toggle and two speed
        /// thresholds, defaulting to 30 and 60.
        /// </summary>
        void Acolyte_MarkedCarapase()
        {
            Acolyte_MarkedCarapase_Enabled = Config.Bind(
                "Acolyte_MarkedCarapase",
                "Wing Animation",
                true,
                "Toggle if Marked Carapase Skin Wings Animate during Movement"
            );
            ModSettingsManager.AddOption(new CheckBoxOption(Acolyte_MarkedCarapase_Enabled));
            
            // The two speed entries are both bound before either option is added, so the menu
            // shows them next to each other after the toggle.
            Acolyte_MarkedCarapase_OpenWing = Config.Bind(
                "Acolyte_MarkedCarapase",
                "Open Wing Speed",
                30f,
                "Max Velocity to Open Shell & Elytra"
            );            
            Acolyte_MarkedCarapase_FlapWing = Config.Bind(
                "Acolyte_MarkedCarapase",
                "Start Wing Flap Speed",
                60f,
                "Max Velocity to Start Flapping Elytra"
            );
            
            ModSettingsManager.AddOption(new FloatFieldOption(Acolyte_MarkedCarapase_OpenWing));
            ModSettingsManager.AddOption(new FloatFieldOption(Acolyte_MarkedCarapase_FlapWing));
        }

        //[Engineer_AgentBungus]
        public static ConfigEntry<bool> Engi_AgentBungus_WungusEnabled { get; private set; }
        public static ConfigEntry<bool> Engi_AgentBungus_ParticleEnabled { get; private set; }
        /// <summary>
        /// The config section string is "Engineer_AgentBungus" while the properties and method use
        /// "Engi"; saved values follow the section string.
        /// </summary>
        void Engi_AgentBungus()
        {
            // Both AgentBungus entries are plain on/off switches that default to true.
            Engi_AgentBungus_WungusEnabled = Config.Bind(
                "Engineer_AgentBungus",
                "Wungus Mode",
                true,
                "Toggles ability change form on Wungus Pickup"
            );
            ModSettingsManager.AddOption(new CheckBoxOption(Engi_AgentBungus_WungusEnabled));
            
            Engi_AgentBungus_ParticleEnabled = Config.Bind(
                "Engineer_AgentBungus",
                "Mushroom Particles",
                true,
                "Toggles Passive Mushroom Particle Emission when using AgentBungus"
            );
            ModSettingsManager.AddOption(new CheckBoxOption(Engi_AgentBungus_ParticleEnabled));
        }

        //[Acrid_AshenOne]
        public static ConfigEntry<bool> Acrid_AshenOne_Enabled { get; private set; }
        /// <summary>
        /// Default is pure green-leaning color (0.259, 1, 0) with full alpha from the Color
        /// constructor.
        /// </summary>
        public static ConfigEntry<Color> Acrid_AshenOne_PoisonColor { get; private set; }
        public static ConfigEntry<float> Acrid_AshenOne_PoisonHold_Duration { get; private set; }
        public static ConfigEntry<float> Acrid_AshenOne_WhiteGradient_Min { get; private set; }
        public static ConfigEntry<float> Acrid_AshenOne_WhiteGradient_Max { get; private set; }
        public static ConfigEntry<float> Acrid_AshenOne_PoisonGradient_Min { get; private set; }
        public static ConfigEntry<float> Acrid_AshenOne_PoisonGradient_Max { get; private set; }
        /// <summary>
        /// Binds the Acrid_AshenOne section: a toggle, a poison color, a hold duration, and four
        /// offsets shown as sliders.
        /// </summary>
        void Acrid_AshenOne()
        {
            Acrid_AshenOne_Enabled = Config.Bind(
                "Acrid_AshenOne",
                "Bile Radiation",
                true,
                "Toggle if AshenOne Changes Color On Skill Use"
            );
            ModSettingsManager.AddOption(new CheckBoxOption(Acrid_AshenOne_Enabled));
            
            Acrid_AshenOne_PoisonColor = Config.Bind(
                "Acrid_AshenOne",
                "Poison Color",
                new Color(0.259f, 1f, 0f),
                "A color option during Poison State"
            );
            ModSettingsManager.AddOption(new ColorOption(Acrid_AshenOne_PoisonColor));
            
            // Shown as a free float field, so like the Acolyte speeds it has no enforced range.
            Acrid_AshenOne_PoisonHold_Duration = Config.Bind(
                "Acrid_AshenOne",
                "Poison Hold Duration",
                1.5f,
                " Duration of Time That the Poison State Last until going back to default"
            );
            ModSettingsManager.AddOption(new FloatFieldOption(Acrid_AshenOne_PoisonHold_Duration));
            
            // The two "Min" entries are labeled "at Default" and the two "Max" entries "in Poison
            // State", so each White/Poison pair is a value at rest and a value while poisoned.
            Acrid_AshenOne_WhiteGradient_Min = Config.Bind(
                "Acrid_AshenOne",
                "White Offset at Default",
                0.16f,
                ""
            );
            // Each slider spans -3 to 3 in steps of 0.01; all four defaults (0.16, -1, 0.56, 0.25)
            // fall inside that span.
            ModSettingsManager.AddOption(new StepSliderOption(
                Acrid_AshenOne_WhiteGradient_Min,
                new StepSliderConfig { min = -3f, max = 3f, increment = 0.01f }
            ));
            // The entries are registered interleaved, White-Min, Poison-Min, White-Max,
            // Poison-Max, so the menu groups the sliders by state rather than by color.
            Acrid_AshenOne_PoisonGradient_Min = Config.Bind(
                "Acrid_AshenOne",
                "Poison Offset at Default",
                -1f,
                ""
            );
            ModSettingsManager.AddOption(new StepSliderOption(
                Acrid_AshenOne_PoisonGradient_Min,
                new StepSliderConfig { min = -3f, max = 3f, increment = 0.01f }));
            
            Acrid_AshenOne_WhiteGradient_Max = Config.Bind(
                "Acrid_AshenOne",
                "White Offset in Poison State",
                0.56f,
                ""
            );
            ModSettingsManager.AddOption(new StepSliderOption(
                Acrid_AshenOne_WhiteGradient_Max,
                new StepSliderConfig { min = -3f, max = 3f, increment = 0.01f }
            ));
            
            Acrid_AshenOne_PoisonGradient_Max = Config.Bind(
                "Acrid_AshenOne",
                "Poison Offset in Poison State",
                0.25f,
                ""
            );
            ModSettingsManager.AddOption(new StepSliderOption(
                Acrid_AshenOne_PoisonGradient_Max,
                new StepSliderConfig { min = -3f, max = 3f, increment = 0.01f }));
        }

        //[Merc_NullPointer]
        public static ConfigEntry<bool> Merc_NullPointer_MeshSwapperEnabled { get; private set; }
        public static ConfigEntry<bool> Merc_NullPointer_ParticleEnabled { get; private set; }
        /// <summary>
        /// Binds the Merc_NullPointer section: two on/off switches, both defaulting to true.
        /// </summary>
        void Merc_NullPointer()
        {
            // The key "MeshSwapper" has no spaces, unlike most other keys here, and must stay
            // exactly as written to keep saved values.
            Merc_NullPointer_MeshSwapperEnabled = Config.Bind(
                "Merc_NullPointer",
                "MeshSwapper",
                true,
                "Toggles NullPointer Ability to Swaps Meshes"
            );
            ModSettingsManager.AddOption(new CheckBoxOption(Merc_NullPointer_MeshSwapperEnabled));

            Merc_NullPointer_ParticleEnabled = Config.Bind(
                "Merc_NullPointer",
                "Glitch Particles",
                true,
                "Toggles NullPointer to have Extra Glitch Particles"
            );
            ModSettingsManager.AddOption(new CheckBoxOption(Merc_NullPointer_ParticleEnabled));
        }

        /*---------------------------------------------------------------------------CORE---------------------------------------------------------------------------*/

        public static (string Keyword, Color Cloth, Color Crystal)[] GetArtificerElementRules()
        {
            // Built fresh on every call from the entries' current values, so a change made in the
            // settings menu shows up in the next call's result.
            var rules = new List<(string, Color, Color)>();
            // Adds one rule per non-blank token in tokenConfig, each paired with copies of the
            // element's current cloth and crystal colors.
            void AddElement(ConfigEntry<string> tokenConfig, ConfigEntry<Color> clothConfig, ConfigEntry<Color> crystalConfig)
            {
                // An unbound entry or a blank token string adds nothing, so calling this before
                // Awake returns an empty array instead of throwing on the tokens.
                if (tokenConfig == null || string.IsNullOrWhiteSpace(tokenConfig.Value)) return;
                // RemoveEmptyEntries drops the empty pieces between adjacent commas; for example
                // ",_FIRE,,_MAGEFLAME," splits to just "_FIRE" and "_MAGEFLAME".
                var tokens = tokenConfig.Value.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);
                foreach (var t in tokens)
                {
                    // Whitespace-only pieces survive the split, so trimming and the emptiness
                    // check below are what discard them; " _ICE , ,_MAGEICE" gives "_ICE" and
                    // "_MAGEICE", with the " " piece skipped.
                    string trimmed = t.Trim();
                    if (!string.IsNullOrEmpty(trimmed))
                    {
                        // The tuple field names come from the return type.
                        rules.Add((trimmed, clothConfig.Value, crystalConfig.Value));
                    }
                }
            }
            // The order of these calls is the order of the returned array: with default settings
            // it yields "_FIRE", "_MAGEFLAME", "_ICE", "_MAGEICE", "_LIGHTNING", "_ALT", "_ROCK",
            // "_WATER", "_MAGEBLOOD", nine rules in total.
            AddElement(Artificer_AstroDeus_FireToken, Artificer_AstroDeus_FireColorCloth, Artificer_AstroDeus_FireColorCrystal);
            AddElement(Artificer_AstroDeus_IceToken, Artificer_AstroDeus_IceColorCloth, Artificer_AstroDeus_IceColorCrystal);
            AddElement(Artificer_AstroDeus_ThunderToken, Artificer_AstroDeus_ThunderColorCloth, Artificer_AstroDeus_ThunderColorCrystal);
            AddElement(Artificer_AstroDeus_RockToken, Artificer_AstroDeus_RockColorCloth, Artificer_AstroDeus_RockColorCrystal);
            AddElement(Artificer_AstroDeus_WaterToken, Artificer_AstroDeus_WaterColorCloth, Artificer_AstroDeus_WaterColorCrystal);
            AddElement(Artificer_AstroDeus_BloodToken, Artificer_AstroDeus_BloodColorCloth, Artificer_AstroDeus_BloodColorCrystal);

            // Duplicate tokens are not merged; a token listed under two elements produces two
            // rules, each with its own colors, in the order above.
            return rules.ToArray();
        }

        /// <summary>
        /// Reads an image embedded in this assembly and wraps it in a Sprite covering the whole
        /// texture; returns null if no resource has that name.
        /// </summary>
        private Sprite LoadEmbeddedSprite(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The using block disposes the stream on every path out, including the early null
            // return.
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                // GetManifestResourceStream returns null for an unknown name rather than throwing,
                // so this check is the only missing-resource handling.
                if (stream == null)
                {
                    Logger.LogError($"Embedded resource '{resourceName}' not found!");
                    return null;
                }

                // The buffer is sized from the stream's total length, so the whole resource is
                // expected to come back from the single Read below.
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);

                // The 2×2 size is only a starting size; LoadImage replaces it with the decoded
                // image's own width and height.
                Texture2D tex = new Texture2D(2, 2);
                // The bytes are decoded as PNG or JPG data; the return value is not checked, so a
                // failed decode still goes on to build a sprite from this texture.
                tex.LoadImage(bytes);
                // The rect uses the texture's size after decoding, and the (0.5, 0.5) pivot
                // centers the sprite on that image.
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
        }
    }
}
