// Stand-in for the Unity engine's assets and rendering components (materials, shaders, textures,
// sprites, meshes, renderers, lights, LOD groups): they hold what is set on them. Textures hold
// real pixels (row 0 at the bottom), Graphics.Blit copies them and LoadImage decodes PNG files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BigGustave;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Only constructs the object, whereas Unity's CreateInstance also calls Awake and OnEnable
        /// on the new instance.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type);
    }

    /// <summary>A shader is its name and the names of the properties its materials have.</summary>
    public class Shader : Object
    {
        internal readonly HashSet<string> properties;
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
        }
    }

    public class Material : Object
    {
        public Shader shader;
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        Dictionary<string, float> floats = new Dictionary<string, float>();
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
            keywords = new HashSet<string>(source.keywords);
        }
        internal override Object CloneAsset() => new Material(this);

        public bool HasProperty(string property) => shader != null && shader.properties.Contains(property);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color GetColor(string property) => colors.TryGetValue(property, out Color c) ? c : default;
        public void SetColor(string property, Color value) => colors[property] = value;
        public float GetFloat(string property) => floats.TryGetValue(property, out float f) ? f : 0f;
        public void SetFloat(string property, float value) => floats[property] = value;
        public Texture GetTexture(string property) => textures.TryGetValue(property, out Texture t) ? t : null;
        public void SetTexture(string property, Texture value) => textures[property] = value;
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    /// <summary>Pixels stored bottom row first, as the engine does.</summary>
    public class Texture : Object
    {
        internal Color32[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;

        protected Texture(int width, int height) => Resize(width, height);
        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }
        internal override Object CloneAsset()
        {
            var copy = (Texture)base.CloneAsset();
            copy.pixels = (Color32[])pixels.Clone();
            return copy;
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height) { }
        /// <summary>
        /// Format and mipChain are ignored here, whereas Unity keeps the format and builds mip
        /// levels when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 needs " + pixels.Length + " pixels, got " + colors.Length);
            colors.CopyTo(pixels, 0);
        }
        /// <summary>
        /// Does nothing here because the pixels exist only in this array, whereas in Unity Apply
        /// uploads changed pixels to the GPU and makeNoLongerReadable drops the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Copies the rectangle of the active render texture into this one at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture from = RenderTexture.active;
            // With no active render texture nothing is copied, whereas Unity then reads from the
            // screen.
            if (from == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx >= 0 && sy >= 0 && sx < from.width && sy < from.height && dx >= 0 && dy >= 0 && dx < width && dy < height)
                        pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// The depth argument is ignored, whereas Unity gives the texture a depth buffer with that
        /// many bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth) : base(width, height) { }
        /// <summary>
        /// Always makes a new texture and ignores format and readWrite, whereas Unity hands out
        /// textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height, depthBuffer);
        /// <summary>
        /// Empty here, whereas Unity returns the texture to its pool.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into dest, scaled by nearest pixel when the sizes differ.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // The source's filterMode and wrapMode play no part here, whereas Unity draws through
            // a shader that samples the source with its filter mode.
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D texture, byte[] data) => LoadImage(texture, data, false);

        /// <summary>Decodes a PNG into the texture, which takes the image's size; false when it is no PNG.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable)
        {
            // Only PNG data is read and markNonReadable is ignored, so the texture stays readable,
            // whereas Unity's LoadImage also decodes JPG.
            Png png;
            try { png = Png.Open(data, (IChunkVisitor)null); }
            catch (Exception) { return false; }
            texture.Resize(png.Width, png.Height);
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                {
                    Pixel p = png.GetPixel(x, y);
                    texture.pixels[(png.Height - 1 - y) * png.Width + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            return true;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// <summary>In pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        Sprite() { }
        /// <param name="pivot">Normalised: (0.5, 0.5) is the rect's centre.</param>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite
        {
            texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
        };
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] poses = new Matrix4x4[0];
        List<int[]> submeshes = new List<int[]>();

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])poses.Clone(); set => poses = (Matrix4x4[])value.Clone(); }

        public void SetVertices(List<Vector3> vertices) => verts = vertices.ToArray();
        public void SetNormals(List<Vector3> normals) => norms = normals.ToArray();
        /// <summary>Only channel 0 is kept.</summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) this.uvs = uvs.ToArray(); }
        /// <summary>
        /// A submesh index past the end adds empty submeshes here, whereas Unity rejects an index
        /// at or past subMeshCount and checks the indices against the vertex count.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            while (submeshes.Count <= submesh) submeshes.Add(new int[0]);
            submeshes[submesh] = (int[])triangles.Clone();
        }
        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();

        public void RecalculateBounds()
        {
            var b = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Empty here, whereas Unity computes tangents from the normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }

        internal override Object CloneAsset()
        {
            var copy = (Mesh)base.CloneAsset();
            copy.submeshes = new List<int[]>(submeshes);
            return copy;
        }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        /// <summary>Reads give a copy of the renderer's array.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? new Material[0] : (Material[])value.Clone();
        }
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                materials = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1];
                materials[0] = value;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = new Transform[0];
        public Mesh sharedMesh;
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = (Transform[])value.Clone(); }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    /// <summary>Holds its points; nothing is drawn.</summary>
    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        public AnimationCurve widthCurve = new AnimationCurve();
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public int numCapVertices;

        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        /// <summary>Sets the first positionCount points.</summary>
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        public Vector3 GetPosition(int index) => points[index];
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] levels) => lods = (LOD[])levels.Clone();
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
    }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>An asset's address; the stand-in's Addressables load by it.</summary>
    [Serializable]
    public class AssetReference
    {
        public string address;
        public AssetReference(string address) => this.address = address;
        /// <summary>
        /// The address itself is the key here, whereas Unity's Addressables use the asset's GUID as
        /// the runtime key.
        /// </summary>
        public virtual object RuntimeKey => address;
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(address);
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string address) : base(address) { }
    }
}

namespace UnityEngine.Rendering { public enum IndexFormat { UInt16, UInt32 } public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly } }
