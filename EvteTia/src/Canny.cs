using System;
using System.Collections.Generic;
using Emgu.CV;
using Emgu.CV.Structure;

namespace EvteTia
{
    // Canny edge detector. Arrays are indexed [x, y] (x = column). EdgeMap is 1 on one-pixel-wide
    // edges and 0 elsewhere, with the outer border always 0. Tangent is the edge direction in
    // degrees, folded into (-90, 90], for every pixel.
    public class Canny
    {
        public int[,] EdgeMap;
        public float[,] Tangent;

        // Hysteresis thresholds on the Sobel gradient magnitude of the blurred 0-255 grey image.
        const double High = 80, Low = 40;

        public Canny(Image<Bgr, byte> input)
        {
            int w = input.Width, h = input.Height;
            double[,] g = new double[w, h];
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                {
                    Bgr c = input[y, x];
                    g[x, y] = 0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue;
                }
            g = Blur(Blur(g, 1, 0), 0, 1);

            double[,] mag = new double[w, h], gx = new double[w, h], gy = new double[w, h];
            Tangent = new float[w, h];
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                {
                    Func<int, int, double> at = (dx, dy) => g[Clamp(x + dx, w), Clamp(y + dy, h)];
                    gx[x, y] = at(1, -1) + 2 * at(1, 0) + at(1, 1) - at(-1, -1) - 2 * at(-1, 0) - at(-1, 1);
                    gy[x, y] = at(-1, 1) + 2 * at(0, 1) + at(1, 1) - at(-1, -1) - 2 * at(0, -1) - at(1, -1);
                    mag[x, y] = Math.Sqrt(gx[x, y] * gx[x, y] + gy[x, y] * gy[x, y]);
                    // The edge runs across the gradient.
                    double a = Math.Atan2(gy[x, y], gx[x, y]) * 180 / Math.PI + 90;
                    while (a > 90) a -= 180;
                    while (a <= -90) a += 180;
                    Tangent[x, y] = (float)a;
                }

            // Non-maximum suppression along the gradient; the strict test on one side keeps one
            // pixel of a two-pixel plateau (rounding-proof by 1e-6).
            int[,] state = new int[w, h];
            Stack<int[]> stack = new Stack<int[]>();
            for (int x = 1; x < w - 1; x++)
                for (int y = 1; y < h - 1; y++)
                {
                    double m = mag[x, y];
                    if (m < Low)
                        continue;
                    double ang = Math.Atan2(gy[x, y], gx[x, y]) * 180 / Math.PI;
                    if (ang < 0) ang += 180;
                    int dx = 1, dy = 0;
                    if (ang >= 22.5 && ang < 67.5) dy = 1;
                    else if (ang >= 67.5 && ang < 112.5) { dx = 0; dy = 1; }
                    else if (ang >= 112.5 && ang < 157.5) { dx = -1; dy = 1; }
                    if (m > mag[x - dx, y - dy] + 1e-6 && m >= mag[x + dx, y + dy] - 1e-6)
                    {
                        state[x, y] = m >= High ? 2 : 1;
                        if (state[x, y] == 2)
                            stack.Push(new[] { x, y });
                    }
                }

            // Hysteresis: weak pixels survive only when 8-connected to a strong one.
            EdgeMap = new int[w, h];
            while (stack.Count > 0)
            {
                int[] p = stack.Pop();
                if (EdgeMap[p[0], p[1]] == 1)
                    continue;
                EdgeMap[p[0], p[1]] = 1;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int nx = p[0] + dx, ny = p[1] + dy;
                        if (state[nx, ny] > 0 && EdgeMap[nx, ny] == 0)
                            stack.Push(new[] { nx, ny });
                    }
            }
        }

        static int Clamp(int i, int n)
        {
            return i < 0 ? 0 : (i >= n ? n - 1 : i);
        }

        // 5-tap Gaussian (sigma 1.4) along one axis, clamped at the border.
        static double[,] Blur(double[,] src, int ax, int ay)
        {
            double[] k = { 0.1102, 0.2369, 0.3058, 0.2369, 0.1102 };
            int w = src.GetLength(0), h = src.GetLength(1);
            double[,] dst = new double[w, h];
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                    for (int i = -2; i <= 2; i++)
                        dst[x, y] += k[i + 2] * src[Clamp(x + i * ax, w), Clamp(y + i * ay, h)];
            return dst;
        }
    }
}
