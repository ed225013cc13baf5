// Stand-in for the BepInEx mod loader: the chainloader's own step. It loads a plug-in assembly and,
// for each BaseUnityPlugin type marked BepInPlugin, adds the plug-in to the loader's manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads the assembly at the path (or the copy already loaded) and starts its plug-ins.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath)
        {
            string name = AssemblyName.GetAssemblyName(assemblyPath).Name;
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(Path.GetFullPath(assemblyPath));
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var started = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract &&
                         t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
                Plugins.Add(plugin);
                started.Add(plugin);
            }
            return started;
        }

        /// <summary>Host-side: forgets the loaded plug-ins (after the engine stand-in was reset).</summary>
        public static void Reset()
        {
            PluginInfos.Clear();
            Plugins.Clear();
            ManagerObject = null;
        }
    }
}
