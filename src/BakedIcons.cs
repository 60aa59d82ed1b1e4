using System.IO;
using System.Reflection;
using UnityEngine;

namespace CrystalAngles {
    /// Piece icons shipped as raw 64x64 RGBA files embedded in the DLL.
    internal static class BakedIcons {
        private const int Size = 64;

        /// Null if the resource is missing or truncated.
        public static Sprite Load(string key) {
            var asm = typeof(BakedIcons).Assembly;
            using (var stream = asm.GetManifestResourceStream("CrystalAngles.Icons." + key + ".rgba")) {
                if (stream == null) return null;
                // 64 * 64 * 4 = 16384 bytes of RGBA32; bytes past that are ignored.
                var raw = new byte[Size * Size * 4];
                int got = 0;
                // Read may return fewer bytes than asked, so it loops; a zero read before the
                // buffer is full means the resource is truncated.
                while (got < raw.Length) {
                    int n = stream.Read(raw, got, raw.Length - got);
                    if (n <= 0) return null;
                    got += n;
                }
                var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                tex.LoadRawTextureData(raw);
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.Apply(false, true); // upload, then drop the CPU copy
                tex.name = "CrystalAngles_" + key;
                var sprite = Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = tex.name;
                return sprite;
            }
        }
    }
}
