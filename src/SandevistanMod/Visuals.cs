/*
 * Draws the chiplet's visual effects around one slime. SandevistanLook follows the slime's
 * renderer each frame and, while it moves fast enough, spawns afterimage ghosts plus glowing
 * halos, with a different palette once psychosis is flagged. Each ghost or halo is a standalone
 * SandevistanGhost that fades, rescales and destroys itself, and it owns any material copy it was
 * given. EquipScene is a self-timed 1.75-second animation that Create starts: a chip falls onto
 * the slime, then a flash, rings, a spine and nerve pulses follow on a fixed schedule. None of the
 * spawned objects are parented to the slime; each copies its position at spawn time.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SandevistanMod
{
    // Motion presentation around the slime:
    //   - SpriteRenderer ghosts painted through the player material
    //   - a soft halo behind every ghost
    //   - different ghost colours once Psychosis sets in
    internal sealed class SandevistanLook : MonoBehaviour
    {
        /// <summary>
        /// Held from Create; a missing state, slime or renderer makes Update destroy the look
        /// object.
        /// </summary>
        private SandeState state;
        private SlimeController slime;
        private SpriteRenderer ren;
        /// <summary>
        /// The player's material, copied per ghost so tinting never touches the slime's own
        /// material.
        /// </summary>
        private Material mat;

        // Own motion streak trigger (independent of game FX hooks)
        private Vector3 lastPos;
        /// <summary>
        /// Cleared whenever the slime is hidden, so speed is never measured across a gap.
        /// </summary>
        private bool hasLastPos;
        /// <summary>
        /// Counts down only on frames fast enough to leave a trail.
        /// </summary>
        private float ghostTimer;

        private bool psycho;
        private bool ending;

        /// <summary>
        /// Reads the slime's spriteRen field, whose SpriteRenderer is both followed and copied.
        /// </summary>
        private static readonly FieldRef<SlimeController, SpriteRenderer> slimeRenRef =
            new FieldRef<SlimeController, SpriteRenderer>("spriteRen");

        /// <summary>
        /// Renderer and material stay null when the state has no slime, and EquipScene.Create then
        /// returns without playing.
        /// </summary>
        public static SandevistanLook Create(SandeState s)
        {
            var go = new GameObject("SandevistanLook");
            var look = go.AddComponent<SandevistanLook>();
            look.state = s;
            look.slime = s.Slime;
            look.ren = look.slime != null ? slimeRenRef.Invoke(look.slime) : null;
            look.mat = look.slime != null ? look.slime.GetPlayerMaterial() : null;
            EquipScene.Create(look.ren);
            return look;
        }

        public void OnPsychosis()
        {
            psycho = true;
        }

        public void OnMaxTac()
        {
            // Passes the state and renderer on to MaxTacScene.
            MaxTacScene.Create(state, ren);
        }

        public void End(bool crashed)
        {
            // Only the first call acts, so a crash followed by a plain end spawns at most one red
            // ghost.
            if (ending)
                return;
            ending = true;
            // A crash leaves a red afterimage that lingers for 0.6 s.
            if (crashed && ren != null)
                SpawnGhost(new Color(1f, 0.1f, 0.15f, 0.9f), Vector3.zero, 0.6f);
            // The short delay lets this frame finish before the object goes.
            Destroy(gameObject, 0.05f);
        }

        // ------------------------------------------------------------------ update

        private bool SlimeVisible =>
            ren != null && ren.enabled && ren.gameObject.activeInHierarchy;

        private void Update()
        {
            if (ending)
                return;
            // The look removes itself once the slime or its renderer is gone.
            if (state == null || slime == null || slime.IsDestroyed || ren == null)
            {
                Destroy(gameObject);
                return;
            }

            float dt = Time.deltaTime;
            // Hidden slimes and paused frames skip spawning and forget the last position.
            if (!SlimeVisible || dt <= 0f)
            {
                hasLastPos = false;
                return;
            }

            Vector3 pos = ren.transform.position;
            // Speed is in world units per second; the first visible frame reads 0 and returns
            // below.
            float speed = hasLastPos ? (pos - lastPos).magnitude / dt : 0f;
            lastPos = pos;
            hasLastPos = true;

            // For example, 0.1 units in a 0.016 s frame is 6.25 and trails, while 8 units in one
            // frame at 60 fps is 480 and is treated as a jump.
            if (speed < 5f || speed > 400f)
            {
                return; // too slow, or a jump
            }

            ghostTimer -= dt;
            if (ghostTimer > 0f)
            {
                return;
            }
            // At 60 fps (dt about 0.0167) the timer goes 0.03, 0.013, -0.003, so a ghost spawns
            // every second fast frame.
            ghostTimer = 0.03f;

            if (!psycho)
            {
                // Cycling cyan-to-violet ghost.
                float hue = Mathf.Lerp(0.47f, 0.8f,
                    Mathf.PingPong(Time.time * 1.3f, 1f));

                Color a = Color.HSVToRGB(hue, 1f, 1f);
                a.a = 1f;
                SpawnGhost(a, Vector3.zero, 0.38f);
                return;
            }

            // Psychosis: random red / magenta / white ghosts, sometimes a jittered cyan one.
            float roll = UnityEngine.Random.value;
            // Roughly 45% red, 30% magenta and 25% white.
            Color c = roll < 0.45f ? new Color(1f, 0.05f, 0.25f, 1f)
                : roll < 0.75f ? new Color(1f, 0.15f, 0.9f, 1f)
                : new Color(1f, 1f, 1f, 1f);
            SpawnGhost(c, Vector3.zero, 0.4f);
            // Half the time an extra short-lived cyan ghost appears up to 0.55 units off centre.
            if (UnityEngine.Random.value < 0.5f)
            {
                Vector2 jitter = UnityEngine.Random.insideUnitCircle * 0.55f;
                SpawnGhost(new Color(0f, 1f, 1f, 1f), new Vector3(jitter.x, jitter.y, 0f), 0.26f);
            }
        }

        private void SpawnGhost(Color tint, Vector3 offset, float life)
        {
            var go = new GameObject("SandevistanGhost");
            // The ghost has no parent, so it keeps this world pose while the slime moves on.
            go.transform.SetPositionAndRotation(ren.transform.position + offset,
                ren.transform.rotation);
            // lossyScale becomes localScale because the ghost has no parent.
            go.transform.localScale = ren.transform.lossyScale;
            var ghostRen = go.AddComponent<SpriteRenderer>();
            ghostRen.sprite = ren.sprite;
            ghostRen.flipX = ren.flipX;

            Material instanced = null;
            if (mat != null)
            {
                // Each ghost gets its own copy, painted here and repainted as it fades, then
                // destroyed by that ghost.
                instanced = new Material(mat);
                SandevistanGhost.Paint(instanced, tint, 1f);
            }
            // Without a player material the ghost shares the slime's material and Init receives
            // null, so nothing is destroyed later.
            ghostRen.sharedMaterial = instanced != null ? instanced : ren.sharedMaterial;
            ghostRen.sortingLayerID = ren.sortingLayerID;
            // The ghost draws 3 orders behind the slime and its halo 4 behind, so the halo sits
            // under the ghost.
            ghostRen.sortingOrder = ren.sortingOrder - 3;

            var ghost = go.AddComponent<SandevistanGhost>();
            ghost.Init(tint, life, instanced);

            // Soft halo behind the ghost.
            var halo = new GameObject("SandevistanHalo");
            halo.transform.position = ren.transform.position + offset;
            var hr = halo.AddComponent<SpriteRenderer>();
            hr.sprite = Art.Glow();
            hr.sortingLayerID = ren.sortingLayerID;
            hr.sortingOrder = ren.sortingOrder - 4;
            // Height is clamped to 0.6–6 and doubled plus: a 1-unit slime gives worldH 2.1 and a
            // halo scale of about 3.28 on the 0.64-unit glow.
            float worldH = Mathf.Clamp(ren.bounds.size.y, 0.6f, 6f) * 2.1f;
            halo.transform.localScale = Vector3.one * (worldH / 0.64f);
            var gh = halo.AddComponent<SandevistanGhost>();
            // The halo outlives its ghost by 15%.
            gh.InitHalo(tint, life * 1.15f);
        }
    }

    // One-shot fade-out ghost copy (or the luminous aura when halo == true).
    internal sealed class SandevistanGhost : MonoBehaviour
    {
        private SpriteRenderer sr;
        private Material ghostMat;
        private Color tint;
        /// <summary>
        /// Init or InitHalo replaces this default, with a floor of 0.05 s.
        /// </summary>
        private float life = 0.3f;
        private float t;
        private Vector3 scale0;
        private bool halo;

        private static readonly int ShadowId = Shader.PropertyToID("_ShadowColor");
        private static readonly int MainId = Shader.PropertyToID("_MainColor");
        private static readonly int ReflId = Shader.PropertyToID("_ReflectionColour");

        /// <summary>
        /// Sets only the shader colours the material has: shadow at 0.85x the tint, main at 1.25x,
        /// and a reflection 65% toward white at 1.3x, all at the given alpha.
        /// </summary>
        public static void Paint(Material m, Color tint, float alpha)
        {
            if (m == null)
            {
                return;
            }
            if (m.HasProperty(ShadowId))
            {
                m.SetColor(ShadowId, new Color(tint.r * 0.85f, tint.g * 0.85f, tint.b * 0.85f, alpha));
            }
            if (m.HasProperty(MainId))
            {
                m.SetColor(MainId, new Color(tint.r * 1.25f, tint.g * 1.25f, tint.b * 1.25f, alpha));
            }
            if (m.HasProperty(ReflId))
            {
                Color refl = Color.Lerp(tint, Color.white, 0.65f);
                m.SetColor(ReflId, new Color(refl.r * 1.3f, refl.g * 1.3f, refl.b * 1.3f, alpha));
            }
        }

        public void InitHalo(Color color, float lifetime)
        {
            halo = true;
            tint = color;
            life = Mathf.Max(0.05f, lifetime);
        }

        public void Init(Color color, float lifetime, Material material)
        {
            tint = color;
            life = Mathf.Max(0.05f, lifetime);
            ghostMat = material;
        }

        /// <summary>
        /// Runs before the first Update, after Init, so scale0 is the scale the spawner set.
        /// </summary>
        private void Start()
        {
            sr = GetComponent<SpriteRenderer>();
            scale0 = transform.localScale;
        }

        private void Update()
        {
            t += Time.deltaTime;
            // f is the fraction of life used; reaching 1 destroys the object.
            float f = t / life;
            if (f >= 1f || sr == null)
            {
                Destroy(gameObject);
                return;
            }

            // ease-out: stays bright, then drains
            float alpha = tint.a * Mathf.Pow(1f - f, 0.7f);
            // Alpha eases out as (1 - f)^0.7: at f = 0.5 it is about 0.62 of the tint's alpha.
            if (halo)
            {
                // Halos dim to 55% of that alpha and grow by up to 25%.
                sr.color = new Color(tint.r, tint.g, tint.b, alpha * 0.55f);
                transform.localScale =
                    scale0 * (1f + 0.25f * f);
            }
            else
            {
                // The renderer stays white so the colour comes only from the painted material; the
                // ghost also shrinks by up to 12%.
                sr.color = new Color(1f, 1f, 1f, alpha);
                Paint(ghostMat, tint, alpha);
                transform.localScale = scale0 * (1f - 0.12f * f);
            }
        }

        private void OnDestroy()
        {
            // Only the per-ghost copy is stored here, so the slime's shared material is never
            // destroyed.
            if (ghostMat != null)
            {
                Destroy(ghostMat);
            }
        }
    }

    // Equip presentation: the chiplet falls from above, buries into the slime,
    // then nerves are driven down the spine before the clock starts.
    internal sealed class EquipScene : MonoBehaviour
    {
        /// <summary>
        /// The chip docks at 0.55 s, and the object destroys itself at 1.75 s.
        /// </summary>
        private const float DockAt = 0.55f;
        private const float Total = 1.75f;

        private SpriteRenderer slimeRen;
        private Sprite spineSprite;
        private SpriteRenderer chip;
        private SpriteRenderer chipHalo;
        private SpriteRenderer flash;
        private SpriteRenderer ring1;
        private SpriteRenderer ring2;
        private SpriteRenderer spine;
        private readonly SpriteRenderer[] nerves = new SpriteRenderer[4];
        private float t;
        private float u = 1f;
        private Vector3 pos;
        private bool docked;

        public static void Create(SpriteRenderer ren)
        {
            if (ren == null)
            {
                return;
            }
            new GameObject("SandevistanEquip").AddComponent<EquipScene>().Init(ren);
        }

        private void Init(SpriteRenderer ren)
        {
            slimeRen = ren;
            // u is the slime's clamped height, used as the size unit for every offset and scale
            // below.
            u = Mathf.Clamp(ren.bounds.size.y, 0.6f, 6f);
            pos = ren.transform.position;
            int layer = ren.sortingLayerID;
            // All parts draw 6 to 9 orders above the slime, so the effect covers it.
            int order = ren.sortingOrder + 6;

            var chipSprite = Art.Png("sandy_chip.png", new Vector2(0.5f, 0.5f));
            spineSprite = Art.Png("sandy_spine.png", new Vector2(0.5f, 1f));
            var hidden = Color.clear;

            spine = Art.Sr("Spine", transform, spineSprite, layer, order, hidden);
            chipHalo = Art.Sr("ChipHalo", transform, Art.Glow(), layer, order + 1, hidden);
            chip = Art.Sr("Chip", transform, chipSprite, layer, order + 2, hidden);
            flash = Art.Sr("Flash", transform, Art.Glow(), layer, order + 3, hidden);
            ring1 = Art.Sr("Ring1", transform, Art.Ring(), layer, order + 3, hidden);
            ring2 = Art.Sr("Ring2", transform, Art.Ring(), layer, order + 3, hidden);
            for (int i = 0; i < nerves.Length; i++)
            {
                nerves[i] = Art.Sr("Nerve" + i, transform, Art.Glow(), layer, order + 2, hidden);
            }
            // Laying out frame zero here means the clear, placed sprites never show at a default
            // pose.
            Frame();
        }

        private static float EaseOut(float x)
        {
            // Cubic ease-out: 0.5 maps to 0.875, and times before a phase clamp to 0.
            x = Mathf.Clamp01(x);
            return 1f - (1f - x) * (1f - x) * (1f - x);
        }

        private static Color WithAlpha(Color c, float a) =>
            new Color(c.r, c.g, c.b, Mathf.Clamp01(a));

        private void Update()
        {
            t += Time.deltaTime;
            if (t >= Total)
            {
                Destroy(gameObject);
                return;
            }
            Frame();
        }

        private void Frame()
        {
            // pos follows the slime each frame; if the renderer is gone it keeps the last value.
            if (slimeRen != null)
            {
                pos = slimeRen.transform.position;
            }

            var cyan = new Color(0.1f, 1f, 1f);
            var violet = new Color(0.7f, 0.25f, 1f);

            // CHIP: falls from high above onto the slime's dock point, spinning, with a violet
            // halo; on impact it shrinks and fades as it buries in, and a flash + rings go off.
            Vector3 dock = pos + new Vector3(0f, 0.62f * u, 0f);
            // fall runs 0 to 1 across the first 0.55 s.
            float fall = Mathf.Clamp01(t / DockAt);
            Vector3 chipPos = Vector3.Lerp(pos + new Vector3(0f, 4.2f * u, 0f), dock,
                fall * fall); // accelerates down onto the slime
            // The sideways wobble of 0.16u shrinks to nothing by the time the chip docks.
            chipPos.x += Mathf.Sin(t * 22f) * 0.16f * u * (1f - fall); // settles as it lands
            // buried runs 0 to 1 over the 0.25 s after docking.
            float buried = Mathf.Clamp01((t - DockAt) / 0.25f);
            chip.transform.position = chipPos;
            // The chip turns 1.5 full turns during the fall.
            chip.transform.rotation = Quaternion.Euler(0f, 0f, fall * 540f);
            // The chip shrinks from 1.15u to 0.8u while falling, then to 40% of that as it buries,
            // while fading in over 0.08 s and out as it buries.
            float chipWorld = u * Mathf.Lerp(1.15f, 0.8f, fall) * (1f - 0.6f * buried);
            chip.transform.localScale = Vector3.one * (chipWorld / 1.28f);
            chip.color = WithAlpha(Color.white, Mathf.Clamp01(t / 0.08f) * (1f - buried));

            chipHalo.transform.position = chipPos;
            chipHalo.transform.localScale = Vector3.one * (u * 2.2f / 0.64f);
            chipHalo.color = WithAlpha(violet, 0.75f * Mathf.Clamp01(t / 0.1f) * (1f - buried));
            // The docked flag makes the dock sound play exactly once.
            if (!docked && t >= DockAt)
            {
                docked = true;
                SandeAudio.Play(SandeAudio.Kind.Dock, 1f, 1f);
            }

            // The flash swells from 2.5u to 5.5u wide over 0.32 s while fading from 0.95 alpha.
            float impact = Mathf.Clamp01((t - DockAt) / 0.32f);
            flash.transform.position = dock;
            flash.transform.localScale =
                Vector3.one * (u * Mathf.Lerp(2.5f, 5.5f, impact) / 0.64f);
            flash.color = t >= DockAt ? WithAlpha(new Color(0.85f, 1f, 1f), (1f - impact) * 0.95f) : Color.clear;

            // The first ring expands from the dock point, 0.6u to 7u, over 0.6 s.
            float r1 = Mathf.Clamp01((t - DockAt) / 0.6f);
            ring1.transform.position = dock;
            ring1.transform.localScale =
                Vector3.one * (u * Mathf.Lerp(0.6f, 7f, EaseOut(r1)) / 1.28f);
            ring1.color = t >= DockAt ? WithAlpha(cyan, (1f - r1) * 0.95f) : Color.clear;

            // The second, violet ring starts at 1.2 s around the slime's centre and finishes at
            // 1.7 s, just before the scene ends.
            float r2 = Mathf.Clamp01((t - 1.2f) / 0.5f);
            ring2.transform.position = pos;
            ring2.transform.localScale =
                Vector3.one * (u * Mathf.Lerp(0.8f, 6f, EaseOut(r2)) / 1.28f);
            ring2.color = t >= 1.2f ? WithAlpha(violet, (1f - r2) * 0.8f) : Color.clear;

            // Spine height in world units comes from the sprite, with 3.2 used when it failed to
            // load.
            float spineH = spineSprite != null ? spineSprite.rect.height / spineSprite.pixelsPerUnit : 3.2f;
            // Scales the spine so its full height is 1.7u: with u = 1 and height 3.2 the scale is
            // about 0.53.
            float spineW = u * 1.7f / spineH;
            float grow = EaseOut((t - DockAt) / 0.55f);
            spine.transform.position = pos + new Vector3(0f, 0.8f * u, 0f);
            // The top pivot makes the spine grow downward; the 0.001 floor keeps the y scale above
            // zero before docking.
            spine.transform.localScale = new Vector3(spineW, spineW * Mathf.Max(0.001f, grow), 1f);
            // Before docking the spine is invisible; it flickers between 0.7 and 1.0 until 1.25 s,
            // then fades to 0 by 1.75 s.
            float pulse = t < DockAt ? 0f
                : t < 1.25f
                    ? 0.85f + 0.15f * Mathf.Sin(t * 34f)
                    : Mathf.Clamp01(1f - (t - 1.25f) / 0.5f);
            spine.color = WithAlpha(Color.white, pulse);

            for (int i = 0; i < nerves.Length; i++)
            {
                // Nerves start 0.06 s apart and each travels for 0.5 s, so the last one finishes
                // at 1.23 s.
                float start = DockAt + 0.06f * i;
                float f = (t - start) / 0.5f;
                if (f < 0f || f > 1f)
                {
                    nerves[i].color = Color.clear;
                    continue;
                }
                // x offsets are -0.3u, -0.1u, 0.1u and 0.3u; each nerve runs from the dock height
                // down to 0.6u below the slime.
                Vector3 np = new Vector3(
                    pos.x + (i - (nerves.Length - 1) / 2f) * 0.2f * u,
                    Mathf.Lerp(dock.y, pos.y - 0.6f * u, f),
                    pos.z);
                nerves[i].transform.position = np;
                nerves[i].transform.localScale = Vector3.one * (u * 0.55f / 0.64f);
                // Even nerves are cyan and odd ones violet; sin(πf) makes each brightest halfway
                // down.
                nerves[i].color = WithAlpha(i % 2 == 0 ? cyan : violet,
                    Mathf.Sin(f * Mathf.PI) * 0.95f);
            }
        }
    }
}
