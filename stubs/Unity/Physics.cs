// Stand-in for the Unity engine (UnityEngine): colliders, layers and the overlap query, as boxes.
// Not the engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => transform.WorldBox(center, size);
    }

    public class Rigidbody : Component
    {
    }

    public class LODGroup : Component
    {
    }

    public static class Physics
    {
        /// <summary>
        /// Each collider counts as the axis-aligned box of its bounds, where Unity tests the
        /// collider's real shape; UseGlobal lets triggers through just as Collide does, which
        /// matches Unity only while Physics.queriesHitTriggers is true.
        /// </summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
                                                QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider collider in Resources.FindObjectsOfTypeAll<Collider>())
            {
                if (count >= results.Length)
                {
                    break;
                }
                if (!collider.enabled || !collider.gameObject.activeInHierarchy
                    || (layerMask & (1 << collider.gameObject.layer)) == 0
                    || (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                Bounds box = collider.bounds;
                Vector3 closest = Vector3.Min(Vector3.Max(position, box.min), box.max);
                if ((closest - position).sqrMagnitude <= radius * radius)
                {
                    results[count++] = collider;
                }
            }
            return count;
        }
    }

    public static class LayerMask
    {
        // The layer table of this stand-in: the engine's first layers and the game's named ones.
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 },
            { "character", 9 }, { "piece", 10 }, { "terrain", 11 }, { "item", 12 }, { "character_net", 14 },
            { "static_solid", 15 }, { "character_ghost", 17 }
        };

        public static int NameToLayer(string layerName) => Layers.TryGetValue(layerName, out int layer) ? layer : -1;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                if (Layers.TryGetValue(layerName, out int layer))
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }
}
