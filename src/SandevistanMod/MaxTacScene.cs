using UnityEngine;

namespace SandevistanMod;

/// <summary>
/// The MaxTac troopers: they drop in beside the player and land on the tick of the kill
/// (Tuning.MaxTacArrival after MaxTac is called). Each stands on the ground below its spot, riding
/// that platform, or at the player's height when there is none. They go when the state ends.
/// </summary>
internal sealed class MaxTacScene : MonoBehaviour
{
    // landing spots left and right of the player, in slime heights
    private static readonly float[] Offsets = { -1.8f, 1.8f, -3.2f, 3.2f };

    private SandeState state;
    private readonly Transform[] troopers = new Transform[Offsets.Length];
    // in the ridden platform's space, so a moving platform carries its troopers
    private readonly Vector3[] landAt = new Vector3[Offsets.Length];
    private float drop;

    public static void Create(SandeState s, SpriteRenderer ren)
    {
        Transform anchor = ren != null ? ren.transform : s.Slime != null ? s.Slime.transform : null;
        if (anchor == null) return;
        new GameObject("SandevistanMaxTac").AddComponent<MaxTacScene>().Init(s, ren, anchor.position);
    }

    private void Init(SandeState s, SpriteRenderer ren, Vector3 at)
    {
        state = s;
        // u is the slime height, as in the equip scene
        float u = ren != null ? Mathf.Clamp(ren.bounds.size.y, 0.6f, 6f) : 1f;
        drop = 9f * u;
        // bottom pivot: the trooper's feet are its position
        var sprite = Art.Png("maxtac_trooper.png", new Vector2(0.5f, 0f));
        float h = sprite != null ? sprite.rect.height / sprite.pixelsPerUnit : 1.28f;
        int layer = ren != null ? ren.sortingLayerID : 0;
        int order = ren != null ? ren.sortingOrder + 2 : 0;
        for (int i = 0; i < Offsets.Length; i++)
        {
            float x = at.x + Offsets[i] * u;
            if (!Ground.Find(x, at.y, u, out Vector3 ground, out Transform plat))
            {
                ground = new Vector3(x, at.y, 0f);
                plat = null;
            }
            var sr = Art.Sr("MaxTacTrooper" + i, plat, sprite, layer, order, Color.white);
            sr.flipX = Offsets[i] > 0f;                        // face the player
            // 1.7 slime heights tall, whatever the platform's own scale
            Vector3 ps = plat != null ? plat.lossyScale : Vector3.one;
            sr.transform.localScale = new Vector3(1.7f * u / h / ps.x, 1.7f * u / h / ps.y, 1f);
            landAt[i] = plat != null ? plat.InverseTransformPoint(ground) : ground;
            troopers[i] = sr.transform;
            Plugin.Log.LogInfo($"[maxtac] trooper {i} lands at {ground} " +
                               (plat != null ? "on '" + plat.name + "'" : "at the player's height"));
        }
        Frame();
    }

    private void Update()
    {
        if (state == null || state.Ended)
        {
            Destroy(gameObject);
            return;
        }
        Frame();
    }

    private void Frame()
    {
        // the state's own clock, so the landing matches the kill tick
        float f = Mathf.Clamp01((float)state.MaxTacElapsed / (float)Tuning.MaxTacArrival);
        for (int i = 0; i < troopers.Length; i++)
        {
            var t = troopers[i];
            if (t == null) continue;
            Vector3 land = t.parent != null ? t.parent.TransformPoint(landAt[i]) : landAt[i];
            // eases out into the landing
            t.position = land + Vector3.up * (drop * (1f - f) * (1f - f));
        }
    }

    // troopers ride platforms, not this object, so they are removed here
    private void OnDestroy()
    {
        foreach (var t in troopers)
            if (t != null) Destroy(t.gameObject);
    }
}
