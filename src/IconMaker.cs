/*
 * Procedurally renders a piece icon into a square RGBA buffer and wraps it as a sprite. Make
 * starts from fully transparent pixels and blends each pixel with Over: first the optional angle
 * guide, then the rotated prism's outline, glass fill and highlight. Stamp then writes the text
 * with Fill. All lengths are authored for 64 pixels and scaled by s = n/64.
 */
using UnityEngine;

namespace CrystalAngles {
    /// Draws a piece icon: the crystal prism tilted by the given slope, a floor line and
    /// an arc marking that angle, and optional digit labels (top-left and bottom-right).
    internal static class IconMaker {
        private static readonly Color Outline = new Color(0.06f, 0.10f, 0.16f, 1f);
        private static readonly Color Glass = new Color(0.55f, 0.82f, 1f, 1f);
        private static readonly Color Guide = new Color(0.85f, 0.75f, 0.55f, 1f);

        /// Bitmap digits, rows top to bottom, bit 2 = left column (3x5 cells).
        private static readonly int[][] Digits = {
            new[] { 7, 5, 5, 5, 7 }, // 0
            new[] { 2, 6, 2, 2, 7 }, // 1
            new[] { 7, 1, 7, 4, 7 }, // 2
            new[] { 7, 1, 7, 1, 7 }, // 3
            new[] { 5, 5, 7, 1, 1 }, // 4
            new[] { 7, 4, 7, 1, 7 }, // 5
            new[] { 7, 4, 7, 5, 7 }, // 6
            new[] { 7, 1, 1, 1, 1 }, // 7
            new[] { 7, 5, 7, 5, 7 }, // 8
            new[] { 7, 5, 7, 1, 7 }, // 9
            new[] { 1, 1, 2, 4, 4 }, // /
        };

        public static Sprite Make(Sprite vanilla, float slope, string label, string sub) {
            int n = 64;
            // Uses the smaller side of the vanilla sprite, rounded and at least 32, so a 128x96
            // sprite gives n = 96 and s = 1.5.
            if (vanilla) n = Mathf.Max(32, Mathf.RoundToInt(Mathf.Min(vanilla.rect.width, vanilla.rect.height)));
            float s = n / 64f;
            var px = new Color[n * n];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(0, 0, 0, 0);

            float theta = slope * Mathf.Deg2Rad;
            float len = 40f * s, hh = 4.5f * s;
            float cx = n / 2f + 2f * s, cy = n / 2f - 2f * s; // prism center
            float c0 = Mathf.Cos(theta), s0 = Mathf.Sin(theta);
            float flX = cx - c0 * len / 2f, flY = cy - s0 * len / 2f; // lower end of the prism axis
            // Slope is in degrees, and the guide is drawn only above half a degree.
            bool wall = slope > 0.5f;

            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++) {
                Color col = px[y * n + x];
                float qx = x + 0.5f, qy = y + 0.5f;
                if (wall) {
                    // Guide: horizontal floor line from the lower end + arc spanning the angle.
                    float a = Mathf.Abs(qy - flY);
                    // Gives a soft horizontal band about 1.2s on each side of the lower end's row,
                    // from one pixel left of it to 22s right.
                    if (qx >= flX - 1f && qx <= flX + 22f * s) col = Over(col, Guide, Mathf.Clamp01(1.2f * s - a + 0.5f) * 0.9f);
                    float dist = Mathf.Sqrt((qx - flX) * (qx - flX) + (qy - flY) * (qy - flY));
                    float ang = Mathf.Atan2(qy - flY, qx - flX);
                    // Draws an arc of radius 14s, limited to angles from the floor (0) up to the
                    // prism axis (theta).
                    if (ang >= 0f && ang <= theta && Mathf.Abs(dist - 14f * s) < 1.2f * s) col = Over(col, Guide, 0.9f);
                }
                // Crystal prism, rotated by theta.
                float X = (qx - cx) * c0 + (qy - cy) * s0;
                float Y = -(qx - cx) * s0 + (qy - cy) * c0;
                float dx = Mathf.Abs(X) - len / 2f, dy = Mathf.Abs(Y) - hh;
                // Signed distance to a box of half-extents len/2 by hh: negative inside, positive
                // outside.
                float d = Mathf.Sqrt(Mathf.Max(dx, 0) * Mathf.Max(dx, 0) + Mathf.Max(dy, 0) * Mathf.Max(dy, 0)) + Mathf.Min(Mathf.Max(dx, dy), 0f);
                // The outline coverage stays 1 out to about 1.6s past the edge, and the glass then
                // covers only the interior, with a one-pixel soft edge.
                col = Over(col, Outline, Mathf.Clamp01(1.6f * s - d + 0.5f));
                col = Over(col, Glass, Mathf.Clamp01(-d + 0.5f) * 0.95f);
                // The highlight stripe lies between 25% and 75% of the half-height, on the
                // positive-Y side only.
                if (d < 0f && Y > hh * 0.25f && Y < hh * 0.75f) col = Over(col, Color.white, 0.75f); // highlight
                px[y * n + x] = col;
            }
            // Passing -1 as the bottom-right inset is fine, because a non-negative topLeftX
            // selects the top-left branch in Stamp.
            if (!string.IsNullOrEmpty(label)) Stamp(px, n, label, Mathf.Max(1, Mathf.RoundToInt(2f * s)), Mathf.RoundToInt(4f * s), -1);
            if (!string.IsNullOrEmpty(sub)) Stamp(px, n, sub, Mathf.Max(1, Mathf.RoundToInt(1.5f * s)), -1, Mathf.RoundToInt(3f * s));

            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.SetPixels(px);
            t.Apply();
            return Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Straight-alpha "over" blend of c at alpha a onto dst. The result alpha is a + da(1-a),
        /// and the colour is normalised by it.
        /// </summary>
        private static Color Over(Color dst, Color c, float a) {
            if (a <= 0f) return dst;
            float da = dst.a, oa = a + da * (1f - a);
            if (oa <= 0f) return dst;
            dst.r = (c.r * a + dst.r * da * (1f - a)) / oa;
            dst.g = (c.g * a + dst.g * da * (1f - a)) / oa;
            dst.b = (c.b * a + dst.b * da * (1f - a)) / oa;
            dst.a = oa;
            return dst;
        }

