/*
 * Checks Ed25519 signatures: decodes the public key A and the R half of the signature as curve
 * points, hashes R, A and the message with SHA-512, and tests whether S·B equals R + h·A. Points
 * are kept in extended X, Y, Z, T coordinates and combined with a single addition formula that Mul
 * also uses for doubling. Any malformed input, or exception, yields false.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace Zalbevel
{
    // Ed25519 signature verification (RFC 8032) over BigInteger in extended coordinates. Verify-only,
    // public-key only. Not constant-time; the inputs are a public key and a signature.
    internal static class Ed25519
    {
        private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
        private static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        /// <summary>
        /// Static fields are initialised in textual order, and D calls Inv, which reads P, so P
        /// must stay declared above D.
        /// </summary>
        private static readonly BigInteger D = Mod(-121665 * Inv(121666));
        private static readonly BigInteger D2 = Mod(2 * D);
        private static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);
        private static readonly BigInteger Bx = BigInteger.Parse("15112221349535400772501151409588531511454012693041857206046113283949847762202");
        private static readonly BigInteger By = BigInteger.Parse("46316835694926478169428394003475163141307993866256225615783033603165251855960");

        private struct Pt { public BigInteger X, Y, Z, T; }

        private static BigInteger Mod(BigInteger a) { var r = a % P; return r.Sign < 0 ? r + P : r; }
        /// <summary>
        /// Inverse by Fermat's little theorem: a^(P−2) mod P, valid because P is prime; zero maps
        /// to zero.
        /// </summary>
        private static BigInteger Inv(BigInteger a) { return BigInteger.ModPow(Mod(a), P - 2, P); }

        // Extended twisted-Edwards addition (Hisil et al.).
        private static Pt Add(Pt a, Pt b)
        {
            var A = Mod((a.Y - a.X) * (b.Y - b.X));
            var B = Mod((a.Y + a.X) * (b.Y + b.X));
            var C = Mod(a.T * D2 * b.T);
            var DD = Mod(a.Z * 2 * b.Z);
            var E = B - A; var F = DD - C; var G = DD + C; var H = B + A;
            return new Pt { X = Mod(E * F), Y = Mod(G * H), T = Mod(E * H), Z = Mod(F * G) };
        }

        /// <summary>
        /// Double-and-add from the low bit up. For s=5 (binary 101), bit 0 adds p, bit 1 only
        /// doubles, and bit 2 adds 4p, giving 5p. Starts from the identity point (0, 1).
        /// </summary>
        private static Pt Mul(BigInteger s, Pt p)
        {
            var q = new Pt { X = 0, Y = 1, Z = 1, T = 0 };
            while (s > 0) { if (!s.IsEven) q = Add(q, p); p = Add(p, p); s >>= 1; }
            return q;
        }

        /// <summary>
        /// Compares the affine points X/Z and Y/Z by cross-multiplying, which avoids computing
        /// inverses.
        /// </summary>
        private static bool Equal(Pt a, Pt b) => Mod(a.X * b.Z - b.X * a.Z).IsZero && Mod(a.Y * b.Z - b.Y * a.Z).IsZero;

        private static BigInteger FromLE(byte[] b, int off, int len)
        {
            // The extra zero byte at the top keeps BigInteger's little-endian two's-complement
            // reading non-negative.
            var t = new byte[len + 1];
            Array.Copy(b, off, t, 0, len);
            return new BigInteger(t);
        }

        private static bool Decompress(byte[] s, int off, out Pt pt)
        {
            pt = default(Pt);
            var yb = new byte[32];
            Array.Copy(s, off, yb, 0, 32);
            // The top bit of the last byte carries x's parity; the rest is the y coordinate.
            int sign = (yb[31] >> 7) & 1;
            yb[31] &= 0x7f;
            var y = FromLE(yb, 0, 32);
            if (y >= P) return false;
            var y2 = Mod(y * y);
            var u = Mod(y2 - 1);
            var v = Mod(D * y2 + 1);
            // From the curve equation, x² = (y² − 1) / (d·y² + 1).
            var x2 = Mod(u * Inv(v));
            BigInteger x;
            if (x2.IsZero)
            {
                if (sign == 1) return false;
                pt = new Pt { X = 0, Y = y, Z = 1, T = 0 };
                return true;
            }
            // The candidate root is x2^((P+3)/8). If its square is off by the factor −1, it is
            // multiplied by SqrtM1; if it is still wrong, x2 has no root and the encoding is
            // rejected.
            x = BigInteger.ModPow(x2, (P + 3) / 8, P);
            if (!Mod(x * x - x2).IsZero) x = Mod(x * SqrtM1);
            if (!Mod(x * x - x2).IsZero) return false;
            if ((int)(x % 2) != sign) x = P - x;
            pt = new Pt { X = x, Y = y, Z = 1, T = Mod(x * y) };
            return true;
        }

        // Verify Ed25519 signature sig (64 bytes: R||S) over msg with pubkey pub (32 bytes).
        public static bool Verify(byte[] sig, byte[] msg, byte[] pub)
        {
            try
            {
                if (sig == null || pub == null || sig.Length != 64 || pub.Length != 32) return false;
                Pt A;
                if (!Decompress(pub, 0, out A)) return false;
                Pt R;
                if (!Decompress(sig, 0, out R)) return false;
                var S = FromLE(sig, 32, 32);
                // A scalar S that is not below L is rejected.
                if (S >= L) return false;
                byte[] hb;
                using (var sha = SHA512.Create()) hb = sha.ComputeHash(sig.Take(32).Concat(pub).Concat(msg).ToArray());
                // h = SHA-512(R ‖ A ‖ msg) read little-endian and reduced mod L. A null msg throws
                // inside the try and yields false.
                var h = FromLE(hb, 0, 64) % L;
                Pt B = new Pt { X = Bx, Y = By, Z = 1, T = Mod(Bx * By) };
                var left = Mul(S, B);
                var right = Add(R, Mul(h, A));
                return Equal(left, right);
            }
            catch { return false; }
        }
    }
}
