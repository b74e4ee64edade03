// Stand-in for Unity's meshes, renderers, colliders, lights, rendering layers, scenes and URP's
// light data: only the members the plug-in and the game stand-in call. Nothing is drawn.
// Not Unity itself; see README.md.
using System;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType { Cube = 3 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Material : Object { }
    public class PhysicsMaterial : Object { }

    public sealed class Mesh : Object
    {
        private int[][] _triangles = { new int[0] };
        private Vector3[] _vertices = new Vector3[0];
        public Vector3[] normals;
        public Vector4[] tangents;
        public Vector2[] uv, uv2;
        public IndexFormat indexFormat;

        public Vector3[] vertices
        {
            get => _vertices;
            set { _vertices = value; RecalculateBounds(); }
        }

        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; private set; }

        public int subMeshCount
        {
            get => _triangles.Length;
            set => _triangles = Enumerable.Range(0, value).Select(i => i < _triangles.Length ? _triangles[i] : new int[0]).ToArray();
        }

        public int[] GetTriangles(int submesh) => _triangles[submesh];
        /// <summary>
        /// calculateBounds is ignored and indices aren't checked against vertexCount, unlike Unity,
        /// which recalculates bounds when it is true and rejects out-of-range indices.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true) => _triangles[submesh] = triangles;

        public void RecalculateBounds()
        {
            var b = new Bounds(_vertices.FirstOrDefault(), Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        internal Mesh Copy() => new Mesh
        {
            name = name, _triangles = _triangles.Select(t => (int[])t.Clone()).ToArray(), vertices = (Vector3[])_vertices.Clone(),
            normals = (Vector3[])normals?.Clone(), tangents = (Vector4[])tangents?.Clone(),
            uv = (Vector2[])uv?.Clone(), uv2 = (Vector2[])uv2?.Clone(), indexFormat = indexFormat,
        };

        // The built-in unit cube: 4 vertices and 2 triangles a face.
        internal static readonly Mesh Cube = MakeCube();

        private static Mesh MakeCube()
        {
            var mesh = new Mesh { name = "Cube" };
            var p = new Vector3[24];
            var n = new Vector3[24];
            var t = new Vector4[24];
            var uv = new Vector2[24];
            var tris = new int[36];
            for (int f = 0; f < 6; f++)
            {
                float sign = f < 3 ? 1 : -1;
                var normal = new Vector3(f % 3 == 0 ? sign : 0, f % 3 == 1 ? sign : 0, f % 3 == 2 ? sign : 0);
                var a = new Vector3(normal.y, normal.z, normal.x);
                Vector3 b = Vector3.Cross(normal, a);
                for (int k = 0; k < 4; k++)
                {
                    float u = k == 1 || k == 2 ? 1 : 0, v = k >= 2 ? 1 : 0;
                    p[f * 4 + k] = (normal + a * (u * 2 - 1) + b * (v * 2 - 1)) * 0.5f;
                    n[f * 4 + k] = normal;
                    t[f * 4 + k] = new Vector4(a.x, a.y, a.z, -1);
                    uv[f * 4 + k] = new Vector2(u, v);
                }
                int[] face = { 0, 1, 2, 0, 2, 3 };
                for (int k = 0; k < 6; k++) tris[f * 6 + k] = f * 4 + face[k];
            }
            mesh.vertices = p;
            mesh.normals = n;
            mesh.tangents = t;
            mesh.uv = uv;
            mesh.uv2 = uv;
            mesh.SetTriangles(tris, 0);
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public uint renderingLayerMask = 1;
        public int lightmapIndex = -1;
        public Vector4 lightmapScaleOffset = new Vector4(1, 1, 0, 0);
        public bool isPartOfStaticBatch { get; internal set; }

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }

        // The world box of its mesh.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 e = mesh.bounds.extents;
                var b = new Bounds(m.MultiplyPoint3x4(mesh.bounds.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    b.Encapsulate(m.MultiplyPoint3x4(mesh.bounds.center + new Vector3(i % 2 == 0 ? e.x : -e.x, i / 2 % 2 == 0 ? e.y : -e.y, i / 4 == 0 ? e.z : -e.z)));
                }
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1, range = 10, spotAngle = 30, innerSpotAngle = 21.8f;
        public LightShadows shadows;
        public int renderingLayerMask = 1;
    }

    public struct RenderingLayerMask
    {
        private static readonly string[] Defined = { "Default", "Light Layer 1", "Light Layer 2" };
        public uint value;

        public static explicit operator RenderingLayerMask(uint bits) => new RenderingLayerMask { value = bits };
        public static int GetLastDefinedRenderingLayerIndex() => Defined.Length - 1;
        /// <summary>
        /// This is a fixed list of three names, whereas Unity returns the rendering layers defined
        /// in the project's settings.
        /// </summary>
        public static string[] GetDefinedRenderingLayerNames() => (string[])Defined.Clone();
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalAdditionalLightData : MonoBehaviour
    {
        public RenderingLayerMask renderingLayers = (RenderingLayerMask)1u;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;

        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && g.sceneHandle == h).ToArray();
        }
    }

    public static class SceneManager
    {
        internal static int active;

        // Unloads the active scene (all but objects kept with DontDestroyOnLoad) and starts an empty
        // one; the game stand-in builds the level's objects into it.
        public static void LoadScene(string sceneName)
        {
            // The roots are destroyed at once and sceneName is ignored, unlike Unity, which loads
            // the named scene in the next frame.
            foreach (GameObject g in new Scene { handle = active }.GetRootGameObjects()) Object.DestroyImmediate(g);
            active++;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.sceneHandle = scene.handle;
    }
}