        private static void Stamp(Color[] px, int n, string text, int ps, int topLeftX, int bottomRightInset) {
            // Each glyph is 3 cells plus one cell of gap, and the trailing gap is dropped. For
            // "12" at ps = 2: stride 8, width 14.
            int stride = 4 * ps, textW = text.Length * stride - ps;
            int x0, y0;
            if (topLeftX >= 0) {
                x0 = topLeftX;
                // Texture rows count up from the bottom, so this keeps the glyph top topLeftX away
                // from the top edge.
                y0 = n - topLeftX - 5 * ps;
            } else {
                x0 = n - bottomRightInset - textW;
                y0 = bottomRightInset;
            }
            // Every outline is drawn first, so no neighbouring glyph's outline can cover white
            // cells already drawn.
            for (int pass = 0; pass < 2; pass++) for (int li = 0; li < text.Length; li++) {
                // Unsupported characters draw nothing but still use up their slot.
                int ch = text[li] == '/' ? 10 : text[li] >= '0' && text[li] <= '9' ? text[li] - '0' : -1;
                if (ch < 0) continue;
                for (int r = 0; r < 5; r++) for (int cc = 0; cc < 3; cc++) {
                    if ((Digits[ch][r] & (1 << (2 - cc))) == 0) continue;
                    int X = x0 + li * stride + cc * ps, Y = y0 + (4 - r) * ps;
                    // Each outline square is 3ps wide, centred on its cell.
                    if (pass == 0) Fill(px, n, X - ps, Y - ps, 3 * ps, 3 * ps, Outline);
                    else Fill(px, n, X, Y, ps, ps, Color.white);
                }
            }
        }

        /// <summary>
        /// Overwrites rather than blends, and clips to the buffer.
        /// </summary>
        private static void Fill(Color[] px, int n, int x, int y, int w, int h, Color c) {
            for (int yy = y; yy < y + h; yy++) for (int xx = x; xx < x + w; xx++)
                if (xx >= 0 && yy >= 0 && xx < n && yy < n) px[yy * n + xx] = c;
        }
    }
}
