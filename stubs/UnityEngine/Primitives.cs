// Stand-in for the Unity engine: the colliders GameObject.CreatePrimitive gives a primitive, a renderer's
// bounds and a texture's pixels.
namespace UnityEngine
{
    public partial class CapsuleCollider : Collider
    {
    }

    public partial class MeshCollider : Collider
    {
    }

    public partial class Renderer
    {
        /// <summary>World bounds of the mesh (its filter's, or a skinned renderer's), else a point at the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                return new Bounds(transform.TransformPoint(mesh.bounds.center), Vector3.Scale(mesh.bounds.size, transform.lossyScale));
            }
        }
    }

    public partial struct Bounds
    {
        public void Encapsulate(Bounds other)
        {
            Vector3 min = Vector3.Min(this.min, other.min);
            Vector3 max = Vector3.Max(this.max, other.max);
            center = (min + max) / 2f;
            size = max - min;
        }
    }

    public partial class Texture2D
    {
        private Color[] pixels;

        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }
}
