using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MyGeometry
{
    // Triangle mesh in flat arrays: three entries per vertex, per face index triple and per normal.
    public class Mesh
    {
        public double[] VertexPos, FaceNormal, VertexNormal;
        public int[] FaceIndex;

        public int VertexCount => VertexPos.Length / 3;
        public int FaceCount => FaceIndex.Length / 3;

        // Reads the "v x y z" and "f a b c" lines of a Wavefront OBJ file; faces of more than three
        // corners are fanned, other lines are skipped.
        public Mesh(string objFile)
        {
            var pos = new List<double>();
            var faces = new List<int>();
            foreach (string line in File.ReadLines(objFile))
            {
                string[] t = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length >= 4 && t[0] == "v")
                {
                    for (int k = 1; k <= 3; k++)
                        pos.Add(double.Parse(t[k], CultureInfo.InvariantCulture));
                }
                else if (t.Length >= 4 && t[0] == "f")
                {
                    var f = new int[t.Length - 1];
                    for (int k = 0; k < f.Length; k++)
                    {
                        int n = int.Parse(t[k + 1].Split('/')[0], CultureInfo.InvariantCulture);
                        f[k] = n < 0 ? pos.Count / 3 + n : n - 1;
                    }
                    for (int k = 2; k < f.Length; k++)
                        faces.AddRange(new[] { f[0], f[k - 1], f[k] });
                }
            }
            VertexPos = pos.ToArray();
            FaceIndex = faces.ToArray();
            ComputeFaceNormal();
            ComputeVertexNormal();
        }

        Vector3d Vertex(int i) => new Vector3d(VertexPos, 3 * i);

        // Unnormalized: its length is twice the face area.
        Vector3d FaceCross(int f)
        {
            Vector3d a = Vertex(FaceIndex[3 * f]);
            return (Vertex(FaceIndex[3 * f + 1]) - a).Cross(Vertex(FaceIndex[3 * f + 2]) - a);
        }

        static void Put(double[] arr, int i, Vector3d v)
        {
            arr[3 * i] = v.x;
            arr[3 * i + 1] = v.y;
            arr[3 * i + 2] = v.z;
        }

        static void PutUnit(double[] arr, int i, Vector3d v)
        {
            double len = v.Length();
            Put(arr, i, len > 0 ? v / len : v);
        }

        public void ComputeFaceNormal()
        {
            FaceNormal = new double[FaceIndex.Length];
            for (int f = 0; f < FaceCount; f++)
                PutUnit(FaceNormal, f, FaceCross(f));
        }

        // Area-weighted mean of the normals of the faces around each vertex.
        public void ComputeVertexNormal()
        {
            var sum = new Vector3d[VertexCount];
            for (int f = 0; f < FaceCount; f++)
            {
                Vector3d n = FaceCross(f);
                for (int k = 0; k < 3; k++)
                    sum[FaceIndex[3 * f + k]] += n;
            }
            VertexNormal = new double[VertexPos.Length];
            for (int i = 0; i < sum.Length; i++)
                PutUnit(VertexNormal, i, sum[i]);
        }

        // Moves the vertices by T; the normals are recomputed to follow.
        public void Transform(Matrix4d T)
        {
            for (int i = 0; i < VertexCount; i++)
                Put(VertexPos, i, (T * new Vector4d(Vertex(i))).XYZ());
            ComputeFaceNormal();
            ComputeVertexNormal();
        }
    }
}
