// Stand-in for the engine's physics queries and render components: colliders found by distance
// and layer, named layers, and line, mesh and material components that only keep their data.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>How far the collider reaches from its object's position.</summary>
        public float radius { get; set; } = 0.5f;
    }

    public static class LayerMask
    {
        private static readonly List<string> Names = new List<string> { "Default" };

        /// <summary>A layer's index; a name seen for the first time gets the next free index.</summary>
        public static int NameToLayer(string name)
        {
            // A name that is not yet known gets a new index here, while Unity returns -1 for an
            // undefined layer and never adds one.
            int i = Names.IndexOf(name);
            if (i >= 0) return i;
            Names.Add(name);
            return Names.Count - 1;
        }

        public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (mask, n) => mask | 1 << NameToLayer(n));
    }

    public static class Physics
    {
        /// <summary>The active colliders on the layers in the mask that reach into the sphere, nearest first.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Each collider is treated as a sphere of its radius, and the results come sorted
            // nearest first, which Unity does not promise. UseGlobal drops triggers here, while
            // Unity's default global setting lets queries hit them.
            var hits = GameObject.All.Where(g => g.activeInHierarchy && (layerMask & 1 << g.layer) != 0)
                .SelectMany(g => g.GetComponents<Collider>())
                .Where(c => c.enabled && (!c.isTrigger || queryTriggerInteraction == QueryTriggerInteraction.Collide))
                .Select(c => (c, d: Vector3.Distance(c.transform.position, position) - c.radius))
                .Where(h => h.d <= radius).OrderBy(h => h.d).Take(results.Length).ToList();
            for (int i = 0; i < hits.Count; i++) results[i] = hits[i].c;
            return hits.Count;
        }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public class Material : Object
    {
        public Color color { get; set; } = Color.white;
    }

    public class Mesh : Object
    {
        public bool isReadable { get; set; } = true;
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Bounds bounds { get; private set; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var min = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
            var max = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unity's mesh getter gives the filter its own copy of the mesh, but this stub returns the
        /// shared mesh itself.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, value);
        }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public void SetPositions(Vector3[] positions) => System.Array.Copy(positions, _positions, System.Math.Min(positions.Length, _positions.Length));
    }

    /// <summary>Every object of a type that the engine has loaded; here the materials and meshes made so far.</summary>
    public static class Resources
    {
        internal static readonly List<Object> Loaded = new List<Object> { new Material { name = "Default-Line" } };
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Loaded.OfType<T>().Concat(GameObject.All.SelectMany(g => g.GetComponents<T>())).ToArray();
    }

    public static class ColorUtility
    {
        /// <summary>Reads "#RRGGBB" or "#RRGGBBAA".</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = Color.white;
            if (string.IsNullOrEmpty(htmlString)) return false;
            string s = htmlString.Trim();
            // Only these two hex forms are accepted here, while Unity also takes #RGB, #RGBA and
            // color names.
            if (!s.StartsWith("#") || (s.Length != 7 && s.Length != 9)) return false;
            if (!uint.TryParse(s.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out uint v)) return false;
            if (s.Length == 7) v = v << 8 | 0xFF;
            color = new Color((v >> 24 & 0xFF) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
