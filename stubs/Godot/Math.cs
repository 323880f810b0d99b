// Stand-in for the Godot engine API: vectors, colours, rotations, transforms, Mathf and GD (plain C# math, not the engine).
using System;

namespace Godot
{
    /// <summary>
    /// Godot's EulerOrder also has Zyx, which is missing here, so the last case of Basis.FromEuler
    /// is only reached through an undefined enum value.
    /// </summary>
    public enum EulerOrder { Xyz, Xzy, Yxz, Yzx, Zxy }

    public partial struct Vector2 : IEquatable<Vector2>
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
        public bool Equals(Vector2 o) => X == o.X && Y == o.Y;
        public override bool Equals(object o) => o is Vector2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
    }

    public partial struct Vector2I : IEquatable<Vector2I>
    {
        public int X, Y;
        public Vector2I(int x, int y) { X = x; Y = y; }
        public bool Equals(Vector2I o) => X == o.X && Y == o.Y;
        public override bool Equals(object o) => o is Vector2I v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
    }

    public partial struct Vector3 : IEquatable<Vector3>
    {
        /// <summary>
        /// Godot's Vector3.Axis has X = 0, Y = 1 and Z = 2. This stub has no X, and Y is 0 and Z is
        /// 1, so the integer values differ from the engine's.
        /// </summary>
        public enum Axis { Y, Z }
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static readonly Vector3 Zero = new(0, 0, 0);
        public static readonly Vector3 One = new(1, 1, 1);
        public static readonly Vector3 Up = new(0, 1, 0);
        public static readonly Vector3 Back = new(0, 0, 1);
        public static readonly Vector3 Right = new(1, 0, 0);

        public float LengthSquared() => X * X + Y * Y + Z * Z;
        public float Length() => MathF.Sqrt(LengthSquared());
        public float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();
        public float DistanceTo(Vector3 to) => (to - this).Length();
        public float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
        public Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public Vector3 Normalized() { float l = Length(); return l == 0 ? Zero : this / l; }
        /// <summary>Rotates this vector around the (normalized) axis by angle radians.</summary>
        public Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator /(Vector3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);
        public bool Equals(Vector3 o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
    }

    public partial struct Vector3I : IEquatable<Vector3I>
    {
        public int X, Y, Z;
        public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }
        public static readonly Vector3I Zero = new(0, 0, 0);

        public static Vector3I operator +(Vector3I a, Vector3I b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static bool operator ==(Vector3I a, Vector3I b) => a.Equals(b);
        public static bool operator !=(Vector3I a, Vector3I b) => !a.Equals(b);
        public bool Equals(Vector3I o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object o) => o is Vector3I v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public partial struct Color : IEquatable<Color>
    {
        public float R, G, B, A;
        public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
        static int To8(float c) => (int)MathF.Round(Math.Clamp(c, 0f, 1f) * 255f);
        /// <summary>Hex "rrggbb" or "rrggbbaa" (no '#').</summary>
        public string ToHtml(bool includeAlpha = true) =>
            $"{To8(R):x2}{To8(G):x2}{To8(B):x2}" + (includeAlpha ? $"{To8(A):x2}" : "");

        public bool Equals(Color o) => R == o.R && G == o.G && B == o.B && A == o.A;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(R, G, B, A);
        public override string ToString() => $"({R:0.###}, {G:0.###}, {B:0.###}, {A:0.###})";
    }

    public static partial class Colors
    {
        public static readonly Color White = new(1, 1, 1);
    }

    public partial struct Quaternion : IEquatable<Quaternion>
    {
        public float X, Y, Z, W;
        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        /// <summary>Rotation of angle radians around a normalized axis.</summary>
        public Quaternion(Vector3 axis, float angle)
        {
            float s = MathF.Sin(angle / 2);
            X = axis.X * s; Y = axis.Y * s; Z = axis.Z * s; W = MathF.Cos(angle / 2);
        }
        public static readonly Quaternion Identity = new(0, 0, 0, 1);

        public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z + W * W);
        public Quaternion Normalized() { float l = Length(); return l == 0 ? Identity : new(X / l, Y / l, Z / l, W / l); }
        /// <summary>Euler angles (radians) in YXZ order: yaw, then pitch, then roll.</summary>
        public static Quaternion FromEuler(Vector3 euler) =>
            new Quaternion(Vector3.Up, euler.Y) * new Quaternion(Vector3.Right, euler.X) * new Quaternion(Vector3.Back, euler.Z);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
            a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
            a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
            a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.X, q.Y, q.Z);
            var t = u.Cross(v) * 2f;
            return v + t * q.W + u.Cross(t);
        }

        public bool Equals(Quaternion o) => X == o.X && Y == o.Y && Z == o.Z && W == o.W;
        public override bool Equals(object o) => o is Quaternion q && Equals(q);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);
        public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###}, {W:0.###})";
    }

    /// <summary>3x3 matrix; X, Y, Z are its columns (the local axes).</summary>
    public partial struct Basis : IEquatable<Basis>
    {
        public Vector3 X, Y, Z;
        public Basis(Vector3 x, Vector3 y, Vector3 z) { X = x; Y = y; Z = z; }
        public Basis(Vector3 axis, float angle) : this(new Quaternion(axis.Normalized(), angle)) { }
        public Basis(Quaternion q)
        {
            X = q * Vector3.Right; Y = q * Vector3.Up; Z = q * Vector3.Back;
        }
        public static readonly Basis Identity = new(Vector3.Right, Vector3.Up, Vector3.Back);
        public static Basis FromScale(Vector3 s) => new(new Vector3(s.X, 0, 0), new Vector3(0, s.Y, 0), new Vector3(0, 0, s.Z));

        /// <summary>Euler angles in radians; for order "ABC" the matrix is R_A * R_B * R_C.</summary>
        public static Basis FromEuler(Vector3 e, EulerOrder order = EulerOrder.Yxz)
        {
            Basis rx = new(Vector3.Right, e.X), ry = new(Vector3.Up, e.Y), rz = new(Vector3.Back, e.Z);
            return order switch
            {
                EulerOrder.Xyz => rx * ry * rz,
                EulerOrder.Xzy => rx * rz * ry,
                EulerOrder.Yxz => ry * rx * rz,
                EulerOrder.Yzx => ry * rz * rx,
                EulerOrder.Zxy => rz * rx * ry,
                _ => rz * ry * rx,
            };
        }

        float M(int row, int col) { var c = col == 0 ? X : col == 1 ? Y : Z; return row == 0 ? c.X : row == 1 ? c.Y : c.Z; }

        /// <summary>Euler angles (radians) of the rotation part, YXZ order.</summary>
        public Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
        {
            var b = Orthonormalized();
            if (order == EulerOrder.Yxz)
            {
                // M = Ry*Rx*Rz: m12 = -sin x, m02/m22 = tan y, m10/m11 = tan z
                float m12 = b.M(1, 2);
                if (m12 >= 1f - 1e-6f) return new(-MathF.PI / 2, -MathF.Atan2(b.M(0, 1), b.M(0, 0)), 0);
                if (m12 <= -1f + 1e-6f) return new(MathF.PI / 2, MathF.Atan2(b.M(0, 1), b.M(0, 0)), 0);
                return new(MathF.Asin(-m12), MathF.Atan2(b.M(0, 2), b.M(2, 2)), MathF.Atan2(b.M(1, 0), b.M(1, 1)));
            }
            // This stub supports only YXZ and throws for every other order. Godot's Basis.GetEuler
            // handles every EulerOrder.
            throw new NotSupportedException("GetEuler order " + order);
        }

        /// <summary>
        /// This stub always gives positive lengths. Godot's Basis.Scale multiplies them by the sign
        /// of the determinant, so a mirrored basis gives a negative scale there.
        /// </summary>
        public Vector3 Scale => new(X.Length(), Y.Length(), Z.Length());
        public float Determinant() => X.Dot(Y.Cross(Z));
        public Basis Orthonormalized()
        {
            var x = X.Normalized();
            var y = (Y - x * x.Dot(Y)).Normalized();
            var z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
            return new(x, y, z);
        }
        public Basis Transposed() => new(new(X.X, Y.X, Z.X), new(X.Y, Y.Y, Z.Y), new(X.Z, Y.Z, Z.Z));
        public Basis Inverse()
        {
            // rows of the inverse are the cross products of the columns / det
            float det = Determinant();
            var r0 = Y.Cross(Z) / det; var r1 = Z.Cross(X) / det; var r2 = X.Cross(Y) / det;
            return new Basis(r0, r1, r2).Transposed();
        }
        public Quaternion GetRotationQuaternion()
        {
            var b = Orthonormalized();
            float m00 = b.X.X, m11 = b.Y.Y, m22 = b.Z.Z, tr = m00 + m11 + m22;
            Quaternion q;
            if (tr > 0) { float s = MathF.Sqrt(tr + 1) * 2; q = new((b.Y.Z - b.Z.Y) / s, (b.Z.X - b.X.Z) / s, (b.X.Y - b.Y.X) / s, 0.25f * s); }
            else if (m00 > m11 && m00 > m22) { float s = MathF.Sqrt(1 + m00 - m11 - m22) * 2; q = new(0.25f * s, (b.Y.X + b.X.Y) / s, (b.Z.X + b.X.Z) / s, (b.Y.Z - b.Z.Y) / s); }
            else if (m11 > m22) { float s = MathF.Sqrt(1 + m11 - m00 - m22) * 2; q = new((b.Y.X + b.X.Y) / s, 0.25f * s, (b.Z.Y + b.Y.Z) / s, (b.Z.X - b.X.Z) / s); }
            else { float s = MathF.Sqrt(1 + m22 - m00 - m11) * 2; q = new((b.Z.X + b.X.Z) / s, (b.Z.Y + b.Y.Z) / s, 0.25f * s, (b.X.Y - b.Y.X) / s); }
            return q.Normalized();
        }

        public static Vector3 operator *(Basis b, Vector3 v) => b.X * v.X + b.Y * v.Y + b.Z * v.Z;
        public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
        public static bool operator ==(Basis a, Basis b) => a.Equals(b);
        public static bool operator !=(Basis a, Basis b) => !a.Equals(b);
        public bool Equals(Basis o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object o) => o is Basis b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
    }

    public partial struct Transform3D : IEquatable<Transform3D>
    {
        public Basis Basis;
        public Vector3 Origin;
        public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
        public static readonly Transform3D Identity = new(Basis.Identity, Vector3.Zero);
        public Transform3D Orthonormalized() => new(Basis.Orthonormalized(), Origin);
        public Transform3D AffineInverse() { var inv = Basis.Inverse(); return new(inv, -(inv * Origin)); }
        public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
        public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;

        public bool Equals(Transform3D o) => Basis == o.Basis && Origin == o.Origin;
        public override bool Equals(object o) => o is Transform3D t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(Basis, Origin);
        public override string ToString() => $"[{Basis} - {Origin}]";
    }

    public static partial class Mathf
    {
        public const float Pi = MathF.PI;
        public static float DegToRad(float deg) => deg * (Pi / 180f);
        public static float RadToDeg(float rad) => rad * (180f / Pi);
        public static float Sin(float s) => MathF.Sin(s);
        public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;

    }

    /// <summary>Global helpers: randomness from System.Random.</summary>
    public static partial class GD
    {
        /// <summary>
        /// This stub uses System.Random, and Seed cuts the seed to 32 bits. A given seed therefore
        /// gives other numbers than Godot's own PCG-based generator does.
        /// </summary>
        static Random _rng = new();
        /// <summary>Makes the random sequence repeatable.</summary>
        public static void Seed(ulong seed) => _rng = new Random(unchecked((int)seed));
        public static float Randf() => _rng.NextSingle();
        /// <summary>Integer in [from, to], both ends included.</summary>
        public static int RandRange(int from, int to) => to < from ? from : _rng.Next(from, to + 1);
    }
}
