using System;

namespace PortalPeek
{
    // DXT1 (BC1) encoder with a box-filtered mip chain, laid out for Texture2D.LoadRawTextureData.
    // Runs on a worker thread: only System types and no shared mutable state.
    internal static class Bc1
    {
        public static int MipCount(int size)
        {
            if (size < 1)
            {
                throw new ArgumentException("size must be at least 1", nameof(size));
            }
            int n = 1;
            for (; size > 1; size >>= 1) n++;
            return n;
        }

        public static int DataSize(int size)
        {
            int total = 0;
            for (int i = 0, levels = MipCount(size); i < levels; i++)
            {
                int b = Blocks(Math.Max(1, size >> i));
                total += b * b * 8;
            }
            return total;
        }

        public static byte[] Encode(byte[] rgba, int size)
        {
            if (rgba == null || size < 1 || rgba.Length < size * size * 4)
            {
                throw new ArgumentException("rgba must hold size x size RGBA32 pixels", nameof(rgba));
            }
            byte[] output = new byte[DataSize(size)];
            byte[] level = rgba;
            int w = size, offset = 0;
            for (int i = 0, levels = MipCount(size); i < levels; i++)
            {
                if (i > 0)
                {
                    level = Downsample(level, w, out w);
                }
                // Block rows run bottom-up like the GPU readback, so no flip is needed.
                for (int by = 0, blocks = Blocks(w); by < blocks; by++)
                {
                    for (int bx = 0; bx < blocks; bx++, offset += 8)
                    {
                        EncodeBlock(level, w, bx * 4, by * 4, output, offset);
                    }
                }
            }
            return output;
        }

        private static int Blocks(int w) => Math.Max(1, (w + 3) / 4);

        // 2x2 average, clamped to the source so odd sizes average only the pixels that exist.
        private static byte[] Downsample(byte[] src, int w, out int nw)
        {
            nw = Math.Max(1, w >> 1);
            byte[] dst = new byte[nw * nw * 4];
            for (int y = 0; y < nw; y++)
            {
                for (int x = 0; x < nw; x++)
                {
                    int x1 = Math.Min(2 * x + 1, w - 1), y1 = Math.Min(2 * y + 1, w - 1);
                    for (int c = 0; c < 3; c++)
                    {
                        int sum = 0, n = 0;
                        for (int sy = 2 * y; sy <= y1; sy++)
                        {
                            for (int sx = 2 * x; sx <= x1; sx++, n++) sum += src[(sy * w + sx) * 4 + c];
                        }
                        dst[(y * nw + x) * 4 + c] = (byte)((sum + n / 2) / n);
                    }
                }
            }
            return dst;
        }

