// Stand-in for the mod library RiskOfOptions: the settings menu lists each option, and a choice made
// there sets the config entry the option is bound to. The loader lists the library under its plug-in GUID.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "1.0.0")]
    public sealed class RiskOfOptionsPlugin : BaseUnityPlugin
    {
    }

    public static class ModSettingsManager
    {
        /// <summary>The options the menu shows.</summary>
        public static readonly List<ChoiceOption> Options = new List<ChoiceOption>();

        static ModSettingsManager()
        {
            EngineDriver.Resetting += Options.Clear;
        }

        public static void AddOption(ChoiceOption option) => Options.Add(option);
    }
}

namespace RiskOfOptions.Options
{
    /// <summary>A drop-down of the names of an enum entry's values.</summary>
    public class ChoiceOption
    {
        public ChoiceOption(ConfigEntryBase configEntry)
        {
            Entry = configEntry;
        }

        public ConfigEntryBase Entry { get; }

        /// <summary>What the menu does when the player picks a choice.</summary>
        public void Choose(string choice) => Entry.BoxedValue = Enum.Parse(Entry.SettingType, choice);
    }
}
