// Stand-in for the ThornClient.Core settings library: a module is one page of the menu with groups of
// settings. Every module made is listed in Module.All, where a menu host finds it.
using System.Collections.Generic;
using ThornClient.Core.ConfigurableElements;
using UnityEngine;

namespace ThornClient.Core
{
    public enum ModuleCategory { General }

    public abstract class Module
    {
        /// <summary>Every module made, in order, for the menu to show.</summary>
        public static readonly List<Module> All = new List<Module>();

        private readonly List<Setting> settings = new List<Setting>();

        protected Module(string id, string name, string description, ModuleCategory category, KeyCode keybind, KeyCode secondaryKeybind, bool enabledByDefault, bool hidden)
        {
            Name = name;
            All.Add(this);
        }

        public string Name { get; }

        public virtual string[] Tags => new string[0];

        public IReadOnlyList<Setting> Settings => settings;

        protected SettingGroup CreateGroup(string id, string name, string description)
        {
            return new SettingGroup(id, name, description);
        }

        protected Setting<T> CreateSetting<T>(string id, string name, string description, T defaultValue, SettingGroup parent)
        {
            var setting = new Setting<T>(id, name, description, defaultValue, parent);
            settings.Add(setting);
            return setting;
        }
    }
}