        private static void EncodeBlock(byte[] px, int w, int x0, int y0, byte[] output, int offset)
        {
            // Only pixels inside the level take part; the rest keep index 0.
            int cols = Math.Min(4, w - x0), rows = Math.Min(4, w - y0), n = cols * rows;
            // Stack buffers: this runs for every block, and heap arrays here would feed Unity's
            // non-generational GC, whose collections stall the main thread too.
            Span<int> rgb = stackalloc int[48];
            Span<double> mean = stackalloc double[3];
            for (int i = 0; i < n; i++)
            {
                int p = ((y0 + i / cols) * w + x0 + i % cols) * 4;
                for (int c = 0; c < 3; c++)
                {
                    rgb[i * 3 + c] = px[p + c];
                    mean[c] += px[p + c] / (double)n;
                }
            }
            Span<double> cov = stackalloc double[9];
            for (int i = 0; i < n; i++)
            {
                for (int a = 0; a < 9; a++) cov[a] += (rgb[i * 3 + a / 3] - mean[a / 3]) * (rgb[i * 3 + a % 3] - mean[a % 3]);
            }
            // Principal axis by power iteration, seeded with the column of the widest channel
            // (a fixed seed such as (1,1,1) can be orthogonal to the axis).
            int k = cov[0] >= cov[4] ? (cov[0] >= cov[8] ? 0 : 2) : (cov[4] >= cov[8] ? 1 : 2);
            Span<double> axis = stackalloc double[] { cov[k], cov[3 + k], cov[6 + k] }, next = stackalloc double[3];
            for (int it = 0; it < 8; it++)
            {
                next.Clear();
                for (int a = 0; a < 9; a++) next[a / 3] += cov[a] * axis[a % 3];
                double len = Math.Max(Math.Abs(next[0]), Math.Max(Math.Abs(next[1]), Math.Abs(next[2])));
                if (len < 1e-9) break;
                for (int a = 0; a < 3; a++) axis[a] = next[a] / len;
            }
            // End colours are the block's own extreme pixels along the axis, so a block of
            // one or two colours keeps them exactly (up to 565 rounding).
            int lo = 0, hi = 0;
            double tLo = double.MaxValue, tHi = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                double t = rgb[i * 3] * axis[0] + rgb[i * 3 + 1] * axis[1] + rgb[i * 3 + 2] * axis[2];
                if (t < tLo) { tLo = t; lo = i; }
                if (t > tHi) { tHi = t; hi = i; }
            }
            int c0 = To565(rgb, hi * 3), c1 = To565(rgb, lo * 3);
            if (c0 < c1) (c0, c1) = (c1, c0);
            // Flat block: c0 == c1 would select the three-colour mode, so keep c0 > c1 and give
            // every pixel an index that decodes to the shared 565 colour exactly: c1 = c0 - 1
            // with index 0, or for black c0 = 1, c1 = 0 with index 1 (p1 = 0).
            bool flat = c0 == c1;
            int flatIndex = 0;
            if (flat && c0 == 0)
            {
                c0 = 1;
                flatIndex = 1;
            }
            else if (flat)
            {
                c1 = c0 - 1;
            }
            Span<int> pal = stackalloc int[12];
            Expand(c0, pal, 0);
            Expand(c1, pal, 3);
            for (int c = 0; c < 3; c++)
            {
                pal[6 + c] = (2 * pal[c] + pal[3 + c]) / 3;
                pal[9 + c] = (pal[c] + 2 * pal[3 + c]) / 3;
            }
            uint indices = 0;
            for (int i = 0; i < n; i++)
            {
                int best = flatIndex;
                int bestD = int.MaxValue;
                for (int j = 0; j < 4 && !flat; j++)
                {
                    int dr = rgb[i * 3] - pal[j * 3], dg = rgb[i * 3 + 1] - pal[j * 3 + 1], db = rgb[i * 3 + 2] - pal[j * 3 + 2];
                    int d = dr * dr + dg * dg + db * db;
                    if (d < bestD) { bestD = d; best = j; }
                }
                indices |= (uint)best << (2 * ((i / cols) * 4 + i % cols));
            }
            output[offset] = (byte)c0;
            output[offset + 1] = (byte)(c0 >> 8);
            output[offset + 2] = (byte)c1;
            output[offset + 3] = (byte)(c1 >> 8);
            for (int i = 0; i < 4; i++) output[offset + 4 + i] = (byte)(indices >> (8 * i));
        }

        private static int To565(Span<int> rgb, int p) =>
            ((rgb[p] * 31 + 127) / 255 << 11) | ((rgb[p + 1] * 63 + 127) / 255 << 5) | ((rgb[p + 2] * 31 + 127) / 255);

        // Bit replication, as GPUs decode 565.
        private static void Expand(int c, Span<int> pal, int at)
        {
            int r = c >> 11, g = (c >> 5) & 63, b = c & 31;
            pal[at] = (r << 3) | (r >> 2);
            pal[at + 1] = (g << 2) | (g >> 4);
            pal[at + 2] = (b << 3) | (b >> 2);
        }
    }
}
