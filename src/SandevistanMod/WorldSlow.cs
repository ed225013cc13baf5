using BoplFixedMath;
using HarmonyLib;

namespace SandevistanMod;

/// <summary>
/// With SlowWorld on, every body that is not an owner's (projectiles, items, debris, other
/// players' slimes) runs at OthersSpeed while someone is in Sandevistan.
/// </summary>
internal static class WorldSlow
{
    private static bool logged;

    public static void ResetLog() => logged = false;

    /// <summary>
    /// A slime's body is its player's; anything else belongs to whoever threw or fired it.
    /// </summary>
    internal static int OwnerOf(BoplBody body)
    {
        var slime = body.GetComponent<SlimeController>();
        return slime != null ? slime.GetPlayerId() : body.ownerId;
    }

    internal static void Note()
    {
        if (logged) return;
        logged = true;
        Plugin.Log.LogInfo($"[world] bodies that are not the owner's run at {Tuning.OthersSpeed} (SlowWorld).");
    }
}

[HarmonyPatch(typeof(BoplBody), nameof(BoplBody.UpdateSim))]
internal static class Patch_BoplBody_WorldSlow
{
    // A shorter step slows the body's time and its gravity alike.
    private static void Prefix(BoplBody __instance, ref Fix simDeltaTime)
    {
        if (!Sandevistan.Any || !Plugin.SlowWorld.Value) return;
        if (Sandevistan.IsOwner(WorldSlow.OwnerOf(__instance))) return;
        simDeltaTime *= Tuning.OthersSpeed;
        WorldSlow.Note();
    }
}
