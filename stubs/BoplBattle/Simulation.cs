// Stand-in for the game Bopl Battle: the simulation tick, time stop, its random draws, bodies under gravity,
// the rounded-rect world the bodies land on and its ray casts, and the audio settings.
using System;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public class Updater : MonoBehaviour
{
    private static ulong seed = 1;
    internal static Fix simDeltaTime;

    static Updater()
    {
        EngineDriver.Resetting += () => seed = 1;
    }

    private void FixedUpdate() => TickSimulation((Fix)(double)Time.fixedDeltaTime);

    /// <summary>One deterministic tick: each slime's logic, then every body, then the presses are used up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TickSimulation(Fix deltaTime)
    {
        if (GameTime.IsTimeStopped())
        {
            return;
        }
        simDeltaTime = deltaTime;
        foreach (SlimeController slime in FindObjectsOfType<SlimeController>())
        {
            slime.OldUpdate();
        }
        foreach (BoplBody body in FindObjectsOfType<BoplBody>())
        {
            body.UpdateSim(deltaTime);
        }
        PlayerHandler handler = PlayerHandler.Get();
        if (handler != null)
        {
            handler.players.ForEach(p => p.Inputs.ClearEdges());
        }
    }

    /// <summary>Before the next level loads; a new level starts unfrozen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PreLevelLoad() => GameTime.timeStopped = false;

    /// <summary>A draw from the game's own seeded generator, so every client draws the same.</summary>
    public static Fix RandomFix(Fix min, Fix max)
    {
        seed = seed * 6364136223846793005UL + 1442695040888963407UL;
        return min + (max - min) * (Fix)((seed >> 32) / 4294967296.0);
    }
}

public static class GameTime
{
    /// <summary>Set while a time stop freezes the match.</summary>
    public static bool timeStopped;

    static GameTime()
    {
        EngineDriver.Resetting += () => timeStopped = false;
    }

    public static bool IsTimeStopped() => timeStopped;
}

public class BoplBody : MonoBehaviour
{
    public static readonly Fix Gravity = (Fix)30L;

    public Vec2 velocity;
    public Fix gravityScale = Fix.One;
    /// <summary>The player who threw or fired it; 0 for none (a slime's own body is its player's).</summary>
    public int ownerId;
    public bool grounded;

    /// <summary>Gravity, then the move; a fall stops on the first rounded rect below.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSim(Fix simDeltaTime)
    {
        velocity.y -= Gravity * gravityScale * simDeltaTime;
        Vector3 p = transform.position;
        Fix x = (Fix)(double)p.x + velocity.x * simDeltaTime;
        Fix y = (Fix)(double)p.y;
        Fix fall = velocity.y * simDeltaTime;
        RaycastInformation hit = fall < Fix.Zero ? DetPhysics.Get().RaycastToClosestRoundedRect(new Vec2(x, y), Vec2.down, -fall) : default;
        grounded = hit;
        if (grounded)
        {
            y = hit.nearPos.y;
            velocity.y = Fix.Zero;
        }
        else
        {
            y += fall;
        }
        transform.position = new Vector3((float)x, (float)y, p.z);
    }
}

public class FixTransform : MonoBehaviour
{
}

/// <summary>A platform: a box with rounded corners around its transform's position.</summary>
public class RoundedRect : FixTransform
{
    public Fix halfWidth = Fix.One;
    public Fix halfHeight = Fix.One;
    public Fix radius;

    /// <summary>Signed distance from the point to the shape, negative inside.</summary>
    internal double Distance(double x, double y)
    {
        double r = (double)radius;
        double qx = Math.Abs(x - transform.position.x) - ((double)halfWidth - r);
        double qy = Math.Abs(y - transform.position.y) - ((double)halfHeight - r);
        double ox = Math.Max(qx, 0), oy = Math.Max(qy, 0);
        return Math.Sqrt(ox * ox + oy * oy) + Math.Min(Math.Max(qx, qy), 0) - r;
    }
}

public struct PhysicsParent
{
    public FixTransform fixTrans;
}

public struct RaycastInformation
{
    public Vec2 nearPos;
    public PhysicsParent pp;

    public static implicit operator bool(RaycastInformation info) => info.pp.fixTrans != null;
}

public class DetPhysics
{
    private static readonly DetPhysics instance = new DetPhysics();

    public static DetPhysics Get() => instance;

    public RaycastInformation PointCheckAllRoundedRects(Vec2 point)
    {
        foreach (RoundedRect rect in UnityEngine.Object.FindObjectsOfType<RoundedRect>())
        {
            if (rect.Distance((double)point.x, (double)point.y) < 0)
            {
                return new RaycastInformation { nearPos = point, pp = new PhysicsParent { fixTrans = rect } };
            }
        }
        return default;
    }

    /// <summary>Marches the ray by each shape's distance (sphere tracing) and keeps the nearest entry.</summary>
    public RaycastInformation RaycastToClosestRoundedRect(Vec2 origin, Vec2 dir, Fix length)
    {
        double ox = (double)origin.x, oy = (double)origin.y, dx = (double)dir.x, dy = (double)dir.y;
        double n = Math.Sqrt(dx * dx + dy * dy), max = (double)length, best = double.MaxValue;
        RaycastInformation info = default;
        foreach (RoundedRect rect in UnityEngine.Object.FindObjectsOfType<RoundedRect>())
        {
            double t = 0;
            for (int i = 0; i < 100 && t <= max; i++)
            {
                double d = rect.Distance(ox + dx / n * t, oy + dy / n * t);
                if (d < 1e-4)
                {
                    if (t < best)
                    {
                        best = t;
                        info = new RaycastInformation
                        {
                            nearPos = new Vec2((Fix)(ox + dx / n * t), (Fix)(oy + dy / n * t)),
                            pp = new PhysicsParent { fixTrans = rect }
                        };
                    }
                    break;
                }
                t += d;
            }
        }
        return info;
    }
}

public class AudioManager : MonoBehaviour
{
    private static AudioManager instance;

    public float sfxVolume = 1f;
    private float currentMasterVolume = 1f;

    public static AudioManager Get() => instance ? instance : (instance = FindObjectOfType<AudioManager>());
}
