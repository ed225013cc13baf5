using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SandevistanMod;

/// <summary>
/// Prefab stays null until a build succeeds. BuildFailed stops further build attempts.
/// </summary>
internal sealed class CustomAbility
{
    public string Name;
    public string IconFile;
    public Color PlaceholderColor = Color.white;
    // pick the template for cloning from the game's own ability list
    public Func<NamedSprite, bool> IsTemplate;
    // add your own MonoBehaviours to the prefab and wire their properties
    public Action<GameObject, NamedSprite> Setup;

    // filled in after loading
    public GameObject Prefab;
    public Sprite Icon;
    public bool IsOffensive;
    internal string TemplateName;
    internal GameObject TemplateSource;          // so the check also works across a game update that changes the templates' names
    internal bool BuildFailed;
}

internal static class AbilityRegistry
{
    private static readonly List<CustomAbility> abilities = new();
    private static GameObject templateHolder;

    public static void Add(CustomAbility ability) => abilities.Add(ability);

    // --- name translation ---

    // called from a patch on LocalizationTable.GetText: for our own name we return the string as-is,
    // without consulting the table
    public static bool IsOurs(string enText) =>
        enText != null && abilities.Any(a => string.Equals(a.Name, enText, StringComparison.OrdinalIgnoreCase));

    // --- injection into the ability lists ---

    public static void EnsureRegistered()
    {
        NamedSpriteList[] lists;
        try { lists = Resources.FindObjectsOfTypeAll<NamedSpriteList>(); }
        catch (Exception e) { Plugin.Log.LogError("Ability lists not found: " + e); return; }
        if (lists == null || lists.Length == 0) return;   // too early: we will be called again after scene load

        // A failed build is not retried. An ability whose template was not found yet is tried
        // again on the next call.
        foreach (var a in abilities)
            if (a.Prefab == null && !a.BuildFailed)
                TryBuild(a, lists);

        foreach (var list in lists)
        {
            if (list == null || list.sprites == null) continue;
            // Lists whose name contains "demo" never receive custom abilities.
            if (list.name.IndexOf("demo", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            foreach (var a in abilities)
            {
                if (a.Prefab == null) continue;
                // Duplicates are detected by name, so repeated calls do not add a second entry.
                if (list.IndexOf(a.Name) >= 0) continue;              // already in the list
                if (!ContainsTemplate(list, a)) continue;        // only lists that hold the template
                // Appended at the end, so its index is Count - 1 at this point.
                list.sprites.Add(new NamedSprite(a.Name, a.Icon, a.Prefab, a.IsOffensive));
                Plugin.Log.LogInfo($"'{a.Name}' added to list '{list.name}' (index {list.sprites.Count - 1}).");
            }
        }
    }

    private static bool ContainsTemplate(NamedSpriteList list, CustomAbility ability)
    {
        foreach (var s in list.sprites)
        {
            if (s.name == ability.TemplateName) return true;
            // if the game changes the templates' names in an update, match on the object itself
            if (ability.TemplateSource != null && s.associatedGameObject == ability.TemplateSource) return true;
        }
        return false;
    }

    /// <summary>
    /// Only the first entry whose object passes IsTemplate is used, searching every list. One
    /// attempt is made, whether it succeeds or throws.
    /// </summary>
    private static void TryBuild(CustomAbility ability, NamedSpriteList[] lists)
    {
        foreach (var list in lists)
        {
            if (list == null || list.sprites == null) continue;
            foreach (var entry in list.sprites)
            {
                if (entry.associatedGameObject == null) continue;
                if (!ability.IsTemplate(entry)) continue;
                try { Build(ability, entry); }
                catch (Exception e) { ability.BuildFailed = true; Plugin.Log.LogError($"'{ability.Name}' build failed:\n{e}"); }
                return;
            }
        }
    }

    private static void Build(CustomAbility ability, NamedSprite source)
    {
        // The holder survives scene loads, so the Prefab reference stays valid across them.
        if (templateHolder == null)
        {
            templateHolder = new GameObject("SandevistanMod_Templates");
            templateHolder.SetActive(false);                   // inactive: stays dormant as a template and never attaches to anyone
            UnityEngine.Object.DontDestroyOnLoad(templateHolder);
        }
        // Cloned directly under the inactive holder, so the copy is never active in the hierarchy.
        var prefab = UnityEngine.Object.Instantiate(source.associatedGameObject, templateHolder.transform);
        prefab.name = ability.Name;
        // Setup runs before Prefab is assigned. If Setup throws, Prefab stays null and the caller
        // marks the build as failed.
        ability.Setup(prefab, source);
        ability.TemplateName = source.name;
        ability.TemplateSource = source.associatedGameObject;
        ability.IsOffensive = source.isOffensiveAbility;
        ability.Icon = IconLoader.LoadOrPlaceholder(ability.IconFile, ability.PlaceholderColor, source.sprite);
        // Assigned last because EnsureRegistered treats a non-null Prefab as built; this happens
        // only if every step above succeeded.
        ability.Prefab = prefab;
        Plugin.Log.LogInfo($"'{ability.Name}' built from template '{source.name}'.");
    }
}

// Retry registration when the Steam manager and the ability grid wake up, in case the
// ability lists were not available yet.
[HarmonyPatch(typeof(SteamManager), "Awake")]
internal static class Patch_SteamManager_Awake
{
    private static void Postfix() => AbilityRegistry.EnsureRegistered();
}

[HarmonyPatch(typeof(AbilityGrid), "Awake")]
internal static class Patch_AbilityGrid_Awake
{
    private static void Prefix() => AbilityRegistry.EnsureRegistered();
}

// Our name is not in any localization table, so it is returned unchanged instead of being looked up.
[HarmonyPatch(typeof(LocalizationTable), "GetText")]
internal static class Patch_LocalizationTable_GetText
{
    /// <summary>
    /// Returning false skips the original method, and __result becomes the returned text.
    /// </summary>
    private static bool Prefix(string enText, Language lang, ref string __result)
    {
        if (!AbilityRegistry.IsOurs(enText)) return true;
        __result = enText;
        return false;                                    // our self-titled name stays
    }
}
