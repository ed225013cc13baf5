using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;

namespace SandevistanMod;

/// <summary>
/// Who is slowed while someone is in Sandevistan. The owner's own speed-up is the patch below.
/// </summary>
internal static class PlayerSlow
{
    // players already reported as slowed this level
    private static readonly HashSet<int> logged = new();

    /// <summary>
    /// A player who is not in Sandevistan while someone is.
    /// </summary>
    public static bool IsSlowedPlayer(int playerId)
    {
        if (!Sandevistan.Any || Sandevistan.IsOwner(playerId)) return false;
        if (logged.Add(playerId))
            Plugin.Log.LogInfo($"[slow] player {playerId} runs at {Tuning.OthersSpeed} while Sandevistan is active.");
        return true;
    }

    public static void Reset() => logged.Clear();
}

// The owner's slime moves and falls at SpeedFactor (OwnerSpeed).
[HarmonyPatch(typeof(BoplBody), nameof(BoplBody.UpdateSim))]
internal static class Patch_BoplBody_OwnerSpeed
{
    private static void Prefix(BoplBody __instance, ref Fix simDeltaTime)
    {
        if (!Sandevistan.Any) return;
        var slime = __instance.GetComponent<SlimeController>();
        if (slime != null && Sandevistan.IsOwner(slime.GetPlayerId()))
            simDeltaTime *= Sandevistan.SpeedFactor(slime.GetPlayerId());
    }
}
