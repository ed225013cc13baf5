// Stand-in for the Unity engine: TrailRenderer and Gradient. No renderer: they keep the values the code sets.
namespace UnityEngine
{
    public enum LineAlignment { View = 0 }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public partial class Gradient
    {
        /// <summary>
        /// A new Gradient here has no keys; Unity's starts with opaque white keys at both ends.
        /// </summary>
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];

        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public partial class TrailRenderer : Renderer
    {
        public LineAlignment alignment { get; set; }

        public float time { get; set; } = 5f;

        public float minVertexDistance { get; set; } = 0.1f;

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public bool autodestruct { get; set; }

        public bool emitting { get; set; } = true;

        public Gradient colorGradient { get; set; } = new Gradient();
    }
}
