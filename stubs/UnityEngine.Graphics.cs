// Stand-in for the game engine's textures, sprites and meshes (UnityEngine): they hold pixels and
// bounds in memory; nothing is drawn. Not the engine itself.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, _pixels.Length);
        public Color[] GetPixels() => (Color[])_pixels.Clone();

        /// <summary>Reads four bytes per pixel, red, green, blue and alpha, rows from the bottom.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            for (int i = 0; i < _pixels.Length; i++)
                _pixels[i] = new Color(data[4 * i] / 255f, data[4 * i + 1] / 255f, data[4 * i + 2] / 255f, data[4 * i + 3] / 255f);
        }

        // Nothing to upload: the pixels stay readable.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
}
