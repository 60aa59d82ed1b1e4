// Stand-in for the game engine's physics (UnityEngine): box colliders, layers and raycasts against
// every active collider in the scene. Not the engine itself.
using System;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public abstract class Collider : Component
    {
        /// <summary>Distance along a unit ray to where it enters the collider; a ray that starts inside does not hit.</summary>
        internal abstract bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size;

        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            // Into the box's own space, where it is axis-aligned.
            Quaternion back = Quaternion.Inverse(transform.rotation);
            Vector3 o = back * (origin - transform.position) - center, d = back * direction;
            float[] from = { o.x, o.y, o.z }, dir = { d.x, d.y, d.z }, half = { size.x / 2f, size.y / 2f, size.z / 2f };
            float enter = float.MinValue, exit = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-7f)
                {
                    if (Math.Abs(from[i]) > half[i]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (-half[i] - from[i]) / dir[i], t2 = (half[i] - from[i]) / dir[i];
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            distance = enter;
            return enter <= exit && enter >= 0f && enter <= maxDistance;
        }
    }

    public static class Physics
    {
        /// <summary>Fills hits with every collider on the ray, in no set order; returns how many.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask)
        {
            direction = direction.normalized;
            int count = 0;
            foreach (var go in GameObject.Scene)
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (var component in go.components)
                    if (count < results.Length && component is Collider col && col.Raycast(origin, direction, maxDistance, out float d))
                        results[count++] = new RaycastHit { collider = col, distance = d, point = origin + direction * d };
            }
            return count;
        }
    }

    public static class LayerMask
    {
        static readonly string[] Layers =
            { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "character", "piece", "terrain", "item", "static_solid", "Default_small" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
