// Stand-in for UnityEngine's math types (Vector2/3/4, Quaternion,
// Matrix4x4, Rect, Color, Color32, Bounds, Mathf): only the members Portal Peek and its host
// call, with real math.

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 right => new(1f, 0f, 0f);
        public static Vector3 up => new(0f, 1f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => System.MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => Normalize(this);

        public static Vector3 Normalize(Vector3 v)
        {
            float mag = v.magnitude;
            return mag > 1e-5f ? v / mag : zero;
        }

        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        // Unity order: Z first, then X, then Y (q = qy * qx * qz).
        public static Quaternion Euler(float x, float y, float z)
        {
            float hx = x * Mathf.Deg2Rad * 0.5f, hy = y * Mathf.Deg2Rad * 0.5f, hz = z * Mathf.Deg2Rad * 0.5f;
            var qx = new Quaternion(System.MathF.Sin(hx), 0f, 0f, System.MathF.Cos(hx));
            var qy = new Quaternion(0f, System.MathF.Sin(hy), 0f, System.MathF.Cos(hy));
            var qz = new Quaternion(0f, 0f, System.MathF.Sin(hz), System.MathF.Cos(hz));
            return qy * qx * qz;
        }

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            if (n.sqrMagnitude == 0f)
            {
                return identity;
            }
            float h = degrees * Mathf.Deg2Rad * 0.5f, s = System.MathF.Sin(h);
            return new(n.x * s, n.y * s, n.z * s, System.MathF.Cos(h));
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized;
            // Unity also logs that the look rotation viewing vector is zero before returning
            // identity; this stub returns it silently.
            if (f.sqrMagnitude == 0f)
            {
                return identity;
            }
            Vector3 r = Vector3.Cross(up, f).normalized;
            if (r.sqrMagnitude == 0f)
            {
                // up is parallel to forward: pick any axis perpendicular to forward.
                r = Vector3.Cross(System.MathF.Abs(f.x) < 0.9f ? Vector3.right : Vector3.forward, f);
                r = Vector3.Cross(f, r).normalized;
            }
            Vector3 u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }

        // Rotation whose matrix has columns r, u, f (orthonormal).
        private static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            float m00 = r.x, m10 = r.y, m20 = r.z, m01 = u.x, m11 = u.y, m21 = u.z, m02 = f.x, m12 = f.y, m22 = f.z;
            float trace = m00 + m11 + m22, s;
            Quaternion q;
            if (trace > 0f)
            {
                s = System.MathF.Sqrt(trace + 1f) * 2f;
                q = new((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                s = System.MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                s = System.MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                s = System.MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            float n = System.MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n > 0f ? new(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity;
        }

        public Vector3 eulerAngles
        {
            get
            {
                // Rotation matrix R = Ry * Rx * Rz: m12 = -sin(x), m02/m22 give y, m10/m11 give z.
                float xx = x * x, yy = y * y, zz = z * z;
                float m12 = 2f * (y * z - w * x);
                float sx = Mathf.Clamp(-m12, -1f, 1f);
                float ax = System.MathF.Asin(sx), ay, az;
                if (System.MathF.Abs(sx) < 0.99999f)
                {
                    ay = System.MathF.Atan2(2f * (x * z + w * y), 1f - 2f * (xx + yy));
                    az = System.MathF.Atan2(2f * (x * y + w * z), 1f - 2f * (xx + zz));
                }
                else
                {
                    // Gimbal lock: fold the Z rotation into Y.
                    ay = System.MathF.Atan2(-2f * (x * z - w * y), 1f - 2f * (yy + zz));
                    az = 0f;
                }
                return new(Wrap(ax * Mathf.Rad2Deg), Wrap(ay * Mathf.Rad2Deg), Wrap(az * Mathf.Rad2Deg));
            }
        }

        private static float Wrap(float degrees)
        {
            float d = degrees % 360f;
            if (d < 0f)
            {
                d += 360f;
            }
            return d >= 360f ? 0f : d;
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        public static Matrix4x4 identity => new() { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public static Matrix4x4 Translate(Vector3 v) => new() { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f, m03 = v.x, m13 = v.y, m23 = v.z };

        public static Matrix4x4 Scale(Vector3 v) => new() { m00 = v.x, m11 = v.y, m22 = v.z, m33 = 1f };

        public static Matrix4x4 Rotate(Quaternion q) => TRS(Vector3.zero, q, Vector3.one);

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
            float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2, xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
            float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
            return new()
            {
                m00 = (1f - (yy + zz)) * s.x, m01 = (xy - wz) * s.y, m02 = (xz + wy) * s.z, m03 = pos.x,
                m10 = (xy + wz) * s.x, m11 = (1f - (xx + zz)) * s.y, m12 = (yz - wx) * s.z, m13 = pos.y,
                m20 = (xz - wy) * s.x, m21 = (yz + wx) * s.y, m22 = (1f - (xx + yy)) * s.z, m23 = pos.z,
                m33 = 1f,
            };
        }

        public static Matrix4x4 Frustum(float left, float right, float bottom, float top, float zNear, float zFar) => new()
        {
            m00 = 2f * zNear / (right - left), m02 = (right + left) / (right - left),
            m11 = 2f * zNear / (top - bottom), m12 = (top + bottom) / (top - bottom),
            m22 = -(zFar + zNear) / (zFar - zNear), m23 = -2f * zFar * zNear / (zFar - zNear),
            m32 = -1f, m33 = 0f,
        };

        // General inverse via 2x2 sub-determinants; a singular matrix gives the zero matrix (as in Unity).
        public Matrix4x4 inverse
        {
            get
            {
                float s0 = m00 * m11 - m10 * m01, s1 = m00 * m12 - m10 * m02, s2 = m00 * m13 - m10 * m03;
                float s3 = m01 * m12 - m11 * m02, s4 = m01 * m13 - m11 * m03, s5 = m02 * m13 - m12 * m03;
                float c5 = m22 * m33 - m32 * m23, c4 = m21 * m33 - m31 * m23, c3 = m21 * m32 - m31 * m22;
                float c2 = m20 * m33 - m30 * m23, c1 = m20 * m32 - m30 * m22, c0 = m20 * m31 - m30 * m21;
                float det = s0 * c5 - s1 * c4 + s2 * c3 + s3 * c2 - s4 * c1 + s5 * c0;
                if (det == 0f)
                {
                    return default;
                }
                float d = 1f / det;
                return new()
                {
                    m00 = (m11 * c5 - m12 * c4 + m13 * c3) * d,
                    m01 = (-m01 * c5 + m02 * c4 - m03 * c3) * d,
                    m02 = (m31 * s5 - m32 * s4 + m33 * s3) * d,
                    m03 = (-m21 * s5 + m22 * s4 - m23 * s3) * d,
                    m10 = (-m10 * c5 + m12 * c2 - m13 * c1) * d,
                    m11 = (m00 * c5 - m02 * c2 + m03 * c1) * d,
                    m12 = (-m30 * s5 + m32 * s2 - m33 * s1) * d,
                    m13 = (m20 * s5 - m22 * s2 + m23 * s1) * d,
                    m20 = (m10 * c4 - m11 * c2 + m13 * c0) * d,
                    m21 = (-m00 * c4 + m01 * c2 - m03 * c0) * d,
                    m22 = (m30 * s4 - m31 * s2 + m33 * s0) * d,
                    m23 = (-m20 * s4 + m21 * s2 - m23 * s0) * d,
                    m30 = (-m10 * c3 + m11 * c1 - m12 * c0) * d,
                    m31 = (m00 * c3 - m01 * c1 + m02 * c0) * d,
                    m32 = (-m30 * s3 + m31 * s1 - m32 * s0) * d,
                    m33 = (m20 * s3 - m21 * s1 + m22 * s0) * d,
                };
            }
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new()
        {
            m00 = a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20 + a.m03 * b.m30,
            m01 = a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21 + a.m03 * b.m31,
            m02 = a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22 + a.m03 * b.m32,
            m03 = a.m00 * b.m03 + a.m01 * b.m13 + a.m02 * b.m23 + a.m03 * b.m33,
            m10 = a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20 + a.m13 * b.m30,
            m11 = a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21 + a.m13 * b.m31,
            m12 = a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22 + a.m13 * b.m32,
            m13 = a.m10 * b.m03 + a.m11 * b.m13 + a.m12 * b.m23 + a.m13 * b.m33,
            m20 = a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20 + a.m23 * b.m30,
            m21 = a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21 + a.m23 * b.m31,
            m22 = a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22 + a.m23 * b.m32,
            m23 = a.m20 * b.m03 + a.m21 * b.m13 + a.m22 * b.m23 + a.m23 * b.m33,
            m30 = a.m30 * b.m00 + a.m31 * b.m10 + a.m32 * b.m20 + a.m33 * b.m30,
            m31 = a.m30 * b.m01 + a.m31 * b.m11 + a.m32 * b.m21 + a.m33 * b.m31,
            m32 = a.m30 * b.m02 + a.m31 * b.m12 + a.m32 * b.m22 + a.m33 * b.m32,
            m33 = a.m30 * b.m03 + a.m31 * b.m13 + a.m32 * b.m23 + a.m33 * b.m33,
        };

        public Vector3 MultiplyPoint(Vector3 p)
        {
            float w = 1f / (m30 * p.x + m31 * p.y + m32 * p.z + m33);
            return new Vector3(
                m00 * p.x + m01 * p.y + m02 * p.z + m03,
                m10 * p.x + m11 * p.y + m12 * p.z + m13,
                m20 * p.x + m21 * p.y + m22 * p.z + m23) * w;
        }
    }

    public struct Rect
    {
        private float m_X, m_Y, m_Width, m_Height;

        public Rect(float x, float y, float width, float height) { m_X = x; m_Y = y; m_Width = width; m_Height = height; }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);

        /// <summary>
        /// These are read-only here; Unity's Rect lets x, y, width, height and the min and max
        /// edges be set.
        /// </summary>
        public float x => m_X;
        public float y => m_Y;
        public float width => m_Width;
        public float height => m_Height;
        public float xMin => m_X;
        public float yMin => m_Y;
        public float xMax => m_X + m_Width;
        public float yMax => m_Y + m_Height;
        public Vector2 center => new(m_X + m_Width / 2f, m_Y + m_Height / 2f);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new(1f, 1f, 1f, 1f);
        public static Color black => new(0f, 0f, 0f, 1f);
        public static Color clear => new(0f, 0f, 0f, 0f);

        public static implicit operator Color32(Color c) => new(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));

        private static byte ToByte(float v) => (byte)System.Math.Round(Mathf.Clamp01(v) * 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }

        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }

    public static class Mathf
    {
        public const float PI = System.MathF.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static int RoundToInt(float f) => (int)System.MathF.Round(f, System.MidpointRounding.ToEven);
        public static int CeilToInt(float f) => (int)System.MathF.Ceiling(f);

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;

        public static float Exp(float power) => System.MathF.Exp(power);
        public static float Cos(float f) => System.MathF.Cos(f);
        public static float Sin(float f) => System.MathF.Sin(f);
        public static float Tan(float f) => System.MathF.Tan(f);
        public static float Atan(float f) => System.MathF.Atan(f);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Repeat(float t, float length) => Clamp(t - System.MathF.Floor(t / length) * length, 0f, length);
        public static float PingPong(float t, float length) => length - System.MathF.Abs(Repeat(t, length * 2f) - length);

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }
}
