using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SandevistanMod;

// Marks our template and every ability cloned from it.
internal sealed class SandevistanMark : MonoBehaviour { }

internal static class SandevistanAbility
{
    /// <summary>
    /// Only queues the ability. Building and list injection happen in
    /// AbilityRegistry.EnsureRegistered.
    /// </summary>
    public static void Register()
    {
        AbilityRegistry.Add(new CustomAbility
        {
            Name = Plugin.AbilityName,
            IconFile = "Sandevistan.png",
            PlaceholderColor = new Color(0.1f, 0.85f, 1f),
            // the template is the game's invisibility ability
            IsTemplate = entry =>
                entry.associatedGameObject.GetComponent<Invisibility>() != null,
            Setup = SetupTemplate,
        });
    }

    private static void SetupTemplate(GameObject template, NamedSprite source)
    {
        // If the template has no InstantAbility, the next uses throw, and TryBuild records the
        // build as failed.
        var a = template.GetComponent<InstantAbility>();
        // removing the component keeps the player visible
        Object.DestroyImmediate(template.GetComponent<Invisibility>());

        // the template's own enter events, effect and sound are cleared so only our own ones fire
        a.funcOnEnter = new UnityEngine.Events.UnityEvent();
        a.EffectOnEnter = null;
        a.AudioOnCast = "";
        a.isInvisibilty = false;
        // Set on the template, so every clone starts with this cooldown.
        a.SetCoolDown(Tuning.Cooldown);
        // This marker is what the patches below test, since they run for every InstantAbility.
        template.AddComponent<SandevistanMark>();
    }
}

// Starts Sandevistan when a marked ability is entered.
[HarmonyPatch(typeof(InstantAbility), nameof(InstantAbility.EnterAbility))]
internal static class Patch_InstantAbility_Sandevistan
{
    private static void Postfix(InstantAbility __instance, PlayerInfo playerInfo)
    {
        if (__instance.GetComponent<SandevistanMark>() == null) return;
        Sandevistan.Begin(playerInfo.slimeController, __instance, playerInfo.AbilityButtonUsedIndex012);
    }
}

// A player who is already in Sandevistan cannot cast it again.
[HarmonyPatch(typeof(InstantAbility), nameof(InstantAbility.IsCastable))]
internal static class Patch_InstantAbility_SandevistanCastable
{
    private static void Postfix(InstantAbility __instance, Player player, ref bool __result)
    {
        // Any is checked first as a cheap exit when nobody is in Sandevistan.
        if (__result && player != null && Sandevistan.Any
            && __instance.GetComponent<SandevistanMark>() != null
            && Sandevistan.Find(player.Id) != null)
            __result = false;
    }
}
