// Stand-in for the Unity engine: the 4x4 transform matrix Matrix4x4.
using System;
using System.Globalization;

namespace UnityEngine
{
    // mRC is row R, column C; points are column vectors (p' = M * p).
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        public static Matrix4x4 identity
        {
            get
            {
                Matrix4x4 m = default;
                m.m00 = 1f;
                m.m11 = 1f;
                m.m22 = 1f;
                m.m33 = 1f;
                return m;
            }
        }

        // Translation * rotation * scale.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float xx = q.x * q.x, yy = q.y * q.y, zz = q.z * q.z;
            float xy = q.x * q.y, xz = q.x * q.z, yz = q.y * q.z;
            float wx = q.w * q.x, wy = q.w * q.y, wz = q.w * q.z;

            Matrix4x4 m = default;
            m.m00 = (1f - 2f * (yy + zz)) * s.x;
            m.m01 = 2f * (xy - wz) * s.y;
            m.m02 = 2f * (xz + wy) * s.z;
            m.m03 = pos.x;
            m.m10 = 2f * (xy + wz) * s.x;
            m.m11 = (1f - 2f * (xx + zz)) * s.y;
            m.m12 = 2f * (yz - wx) * s.z;
            m.m13 = pos.y;
            m.m20 = 2f * (xz - wy) * s.x;
            m.m21 = 2f * (yz + wx) * s.y;
            m.m22 = (1f - 2f * (xx + yy)) * s.z;
            m.m23 = pos.z;
            m.m33 = 1f;
            return m;
        }

        public Vector3 MultiplyPoint(Vector3 p)
        {
            float x = m00 * p.x + m01 * p.y + m02 * p.z + m03;
            float y = m10 * p.x + m11 * p.y + m12 * p.z + m13;
            float z = m20 * p.x + m21 * p.y + m22 * p.z + m23;
            float w = m30 * p.x + m31 * p.y + m32 * p.z + m33;
            // Unity divides by w in every case, so a w of 0 gives infinities or NaN there; this
            // stub instead returns x, y and z undivided. For a w of 1 both give the same point.
            if (w != 1f && w != 0f)
            {
                float inv = 1f / w;
                return new Vector3(x * inv, y * inv, z * inv);
            }
            return new Vector3(x, y, z);
        }

        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] x = a.ToArray(), y = b.ToArray();
            float[] r = new float[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++)
                        sum += x[i * 4 + k] * y[k * 4 + j];
                    r[i * 4 + j] = sum;
                }
            return FromArray(r);
        }

        // General inverse by Gauss-Jordan elimination; a singular matrix gives the zero matrix.
        public Matrix4x4 inverse
        {
            get
            {
                float[] src = ToArray();
                double[,] a = new double[4, 8];
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < 4; j++)
                        a[i, j] = src[i * 4 + j];
                    a[i, 4 + i] = 1.0;
                }
                for (int col = 0; col < 4; col++)
                {
                    int pivot = col;
                    for (int row = col + 1; row < 4; row++)
                        if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col]))
                            pivot = row;
                    if (Math.Abs(a[pivot, col]) < 1e-12)
                        return default;
                    if (pivot != col)
                        for (int j = 0; j < 8; j++)
                            (a[col, j], a[pivot, j]) = (a[pivot, j], a[col, j]);
                    double d = a[col, col];
                    for (int j = 0; j < 8; j++)
                        a[col, j] /= d;
                    for (int row = 0; row < 4; row++)
                    {
                        if (row == col || a[row, col] == 0.0)
                            continue;
                        double f = a[row, col];
                        for (int j = 0; j < 8; j++)
                            a[row, j] -= f * a[col, j];
                    }
                }
                float[] r = new float[16];
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < 4; j++)
                        r[i * 4 + j] = (float)a[i, 4 + j];
                return FromArray(r);
            }
        }

        private float[] ToArray() => new[]
        {
            m00, m01, m02, m03,
            m10, m11, m12, m13,
            m20, m21, m22, m23,
            m30, m31, m32, m33,
        };

        private static Matrix4x4 FromArray(float[] v) => new Matrix4x4
        {
            m00 = v[0], m01 = v[1], m02 = v[2], m03 = v[3],
            m10 = v[4], m11 = v[5], m12 = v[6], m13 = v[7],
            m20 = v[8], m21 = v[9], m22 = v[10], m23 = v[11],
            m30 = v[12], m31 = v[13], m32 = v[14], m33 = v[15],
        };

        public bool Equals(Matrix4x4 other)
        {
            float[] a = ToArray(), b = other.ToArray();
            for (int i = 0; i < 16; i++)
                if (!a[i].Equals(b[i]))
                    return false;
            return true;
        }

        public override bool Equals(object other) => other is Matrix4x4 m && Equals(m);

        public override int GetHashCode()
        {
            HashCode h = new HashCode();
            foreach (float f in ToArray())
                h.Add(f);
            return h.ToHashCode();
        }

        public override string ToString()
        {
            float[] v = ToArray();
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < 4; i++)
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0:F5}\t{1:F5}\t{2:F5}\t{3:F5}\n", v[i * 4], v[i * 4 + 1], v[i * 4 + 2], v[i * 4 + 3]);
            return sb.ToString();
        }
    }
}
