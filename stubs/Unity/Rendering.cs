// Stand-in for the Unity engine (UnityEngine): renderers, materials and shaders, with no drawing.
// Not the engine.
namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material m_material;
        private bool m_ownMaterial;

        public bool enabled { get; set; } = true;

        // A unit box around the object's transform, in world space; empty while disabled or inactive.
        public Bounds bounds => enabled && gameObject.activeInHierarchy ? transform.WorldBox(Vector3.zero, Vector3.one) : new Bounds();

        public Material sharedMaterial
        {
            get => m_material;
            set
            {
                m_material = value;
                m_ownMaterial = false;
            }
        }

        // The first read gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (!m_ownMaterial && m_material != null)
                {
                    m_material = new Material(m_material);
                    m_ownMaterial = true;
                }
                return m_material;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            name = source.name + " (Instance)";
        }

        public Shader shader { get; }
        public Color color { get; set; } = Color.white;

        public bool HasProperty(string property) => property == "_Color" && shader.m_hasColor;
    }

    public class Shader : Object
    {
        internal bool m_hasColor;

        // The shaders this stand-in knows, and whether each has a "_Color" property.
        private static readonly (string Name, bool HasColor)[] Known =
        {
            ("Standard", true), ("Unlit/Color", true), ("Sprites/Default", true), ("Unlit/Texture", false)
        };

        public static Shader Find(string name)
        {
            foreach (var known in Known)
            {
                if (known.Name == name)
                {
                    return new Shader { name = name, m_hasColor = known.HasColor };
                }
            }
            return null;
        }
    }
}
