// Stand-in for the Risk of Options menu mod: ModSettingsManager keeps, per calling plugin, its
// description, icon and options in the order they were added; nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public class ModEntry
        {
            public string Description;
            public Sprite Icon;
            public readonly List<BaseOption> Options = new List<BaseOption>();
        }

        /// <summary>Each mod's entry, by the GUID of the plugin in the calling assembly.</summary>
        public static Dictionary<string, ModEntry> Mods { get; } = new Dictionary<string, ModEntry>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddOption(BaseOption option) => For(Assembly.GetCallingAssembly()).Options.Add(option);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetModDescription(string description) => For(Assembly.GetCallingAssembly()).Description = description;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetModIcon(Sprite icon) => For(Assembly.GetCallingAssembly()).Icon = icon;

        private static ModEntry For(Assembly assembly)
        {
            var guid = assembly.GetTypes().Select(t => t.GetCustomAttribute<BepInPlugin>()).First(a => a != null).GUID;
            if (!Mods.TryGetValue(guid, out var entry)) Mods[guid] = entry = new ModEntry();
            return entry;
        }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class StepSliderConfig
    {
        public float min;
        public float max;
        public float increment;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public ConfigEntryBase Entry { get; }

        protected BaseOption(ConfigEntryBase entry)
        {
            Entry = entry;
        }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry) { }
    }

    public class StringInputFieldOption : BaseOption
    {
        public StringInputFieldOption(ConfigEntry<string> configEntry) : base(configEntry) { }
    }

    public class ColorOption : BaseOption
    {
        public ColorOption(ConfigEntry<Color> configEntry) : base(configEntry) { }
    }

    public class FloatFieldOption : BaseOption
    {
        public FloatFieldOption(ConfigEntry<float> configEntry) : base(configEntry) { }
    }

    public class StepSliderOption : BaseOption
    {
        public StepSliderConfig Config { get; }

        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) : base(configEntry)
        {
            Config = config;
        }
    }
}
