// Stand-in for the Unity engine: colliders and the overlap query. No physics engine: a collider is a
// point at its transform, found by Physics.OverlapSphere when within its radius.
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Collide = 2 }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }
    }

    public static partial class Physics
    {
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>Enabled colliders on active objects in the layer mask within the sphere.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && (triggers || !c.isTrigger) && (layerMask & (1 << c.gameObject.layer)) != 0)
                .Where(c => Vector3.Distance(c.transform.position, position) <= radius)
                .ToArray();
        }
    }
}
