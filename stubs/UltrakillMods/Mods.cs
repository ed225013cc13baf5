// Stand-in for two other mods of the game: a time-stop mod with its own player clock, and a source-style
// bunny-hop movement mod that runs its update each frame.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace The_Timestopper
{
    public static class Timestopper
    {
        public static bool TimeStopped;

        // The player keeps real time while the world is stopped.
        public static float playerDeltaTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => TimeStopped ? Time.unscaledDeltaTime : Time.deltaTime;
        }

        public static float playerFixedDeltaTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => TimeStopped ? Time.fixedUnscaledDeltaTime : Time.fixedDeltaTime;
        }

        public static float playerTimeScale
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => TimeStopped ? 1f : Time.timeScale;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StopTime()
        {
            TimeStopped = true;
            Time.timeScale = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartTime()
        {
            TimeStopped = false;
            Time.timeScale = 1f;
        }
    }
}

// Named as the plug-in's AllowSourceBhopUpdate hook names it.
public class SourceBhop : MonoBehaviour
{
    public int updates;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        updates++;
    }
}
