/*
 * Adds a speed-scaled color trail to every PlayerAvatar while the effect is switched on through
 * SetActive, or while TimeControl.CurrentScale is below 0.95. Update fades a shared alpha toward
 * its target and creates one TrailRenderer child per avatar on first sight, keyed by instance ID.
 * Each frame it estimates the avatar's speed from its previous position and uses that to set trail
 * width and lifetime. When alpha drops to 0.01 or less, the trails are deactivated but kept for
 * reuse.
 */
using brametia.TimeControl;
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Sandevistan
{
    /// <summary>
    /// 视觉方案：在每个玩家身上生长出一道"残影拖尾"，模拟 2077 里
    /// 强化适配器运行时的青/金/紫/粉色光痕。只做视觉，不改动任何游戏数据。
    /// </summary>
    internal sealed class SandevistanAura : UnityEngine.MonoBehaviour
    {
        private bool _on;
        private float _alpha;
        /// <summary>
        /// Keyed by Unity instance ID. Entries are not removed here, and a trail whose object has
        /// been destroyed compares equal to null and is recreated.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, UnityEngine.TrailRenderer> _trails = new System.Collections.Generic.Dictionary<int, UnityEngine.TrailRenderer>();
        private readonly System.Collections.Generic.Dictionary<int, UnityEngine.Vector3> _lastPos = new System.Collections.Generic.Dictionary<int, UnityEngine.Vector3>();

        internal void SetActive(bool on) { _on = on; }

        private void Update()
        {
            bool slowActive = false;
            // If reading the time scale throws, slowActive stays false.
            try { slowActive = brametia.TimeControl.TimeControl.CurrentScale < 0.95f; } catch { }

            float target = (_on || slowActive) ? 1f : 0f;
            _alpha = Mathf.MoveTowards(_alpha, target, Time.unscaledDeltaTime * 3f);

            if (_alpha <= 0.01f)
            {
                foreach (var tr in _trails.Values)
                    if (tr != null) tr.gameObject.SetActive(false);
                return;
            }

            try
            {
                // Searched every frame while visible, so avatars that spawn later get a trail on
                // their next frame.
                PlayerAvatar[] avatars = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>();
                for (int i = 0; i < avatars.Length; i++)
                {
                    var pa = avatars[i];
                    if (pa == null) continue;
                    int id = pa.GetInstanceID();

                    UnityEngine.TrailRenderer trail;
                    if (!_trails.TryGetValue(id, out trail) || trail == null)
                    {
                        trail = CreateTrail(pa.transform);
                        _trails[id] = trail;
                    }
                    trail.gameObject.SetActive(true);

                    // 按速度动态调整拖尾的宽度和衰减时间，跑得快尾巴更长
                    Vector3 pos = pa.transform.position;
                    float speed = 0f;
                    Vector3 prev;
                    // No speed is computed on an avatar's first frame or for near-zero deltas.
                    // Because unscaled time is used, movement during slow motion reads as slower.
                    if (_lastPos.TryGetValue(id, out prev) && Time.unscaledDeltaTime > 0.0001f)
                    {
                        float d = (pos - prev).magnitude;
                        speed = d / Time.unscaledDeltaTime;
                    }
                    _lastPos[id] = pos;

                    // Example: at 3 units/s, speedK is 0.5, giving a width of 0.285 × alpha and a
                    // 0.64 s lifetime.
                    float speedK = Mathf.Clamp01(speed / 6f);   // 6 单位/秒时达到满尾巴
                    trail.widthMultiplier = Mathf.Lerp(0.02f, 0.55f, speedK) * _alpha;
                    trail.time = Mathf.Lerp(0.28f, 1.0f, speedK);
                }
            }
            catch
            {
            }
        }

        private static UnityEngine.TrailRenderer CreateTrail(UnityEngine.Transform player)
        {
            var go = new GameObject("Sandevistan_Trail");
            // 挂在玩家节点下，跟随其移动
            go.transform.SetParent(player, false);
            var tr = go.AddComponent<UnityEngine.TrailRenderer>();
            tr.time = 0.8f;
            tr.minVertexDistance = 0.08f;
            tr.widthMultiplier = 0.35f;
            tr.numCapVertices = 4;
            tr.alignment = LineAlignment.View; // 始终朝摄像机
            // 找不到着色器时保留默认材质
            Shader sh = Shader.Find("Sprites/Default");
            if (sh != null) tr.material = new Material(sh);

            // 青 -> 金 -> 紫 -> 粉 渐变，整体压低透明度（层次沉一点，不抢戏）
            Gradient g = new Gradient();
            g.colorKeys = new GradientColorKey[]
            {
                new GradientColorKey(new Color(0.02f, 0.85f, 0.91f), 0.0f), // 青（头部）
                new GradientColorKey(new Color(1.00f, 0.93f, 0.04f), 0.35f), // 金
                new GradientColorKey(new Color(0.55f, 0.20f, 1.00f), 0.70f), // 紫
                new GradientColorKey(new Color(1.00f, 0.35f, 0.75f), 1.0f),  // 粉（尾部）
            };
            // Opacity falls from 0.55 at the head to 0 at the tail.
            g.alphaKeys = new GradientAlphaKey[]
            {
                new GradientAlphaKey(0.55f, 0.0f),
                new GradientAlphaKey(0.35f, 0.4f),
                new GradientAlphaKey(0.12f, 0.75f),
                new GradientAlphaKey(0.0f, 1.0f),
            };
            tr.colorGradient = g;
            return tr;
        }
    }

}
