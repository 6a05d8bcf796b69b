using System;
using System.Numerics;
using System.Security.Cryptography;

namespace TellaRex
{
    /// <summary>
    /// Ed25519 <b>verification</b> (RFC 8032), in pure C#.
    /// </summary>
    public static class Ed25519
    {
        static readonly BigInteger P;                  // the field prime, 2^255 - 19
        static readonly BigInteger L;                  // the group order
        static readonly BigInteger D;                  // the curve constant d = -121665 / 121666
        static readonly BigInteger SqrtM1;             // sqrt(-1) mod P
        static readonly BigInteger[] G;                // the base point, in extended coordinates (x, y, z, t)

        static Ed25519()
        {
            P = BigInteger.Pow(2, 255) - 19;
            L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
            // d is a field element, so the division is done as multiplication by the modular
            // inverse.
            D = Mod(-121665 * Inv(121666));
            SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);
            BigInteger by = Mod(4 * Inv(5));
            // The base point has the even x, hence sign 0.
            BigInteger bx = RecoverX(by, 0).Value;
            G = new BigInteger[] { bx, by, 1, Mod(bx * by) };
        }

        /// <summary>
        /// BigInteger % keeps the dividend's sign, so negatives are shifted into 0..P-1.
        /// </summary>
        static BigInteger Mod(BigInteger a) { BigInteger r = a % P; return r.Sign < 0 ? r + P : r; }
        static BigInteger Inv(BigInteger a) { return BigInteger.ModPow(Mod(a), P - 2, P); }

        /// <summary>Point addition in extended coordinates (a = -1 twisted Edwards).</summary>
        static BigInteger[] Add(BigInteger[] a, BigInteger[] b)
        {
            BigInteger A = Mod((a[1] - a[0]) * (b[1] - b[0]));
            BigInteger B = Mod((a[1] + a[0]) * (b[1] + b[0]));
            // C carries the extra factor 2 of the extended-coordinate formula for a = -1 curves.
            BigInteger C = Mod(2 * a[3] * b[3] * D);
            BigInteger E = Mod(2 * a[2] * b[2]);
            BigInteger H = B - A, F = E - C, Gp = E + C, I = B + A;
            return new BigInteger[] { Mod(H * F), Mod(Gp * I), Mod(F * Gp), Mod(H * I) };
        }

        /// <summary>point * s, by double-and-add (the neutral element is the extended point (0, 1), t = 0).</summary>
        static BigInteger[] Mul(BigInteger s, BigInteger[] point)
        {
            var q = new BigInteger[] { 0, 1, 1, 0 };
            for (; s.Sign > 0; s >>= 1)
            {
                if (!s.IsEven) q = Add(q, point);
                point = Add(point, point);
            }
            return q;
        }

        static bool Equal(BigInteger[] a, BigInteger[] b)
        {
            // Points are compared projectively, X1*Z2 == X2*Z1 and Y1*Z2 == Y2*Z1, so no inversion
            // is needed.
            return Mod(a[0] * b[2] - b[0] * a[2]).IsZero && Mod(a[1] * b[2] - b[1] * a[2]).IsZero;
        }

        /// <summary>The x coordinate a point with this y coordinate must have (none when there is none).</summary>
        static BigInteger? RecoverX(BigInteger y, int sign)
        {
            // A y of P or more is a non-canonical encoding and is rejected.
            if (y >= P) return null;
            BigInteger x2 = Mod((y * y - 1) * Inv(D * y * y + 1));
            // x = 0 has no negative, so a set sign bit with x = 0 is invalid.
            if (x2.IsZero) return sign == 0 ? BigInteger.Zero : null;
            // Since P ≡ 5 mod 8, this power gives a square root of x2 or of -x2; the next line
            // corrects the second case.
            BigInteger x = BigInteger.ModPow(x2, (P + 3) / 8, P);
            if (!Mod(x * x - x2).IsZero) x = Mod(x * SqrtM1);
            if (!Mod(x * x - x2).IsZero) return null;
            if ((int)(x & 1) != sign) x = P - x;
            return x;
        }

        /// <summary>An unsigned little-endian integer (a zero byte is appended so it never reads as negative).</summary>
        static BigInteger Little(byte[] data, int offset, int count)
        {
            // The extra zero byte stays the most significant, keeping the value unsigned.
            var buf = new byte[count + 1];
            Array.Copy(data, offset, buf, 0, count);
            return new BigInteger(buf);
        }

        /// <summary>An encoded curve point (RFC 8032), in extended coordinates — or <c>null</c> if not on the curve.</summary>
        static BigInteger[] Decompress(byte[] data, int offset)
        {
            BigInteger y = Little(data, offset, 32);
            // Bit 255 of the encoding is the parity of x; the low 255 bits are y.
            int sign = (int)(y >> 255);
            y &= (BigInteger.One << 255) - 1;
            BigInteger? x = RecoverX(y, sign);
            return x == null ? null : new BigInteger[] { x.Value, y, 1, Mod(x.Value * y) };
        }

        /// <summary>Is the signature valid for this <paramref name="message"/> under this <paramref name="publicKey"/>?</summary>
        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            if (publicKey == null || signature == null || publicKey.Length != 32 || signature.Length != 64) return false;
            BigInteger[] A = Decompress(publicKey, 0), R = Decompress(signature, 0);
            if (A == null || R == null) return false;
            BigInteger s = Little(signature, 32, 32);
            if (s >= L) return false;                              // S must be fully reduced
            byte[] h;
            using (var sha = SHA512.Create())
            {
                // message must not be null; a null message throws here rather than returning
                // false.
                var joined = new byte[64 + message.Length];
                Array.Copy(signature, 0, joined, 0, 32);
                Array.Copy(publicKey, 0, joined, 32, 32);
                Array.Copy(message, 0, joined, 64, message.Length);
                h = sha.ComputeHash(joined);
            }
            // k = SHA-512(R || A || message) read little-endian, reduced mod L.
            BigInteger k = Little(h, 0, 64) % L;
            // S*G == R + k*A : the defining equation of a valid Ed25519 signature.
            return Equal(Mul(s, G), Add(R, Mul(k, A)));
        }

        /// <summary>A hexadecimal string → bytes, for a signature that arrives as one.</summary>
        public static byte[] FromHex(string hex)
        {
            // An empty string yields an empty array; odd length is rejected before parsing.
            if (hex == null || hex.Length % 2 != 0) throw new FormatException("not hex");
            var b = new byte[hex.Length / 2];
            // A pair that is not hexadecimal makes Convert.ToByte throw a FormatException.
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }
    }
}
