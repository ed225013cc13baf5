// Stand-in for the Unity engine: what a camera renders into and how, the per-renderer lighting
// switches (UnityEngine.Rendering) and mesh building. No renderer: each keeps the values it is given.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }

    public enum LightProbeUsage { Off, BlendProbes }

    public enum ReflectionProbeUsage { Off, BlendProbes }

    public enum BlendMode { One = 1, SrcAlpha = 5 }

    public enum CullMode { Off, Front }
}

namespace UnityEngine
{
    public partial class RenderTexture : Texture
    {
    }

    public partial class Camera
    {
        public bool allowMSAA { get; set; } = true;

        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public int targetDisplay { get; set; }

        public RenderTexture targetTexture { get; set; }

        public Matrix4x4 projectionMatrix { get; set; } = Matrix4x4.identity;

        public Matrix4x4 worldToCameraMatrix { get; set; } = Matrix4x4.identity;
    }

    public partial class Renderer
    {
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;

        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
    }

    public partial class Mesh
    {
        /// <summary>The stand-in has no bounds to skip: calculateBounds changes nothing.</summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh);
    }
}
