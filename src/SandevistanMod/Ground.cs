/*
 * Finds the platform surface below a point by reaching, through reflection, into the game's
 * DetPhysics fixed-point raycast. Init runs lazily on the first Find, looks up the methods and the
 * Vec2 "down" value once, and sets usable only when the essentials exist. Find then probes
 * downward from up to five heights above a reference y, skipping start points that sit inside a
 * shape and hits that lie above the body. Get, Hit and MakeVec2 hide the reflected member shapes.
 * On any failure Find returns false, and in that case the warning says troopers fall back to the
 * player's height.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BoplFixedMath;

namespace SandevistanMod
{
    internal static class Ground
    {
        /// <summary>
        /// Guards Init so the lookup runs at most once; usable records whether Find can run.
        /// </summary>
        private static bool inited;
        private static bool usable;
        // Cached reflection handles for the game's fixed-point rounded-rect raycast
        // (DetPhysics.RaycastToClosestRoundedRect + PointCheckAllRoundedRects).
        private static MethodInfo getDet, rayRect, pointCheck, toBool;
        private static Type vec2Type;
        /// <summary>
        /// The static Vec2 down value, boxed once and passed as the ray direction on every cast.
        /// </summary>
        private static object down;

        private static void Init()
        {
            // Set before the try, so a throwing lookup is not retried on later calls.
            inited = true;
            try
            {
                var det = AccessTools.TypeByName("DetPhysics");
                var rayInfo = AccessTools.TypeByName("RaycastInformation");
                // The namespaced name is tried first, then the bare name.
                vec2Type = AccessTools.TypeByName("BoplFixedMath.Vec2") ?? AccessTools.TypeByName("Vec2");
                getDet = det.GetMethod("Get", BindingFlags.Static | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.Instance);
                rayRect = det.GetMethods(BindingFlags.Static
                        | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "RaycastToClosestRoundedRect" && m.GetParameters().Length == 3);
                pointCheck = det.GetMethods(BindingFlags.Static
                        | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "PointCheckAllRoundedRects" && m.GetParameters().Length == 1);
                toBool = rayInfo.GetMethods(BindingFlags.Static
                        | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == typeof(bool));
                var downField = vec2Type.GetField("down", BindingFlags.Static
                    | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var downProp = vec2Type.GetProperty("down", BindingFlags.Static
                    | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // The down value can be a field or a property, and it is read statically through a
                // null target.
                down = downField != null ? downField.GetValue(null)
                    : downProp != null ? downProp.GetValue(null, null) : null;
                // pointCheck and toBool are optional: Find skips the inside-shape test without the
                // first, and Hit treats any non-null result as a hit without the second.
                usable = getDet != null && rayRect != null && vec2Type != null && down != null;
                if (!usable)
                {
                    Plugin.Log.LogWarning("[maxtac] ground raycast unavailable (DetPhysics/Vec2 members not found); troopers will use the player's height.");
                }
            }
            catch (Exception e)
            {
                usable = false;
                Plugin.Log.LogWarning($"[maxtac] ground raycast init failed: {e.Message}");
            }
        }

        // Member access that accepts either a field or a property.
        private static object Get(object o, string name)
        {
            if (o == null)
            {
                return null;
            }
            var fi = o.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (fi != null)
            {
                return fi.GetValue(o);
            }
            var pi = o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return pi != null ? pi.GetValue(o, null) : null;
        }

        // RaycastInformation converts to bool through op_Implicit, so "was there a hit"
        // goes through that operator rather than a null check.
        private static bool Hit(object info)
        {
            if (info == null)
            {
                return false;
            }
            // With no conversion operator found, any non-null result counts as a hit.
            return toBool == null || (bool)toBool.Invoke(null, new object[] { info });
        }

        // A BoplFixedMath.Vec2 built from fixed-point components.
        private static object MakeVec2(float x, float y) =>
            Activator.CreateInstance(vec2Type, new object[] { (Fix)(double)x, (Fix)(double)y });

        // Probe the RoundedRect world at (x, refY + ascent) - climbing a step at a time
        // while starting inside a shape or under a ceiling - firing straight down. On a hit
        // returns the near-side contact point (the platform surface) and the platform's
        // fixTrans transform.
        public static bool Find(float x, float refY, float u, out Vector3 pos, out Transform plat)
        {
            // Both outputs are cleared first, so every false return leaves pos at zero and plat
            // null.
            pos = default;
            plat = null;
            if (!inited)
            {
                Init();
            }
            if (!usable)
            {
                return false;
            }
            try
            {
                // Get is invoked without an instance to fetch the physics object.
                object det = getDet.Invoke(null, null);
                if (det == null)
                {
                    return false;
                }
                for (int step = 0; step < 5; step++)
                {
                    // Start points climb in steps of one size unit u: for refY = 2 and u = 1 they
                    // are 3, 4, 5, 6 and 7.
                    float ascent = refY + (1f + step) * u;
                    object orig = MakeVec2(x, ascent);
                    // A start point inside a shape would make the cast report that shape, so the
                    // probe moves up a step.
                    if (pointCheck != null && Hit(pointCheck.Invoke(det, new object[] { orig })))
                    {
                        continue; // inside a shape - climb a step
                    }
                    // Ray length grows with u: u = 1 casts 20 units down.
                    object info = rayRect.Invoke(det, new object[] { orig, down, (Fix)(double)(14f * u + 6f) });
                    if (!Hit(info))
                    {
                        // No hit below means no ground here; higher starts are not tried.
                        return false;
                    }
                    object np = Get(info, "nearPos");
                    if (np == null)
                    {
                        return false;
                    }
                    float hx = (float)(Fix)Get(np, "x"), hy = (float)(Fix)Get(np, "y");
                    // Hits more than 1.6u above refY (3.6 in the example) are ceilings over the
                    // body, not ground.
                    if (hy > refY + 1.6f * u)
                    {
                        continue; // the closest "ground" is a ceiling above the body - climb a step
                    }
                    // z is fixed at 0; plat can still be null when the hit carries no fixTrans
                    // component.
                    pos = new Vector3(hx, hy, 0f);
                    var ft = Get(Get(info, "pp"), "fixTrans") as Component;
                    plat = ft != null ? ft.transform : null;
                    return true;
                }
            }
            catch (Exception e)
            {
                // Reflection failures are logged only at debug level, since Find can run
                // repeatedly.
                Plugin.Log.LogDebug($"[maxtac] ground raycast failed: {e.Message}");
            }
            return false;
        }
    }
}
