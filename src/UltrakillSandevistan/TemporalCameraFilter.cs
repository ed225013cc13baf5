/*
 * Draws a full-screen tinted overlay in front of the camera on the same GameObject, using a quad
 * parented to that camera and textured with a generated mask that is more opaque toward the edges.
 * Awake builds the mask, material and hidden quad; Configure then shows or hides the quad and,
 * while it is shown, resizes it to fill the view and sets its tint and alpha. SetTint only stores
 * the colour for the next Configure call.
 */
using UnityEngine;
namespace UltrakillSandevistan
{
    internal sealed class TemporalCameraFilter : MonoBehaviour
    {
        private Camera _camera;
        private GameObject _overlay;
        private Material _material;
        private Texture2D _mask;
        private MeshRenderer _renderer;
        private Color _tint = new Color(0.08f, 0.68f, 1.0f, 1.0f);
        private void Awake()
        {
            _camera = GetComponent<Camera>();
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            // Without a camera or shader the component disables itself and leaves the fields null,
            // so Configure returns at once.
            if (_camera == null || shader == null) { Debug.LogWarning("Sandevistan world filter needs a camera and a supported transparent shader."); enabled = false; return; }
            _mask = CreateMask();
            // Queue 3500 draws after Unity's standard transparent queue at 3000.
            _material = new Material(shader) { name = "SandevistanWorldFilter", renderQueue = 3500, hideFlags = HideFlags.HideAndDontSave, mainTexture = _mask };
            _overlay = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _overlay.name = "SandevistanWorldFilterOverlay";
            _overlay.layer = FindCameraLayer(_camera);
            _overlay.transform.SetParent(_camera.transform, false);
            _overlay.transform.localRotation = Quaternion.identity;
            _overlay.GetComponent<Collider>().enabled = false;
            _renderer = _overlay.GetComponent<MeshRenderer>();
            _renderer.sharedMaterial = _material;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _overlay.SetActive(false);
        }
        public void SetTint(Color tint) { _tint = tint; }
        public void Configure(bool active, float strength, float activationAge)
        {
            if (_overlay == null || _material == null || _camera == null) return;
            bool show = active && strength > 0.0f;
            if (_overlay.activeSelf != show) _overlay.SetActive(show);
            if (!show) return;
            // Example: a near plane of 0.3 gives 0.3 + max(0.01, 0.006) = 0.31; with a 90 degree
            // FOV the height is 2 * 0.31 * tan 45 = 0.62, and the width is 0.62 times the aspect.
            float distance = _camera.nearClipPlane + Mathf.Max(0.01f, _camera.nearClipPlane * 0.02f);
            float height = 2.0f * distance * Mathf.Tan(_camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            _overlay.transform.localPosition = Vector3.forward * distance;
            _overlay.transform.localScale = new Vector3(height * _camera.aspect, height, 1.0f);
            // ripple swings between 0.84 and 1.0, while intro starts at 1.35 on activation and
            // decays toward 1, so a strength of 0.32 peaks near 0.43.
            float ripple = 0.92f + 0.08f * Mathf.Sin(Time.unscaledTime * 2.4f);
            float intro = 1.0f + 0.35f * Mathf.Exp(-Mathf.Max(0.0f, activationAge) * 5.0f);
            float alpha = Mathf.Clamp01(strength * ripple * intro);
            _material.SetColor("_Color", new Color(_tint.r, _tint.g, _tint.b, alpha));
        }
        private void OnDestroy()
        {
            if (_overlay != null) Object.Destroy(_overlay);
            if (_material != null) Object.Destroy(_material);
            if (_mask != null) Object.Destroy(_mask);
        }
        private static int FindCameraLayer(Camera camera)
        {
            int preferred = camera.gameObject.layer;
            // Uses the camera's own layer when the camera renders it, else the lowest layer in its
            // culling mask, so that the quad is drawn.
            if ((camera.cullingMask & (1 << preferred)) != 0) return preferred;
            for (int i = 0; i < 32; i++) if ((camera.cullingMask & (1 << i)) != 0) return i;
            return 0;
        }
        private static Texture2D CreateMask()
        {
            const int size = 128;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "SandevistanTemporalMask", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                float ny = (y + 0.5f) / size * 2.0f - 1.0f;
                for (int x = 0; x < size; x++)
                {
                    float nx = (x + 0.5f) / size * 2.0f - 1.0f;
                    float distance = Mathf.Sqrt(nx * nx + ny * ny);
                    // Alpha rises from 0.24 inside radius 0.2 to 0.82 past radius 1.35 in the
                    // corners, plus 0.08 on every sixth row starting at row 0.
                    float peripheral = Mathf.SmoothStep(0.0f, 1.0f, (distance - 0.20f) / (1.35f - 0.20f));
                    float scan = y % 6 == 0 ? 0.08f : 0.0f;
                    float alpha = Mathf.Clamp01(0.24f + peripheral * 0.58f + scan);
                    pixels[y * size + x] = new Color(1.0f, 1.0f, 1.0f, alpha);
                }
            }
            texture.SetPixels(pixels);
            // The second argument drops the CPU copy of the pixels after upload.
            texture.Apply(false, true);
            return texture;
        }
    }
}
