/*
 * Draws two unscaled-time IMGUI overlays and installs Harmony prefixes that keep the local player
 * alive. QuotePopup shows a centered title and subtitle until a deadline set by Show, fading over
 * its last 0.35 s. ScreenEdgeOverlay fades gradient borders, scanlines, a sweep, random glitch
 * bars, an entry flash and corner marks in and out as SetActive toggles it; Update picks the
 * timings and OnGUI draws. The prefixes read flags on Plugin: ApplyingCost and
 * AllowDeathFromOveruse let damage or death through, and RescueInvincible blocks it. A lethal hit
 * or death of the local avatar goes to Plugin.TryRescueFromLethal, and the original call is
 * cancelled when that returns true.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using brametia.TimeControl;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Sandevistan
{
    /// <summary>
    /// 语录弹窗（中央，持续 seconds 秒）。
    /// </summary>
    internal sealed class QuotePopup : UnityEngine.MonoBehaviour
    {
        private string _title;
        private string _subtitle;
        /// <summary>
        /// Unscaled-time deadline. OnGUI draws nothing once Time.unscaledTime passes it, and
        /// nothing at all while _title is still null before the first Show.
        /// </summary>
        private float _until;
        private Font _font;
        private GUIStyle _titleStyle;
        private GUIStyle _subStyle;

        internal void Show(string title, string subtitle, float seconds)
        {
            _title = title;
            _subtitle = subtitle;
            // Clamped to at least 0.5 s, so Show(t, s, 0) still displays for half a second.
            // Unscaled time keeps the countdown running while the game's time scale is slowed.
            _until = Time.unscaledTime + Mathf.Max(0.5f, seconds);
        }

        private static readonly Color NeonYellow = new Color(1.00f, 0.93f, 0.04f);
        private static readonly Color NeonPink = new Color(1.00f, 0.16f, 0.43f);
        private static readonly Color NeonCyan = new Color(0.02f, 0.85f, 0.91f);
        private static readonly Color PanelBlack = new Color(0.02f, 0.01f, 0.06f);

        /// <summary>
        /// Called only from OnGUI, because GUI.skin may only be read during OnGUI. The _titleStyle
        /// null check makes the styles get built once.
        /// </summary>
        private void EnsureStyles()
        {
            if (_titleStyle != null) return;
            try
            {
                // Asks the OS for the first available font in the list. Any failure is swallowed
                // and _font stays null, so the skin's default font is kept below.
                _font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "Microsoft YaHei UI", "SimHei", "Segoe UI", "Arial Unicode MS" }, 32);
            }
            catch
            {
            }

            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 34,
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                wordWrap = true
            };
            _subStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 20,
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Italic
            };
            if (_font != null)
            {
                _titleStyle.font = _font;
                _subStyle.font = _font;
            }
        }

        /// <summary>
        /// Tints the built-in white texture to paint a solid rectangle, then restores GUI.color so
        /// later drawing is not tinted.
        /// </summary>
        private static void Fill(Rect r, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        private void OnGUI()
        {
            if (_title == null || Time.unscaledTime > _until) return;
            try
            {
                EnsureStyles();
                float life = _until - Time.unscaledTime;
                // Full opacity until the last 0.35 s, then a linear fade. With 0.175 s left, fade
                // is 0.5.
                float fade = Mathf.Clamp01(life / 0.35f);

                // Panel width is 72% of the screen capped at 820 px. On a 1920-wide screen, 0.72 ×
                // 1920 = 1382, so 820 is used. The panel is centered on both axes at a fixed 132
                // px height.
                float w = Mathf.Min(Screen.width * 0.72f, 820f);
                float h = 132f;
                Rect box = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);

                // 轻微的光晕背板 + 更不透明的底，但边框始终锐利
                Fill(new Rect(box.x - 2, box.y - 2, box.width + 4, box.height + 4), new Color(NeonCyan.r, NeonCyan.g, NeonCyan.b, 0.22f * fade));
                Fill(box, new Color(PanelBlack.r, PanelBlack.g, PanelBlack.b, 0.78f * fade));

                // 纯色边框：2px
                const float bs = 2f;
                Color border = new Color(NeonCyan.r, NeonCyan.g, NeonCyan.b, 0.95f * fade);
                Fill(new Rect(box.x, box.y, box.width, bs), border);
                Fill(new Rect(box.x, box.yMax - bs, box.width, bs), border);
                Fill(new Rect(box.x, box.y, bs, box.height), border);
                Fill(new Rect(box.xMax - bs, box.y, bs, box.height), border);

                // 内容（给边框留出安全距离）
                Rect textRect = new Rect(box.x + 18f, box.y + 16f, box.width - 36f, 46f);

                // 文字轻微色差错位，但非常克制
                GUI.color = new Color(NeonPink.r, NeonPink.g, NeonPink.b, 0.85f * fade);
                // A pink copy shifted left and down and a cyan copy shifted right and up, then the
                // yellow title at the true position on top, give a slight color split.
                GUI.Label(new Rect(textRect.x - 2f, textRect.y + 1f, textRect.width, textRect.height), _title, _titleStyle);
                GUI.color = new Color(NeonCyan.r, NeonCyan.g, NeonCyan.b, 0.85f * fade);
                GUI.Label(new Rect(textRect.x + 2f, textRect.y - 1f, textRect.width, textRect.height), _title, _titleStyle);
                GUI.color = new Color(NeonYellow.r, NeonYellow.g, NeonYellow.b, 1f * fade);
                GUI.Label(textRect, _title, _titleStyle);

                if (!string.IsNullOrEmpty(_subtitle))
                {
                    // 副标题固定在框内的稳定位置
                    GUI.color = new Color(NeonPink.r, NeonPink.g, NeonPink.b, 1f * fade);
                    // Fixed 78 px below the panel top, just under the 46 px title band that starts
                    // at 16 px.
                    GUI.Label(new Rect(box.x + 18f, box.y + 78f, box.width - 36f, 34f), _subtitle, _subStyle);
                }

                // Reset so the tint from the last label does not carry into later IMGUI drawing.
                GUI.color = Color.white;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Cyberpunk 2077 强化适配器风格的屏幕叠加层：
    /// - 四周渐变色边框，带轻微亮度闪动
    /// - 扫描线、扫光与周期性的彩色干扰条
    /// - 进入时的短暂闪光动画 + 角落 HUD 框
    /// </summary>
    internal sealed class ScreenEdgeOverlay : UnityEngine.MonoBehaviour
    {
        private bool _on;
        /// <summary>
        /// Overall opacity, eased toward 1 or 0 by Update at 3 per second, so a full fade in or out
        /// takes about 0.33 s.
        /// </summary>
        private float _alpha;
        // 进入动画
        private float _enterAt = -99f;
        private const float EnterDuration = 0.45f;
        // 周期性干扰与闪动
        private float _nextGlitch;
        /// <summary>
        /// Glitch bars are drawn only while unscaled time is below this.
        /// </summary>
        private float _glitchEnd;
        /// <summary>
        /// Brightness multiplier for the whole overlay, re-rolled by Update.
        /// </summary>
        private float _flicker = 1f;
        private float _nextFlicker;

        // 调色盘：用于干扰条与进入动画
        private static readonly Color[] Palette =
        {
            new Color(0.02f, 0.85f, 0.91f), // 青
            new Color(1.00f, 0.16f, 0.43f), // 粉
            new Color(1.00f, 0.93f, 0.04f), // 黄
            new Color(0.42f, 0.05f, 0.68f), // 紫
            new Color(1.00f, 0.42f, 0.00f), // 橙
            new Color(0.00f, 0.94f, 0.60f), // 绿
            new Color(0.55f, 0.20f, 1.00f), // 亮紫
        };

        internal void SetActive(bool on)
        {
            _on = on;
            // Only switching on restarts the entry animation. Switching off leaves _enterAt alone,
            // so fading out shows no flash.
            if (on) _enterAt = Time.unscaledTime;
        }

        private static void Fill(Rect r, Color c)
        {
            // 跳过过低透明度的绘制（性能优化）
            if (c.a <= 0.004f) return;
            // Empty or inverted rectangles are skipped as well.
            if (r.width <= 0f || r.height <= 0f) return;
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        private static float Hash(int x, int y, int t)
        {
            int h = x * 73856093 ^ y * 19349663 ^ t * 83492791;
            h = (h ^ (h >> 13)) * 1274126177;
            return (Mathf.Abs(h % 1000)) / 1000f;
        }

        private void Update()
        {
            float target = _on ? 1f : 0f;
            _alpha = Mathf.MoveTowards(_alpha, target, Time.unscaledDeltaTime * 3.0f);

            float t = Time.unscaledTime;

            // 随机的亮度波动
            if (t >= _nextFlicker)
            {
                // Every 0.03–0.18 s a new flicker level is picked: about 18% of the time a dim dip
                // to 0.35–0.65, otherwise 0.88–1.0.
                _nextFlicker = t + UnityEngine.Random.Range(0.03f, 0.18f);
                _flicker = (UnityEngine.Random.value < 0.18f) ? UnityEngine.Random.Range(0.35f, 0.65f) : UnityEngine.Random.Range(0.88f, 1.0f);
            }

            // 偶尔的干扰
            if (t >= _nextGlitch)
            {
                // A 0.25–0.55 s glitch window starts every 0.6–1.4 s. The next start is always at
                // least 0.6 s away, so windows never overlap.
                _nextGlitch = t + UnityEngine.Random.Range(0.6f, 1.4f);
                _glitchEnd = t + UnityEngine.Random.Range(0.25f, 0.55f);
            }
        }

        private void OnGUI()
        {
            // Drawing stops once fully faded, but Update keeps running so a later SetActive(true)
            // can fade back in.
            if (_alpha <= 0.002f) return;
            try
            {
                float t = Time.unscaledTime;
                // 进入动画进度
                float enter = Mathf.Clamp01((t - _enterAt) / EnterDuration);
                // easeOutCubic front-loads the motion. At enter = 0.5, e = 1 − 0.125 = 0.875, so
                // the border band is already mostly narrowed.
                float e = 1f - Mathf.Pow(1f - enter, 3f);   // easeOutCubic

                float enterAlpha = _alpha * _flicker;
                int W = Screen.width, H = Screen.height;
                // 边框厚度，进入时逐渐收窄
                float band = Mathf.Min(W, H) * Mathf.Lerp(0.26f, 0.15f, e);

                int seg = (int)(t * 8f); // 每 0.125s 刷新段落

                // 四条边 —— 渐变色
                DrawEdge(new Rect(0f, 0f, W, band), enterAlpha * 0.85f, horizontal: true, fromStart: true, phase: t + 0f);
                // Each edge's color phase is offset by a quarter second, so the four borders sit
                // at different points of the Cycle palette. Top and bottom use 0.85 of the alpha,
                // the sides 0.75.
                DrawEdge(new Rect(0f, H - band, W, band), enterAlpha * 0.85f, horizontal: true, fromStart: false, phase: t + 0.25f);
                DrawEdge(new Rect(0f, 0f, band, H), enterAlpha * 0.75f, horizontal: false, fromStart: true, phase: t + 0.5f);
                DrawEdge(new Rect(W - band, 0f, band, H), enterAlpha * 0.75f, horizontal: false, fromStart: false, phase: t + 0.75f);

                // 隐约的扫描线（赛博经典细节，极其轻微）
                float scan = Mathf.Repeat(t * 24f, 4f);
                Color scanCol = new Color(0f, 0f, 0f, 0.14f * enterAlpha);
                // Scanlines are 4 px apart. The scan offset cycles 0..4 six times per second and
                // the first line starts above the top, so the pattern scrolls with no gap at the
                // edge.
                for (float y = -scan; y < H; y += 4f) Fill(new Rect(0f, y, W, 1f), scanCol);

                // 极淡的单行扫光（速度慢，不抢眼，且不移动任何文字）
                float sweep = Mathf.Repeat(t, 2.5f);
                // The sweep is visible for 0.8 s of every 2.5 s. It travels from 20 px above the
                // screen to 20 px below, as a brighter 6 px line with a fainter 10 px band under
                // it.
                if (sweep < 0.8f)
                {
                    float lineY = Mathf.Lerp(-20f, H + 20f, sweep / 0.8f);
                    Color sc = Cycle(t);
                    Fill(new Rect(0f, lineY, W, 6f), new Color(sc.r, sc.g, sc.b, 0.28f * enterAlpha));
                    Fill(new Rect(0f, lineY + 6f, W, 10f), new Color(sc.r, sc.g, sc.b, 0.12f * enterAlpha));
                }

                // 干扰（仅在其时间窗口内存在）
                if (t < _glitchEnd)
                {
                    // 随机形状的噪点片（更自然）
                    for (int q = 0; q < 5; q++)
                    {
                        // Random values are drawn on every OnGUI call, and OnGUI can run more than
                        // once per frame, so the bars jump on each repaint.
                        float h = UnityEngine.Random.Range(2f, 14f);
                        // Max(1, ...) keeps the Random.Range upper bound positive even when the
                        // bar is taller or wider than the screen.
                        float y = UnityEngine.Random.Range(0f, Mathf.Max(1f, H - h));
                        float w = UnityEngine.Random.Range(W * 0.15f, W * 0.85f);
                        float x = UnityEngine.Random.Range(0f, Mathf.Max(1f, W - w));
                        Color c = Cycle(t + UnityEngine.Random.Range(0f, 1.5f));
                        Fill(new Rect(x, y, w, h), new Color(c.r, c.g, c.b, UnityEngine.Random.Range(0.06f, 0.20f) * enterAlpha));
                    }
                    // 几条横向细丝
                    for (int q = 0; q < 3; q++)
                    {
                        float y = UnityEngine.Random.Range(0f, H);
                        float xOff = UnityEngine.Random.Range(-24f, 24f);
                        Color pc = Palette[2]; // 黄丝
                        Fill(new Rect(xOff, y, W, 2f), new Color(pc.r, pc.g, pc.b, 0.12f * enterAlpha));
                    }
                }

                // 进入动画：短暂白闪 + 彩色干扰条 + 上下两条向中间收拢的青色线
                if (enter < 1f)
                {
                    // Flash strength falls quadratically from 1 to 0 across the entry animation.
                    float flash = Mathf.Pow(1f - enter, 2f);
                    Fill(new Rect(0f, 0f, W, H), new Color(1f, 1f, 1f, 0.45f * flash));
                    for (int q = 0; q < 3; q++)
                    {
                        float y = UnityEngine.Random.Range(0f, H);
                        float barH = UnityEngine.Random.Range(4f, 26f);
                        Color bc = Palette[UnityEngine.Random.Range(0, Palette.Length)];
                        Fill(new Rect(UnityEngine.Random.Range(-30f, 30f), y, W, barH), new Color(bc.r, bc.g, bc.b, 0.25f * flash));
                    }
                    // lineOff shrinks from half the shorter screen side to 0 as enter goes from 0
                    // to 1. The top line moves from y = min/2 up to 0, and the bottom line from H
                    // − min/2 − 3 down to H − 3. On a 1080-high screen at enter 0.5, lineOff is
                    // 270.
                    float lineOff = Mathf.Min(W, H) * (0.5f - enter * 0.5f);
                    Color lc = Palette[0];
                    Fill(new Rect(0f, lineOff, W, 3f), new Color(lc.r, lc.g, lc.b, 0.5f * flash));
                    Fill(new Rect(0f, H - lineOff - 3f, W, 3f), new Color(lc.r, lc.g, lc.b, 0.5f * flash));
                }

                // 角落 HUD 框
                float cornerLen = Mathf.Min(W, H) * 0.08f;
                // Corner squares are a sixth of the arm length but at least 6 px. At 1080 px
                // height the arm is 86.4 px and the square 14.4 px.
                float cornerBs = Mathf.Max(6f, cornerLen / 6f);
                // dx and dy of ±1 point each corner's marks inward from that screen corner.
                DrawCorner(0f, 0f, 1f, 1f, cornerBs, cornerLen, enterAlpha, seg);
                DrawCorner(W, 0f, -1f, 1f, cornerBs, cornerLen, enterAlpha, seg);
                DrawCorner(0f, H, 1f, -1f, cornerBs, cornerLen, enterAlpha, seg);
                DrawCorner(W, H, -1f, -1f, cornerBs, cornerLen, enterAlpha, seg);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks four colors at 0.35 units per second, lerping between neighbors and wrapping from
        /// pink back to cyan, so a full cycle takes 4 / 0.35 ≈ 11.4 s. For t = 5, pos = 1.75, which
        /// is 75% of the way from gold to purple.
        /// </summary>
        private static Color Cycle(float t)
        {
            Color[] pal =
            {
                new Color(0.02f, 0.85f, 0.91f), // 青
                new Color(1.00f, 0.93f, 0.04f), // 金
                new Color(0.55f, 0.20f, 1.00f), // 紫
                new Color(1.00f, 0.35f, 0.75f), // 粉
            };
            float speed = 0.35f;                  // 切换速度
            float pos = Mathf.Repeat(t * speed, pal.Length);
            int idx = (int)pos;
            float frac = pos - idx;
            // Repeat keeps idx in 0..3, and the modulo on idx + 1 wraps the last color back to the
            // first.
            return Color.Lerp(pal[idx % pal.Length], pal[(idx + 1) % pal.Length], frac);
        }

        // 边框：从外向内用两种颜色混合，在承接处形成柔和过渡
        private static void DrawEdge(Rect area, float maxAlpha, bool horizontal, bool fromStart, float phase)
        {
            // 对应边框的主色与一个与之相邻的辅助色，实现无缝流畅过渡
            Color col = Cycle(phase);
            Color col2 = Cycle(phase + 0.9f);
            float total = horizontal ? area.height : area.width;
            int segments = 28;
            float chunk = total / segments;

            // The band is cut into 28 strips; i = 28 has zero alpha and is skipped. Alpha falls
            // with (1 − frac)^2.4 from the screen edge inward, so at frac 0.5 it is about 19% of
            // maxAlpha.
            for (int i = 0; i <= segments; i++)
            {
                float frac01 = (float)i / segments;
                float alpha = maxAlpha * (Mathf.Pow(1f - frac01, 2.4f));
                if (alpha <= 0.005f) continue;

                Color c = Color.Lerp(col, col2, frac01);
                float offset = i * chunk;

                if (horizontal)
                {
                    // On the far edge, strips are laid out backward from yMax so strip 0 always
                    // touches the screen edge. The extra pixel on each strip overlaps its
                    // neighbor.
                    float y = fromStart ? (area.y + offset) : (area.yMax - offset - chunk);
                    Fill(new Rect(area.x, y, area.width, chunk + 1f), new Color(c.r, c.g, c.b, alpha));
                }
                else
                {
                    float x = fromStart ? (area.x + offset) : (area.xMax - offset - chunk);
                    Fill(new Rect(x, area.y, chunk + 1f, area.height), new Color(c.r, c.g, c.b, alpha));
                }
            }
        }

        /// <summary>
        /// Draws three squares stepping diagonally inward from (cx, cy) by bs each, dimming by a
        /// third per step, plus a horizontal arm of length len on the outermost step. When a
        /// direction is negative, px/py pull the square back by bs so it stays on screen.
        /// </summary>
        private static void DrawCorner(float cx, float cy, float dx, float dy,
            float bs, float len, float a, int tb)
        {
            // 三层色阶从外向中心平滑混合
            for (int i = 0; i < 3; i++)
            {
                float li = 1f - (i / 3f);
                // 颜色相对于时间缓慢流动
                float cpos = Time.unscaledTime + i * 0.2f;
                Color col = Cycle(cpos);
                float la = a * li * 0.95f;
                float x = cx + dx * i * bs;
                float y = cy + dy * i * bs;
                float px = dx > 0 ? x : x - bs, py = dy > 0 ? y : y - bs;
                Fill(new Rect(px, py, bs + 1f, bs + 1f), new Color(col.r, col.g, col.b, la));

                // 外层加一条短横线
                if (i == 0)
                {
                    float hx = dx > 0 ? cx : cx - len;
                    float hy = dy > 0 ? cy : cy - bs;
                    Fill(new Rect(hx, hy, len, bs), new Color(col.r, col.g, col.b, la * 0.85f));
                }
            }
        }
    }

    /// <summary>
    /// 非致命伤害照常结算；致命伤害时尝试救援；救援无敌期间阻断伤害与死亡。
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Hurt", new Type[] { typeof(int), typeof(bool), typeof(int), typeof(bool) })]
    internal static class PatchHurtInvincible
    {
        // Harmony prefix; returning false skips the original Hurt. Damage marked by ApplyingCost
        // always passes. While RescueInvincible is set, every Hurt call on any PlayerHealth is
        // dropped, with a log at most once per second. Otherwise only a hit on the local avatar
        // that would bring health to 0 or below leads to a rescue attempt.
        private static bool Prefix(PlayerHealth __instance, int damage)
        {
            try
            {
                if (Plugin.ApplyingCost) return true;

                if (Plugin.RescueInvincible)
                {
                    if (Time.unscaledTime - Plugin._lastBlockLog > 1f)
                    {
                        Plugin._lastBlockLog = Time.unscaledTime;
                        Plugin.Log.LogInfo("救援无敌：已跳过 " + damage + " 点伤害");
                    }
                    return false;
                }

                if (__instance == null || damage <= 0) return true;

                // playerAvatar is looked up with both public and non-public flags, so it is found
                // whatever its visibility.
                var af = __instance.GetType().GetField("playerAvatar",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                var avatar = af != null ? af.GetValue(__instance) as PlayerAvatar : null;
                if (avatar == null || PlayerAvatar.instance != avatar) return true;

                int cur = Plugin.GetInt(__instance, "health", 100);
                // At 30 health a 30-point hit leaves 0 and counts as lethal, while a 29-point hit
                // leaves 1 and is applied normally.
                if (cur - damage > 0) return true;
                if (Plugin.TryRescueFromLethal(avatar)) return false;
            }
            catch
            {
            }

            // Any exception, or a rescue that is not granted, lets the original damage run.
            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeath", new Type[] { typeof(int) })]
    internal static class PatchPlayerDeathImmunityGuardInvincible
    {
        private static bool Prefix(PlayerAvatar __instance)
        {
            try
            {
                // Checked first, so a death allowed through this flag is never held back by the
                // invincibility window.
                if (Plugin.AllowDeathFromOveruse) return true;
                // During the window only the local avatar's PlayerDeath is skipped.
                if (Plugin.RescueInvincible && PlayerAvatar.instance == __instance) return false;
            }
            catch
            {
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Death", new Type[] { })]
    internal static class PatchHealthDeathImmunity
    {
        // Prefix on PlayerHealth.Death. A death of the local avatar becomes a rescue attempt.
        // Deaths of other avatars, failed rescues and exceptions let the original run.
        private static bool Prefix(PlayerHealth __instance)
        {
            try
            {
                if (Plugin.AllowDeathFromOveruse) return true;
                var af = __instance.GetType().GetField("playerAvatar",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                var avatar = af != null ? af.GetValue(__instance) as PlayerAvatar : null;
                if (avatar == null || PlayerAvatar.instance != avatar) return true;

                if (Plugin.TryRescueFromLethal(avatar)) return false;
            }
            catch
            {
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeath", new Type[] { typeof(int) })]
    internal static class PatchPlayerDeathImmunity
    {
        // A second prefix on the same PlayerDeath method. Unlike the guard above, it does not need
        // the rescue window and asks TryRescueFromLethal directly. If either prefix returns false,
        // the original is skipped.
        private static bool Prefix(PlayerAvatar __instance)
        {
            try
            {
                if (Plugin.AllowDeathFromOveruse) return true;
                if (__instance == null) return true;
                // Like the guard above, this one acts only for the local avatar.
                if (PlayerAvatar.instance != __instance) return true;

                if (Plugin.TryRescueFromLethal(__instance)) return false;
            }
            catch
            {
            }

            return true;
        }
    }
}
