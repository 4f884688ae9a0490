/*
 * Recovers a secret from Shamir shares by Lagrange interpolation at x = 0, done separately for
 * each byte position in GF(2^8) with the AES reduction polynomial. The static constructor builds
 * exponent and logarithm tables once, and the private field helpers turn multiplication and
 * inversion into lookups on them. Reconstruct first narrows the input to exactly threshold shares
 * with distinct nonzero indices and equal-length Y arrays.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Ralriro.SecureContainer.Crypto.Shamir;

public static class ShamirSecretSharing
{
    /// <summary>
    /// Maps each nonzero element to its exponent base 3. Entry 0 is never filled and never read,
    /// because the helpers handle zero before any lookup.
    /// </summary>
    private static readonly byte[] LogTable;
    /// <summary>
    /// Holds 3^i for i in 0..254, then repeats that cycle from index 255. A sum of two logarithms,
    /// at most 254 + 254 = 508, can therefore index it without reducing mod 255.
    /// </summary>
    private static readonly byte[] ExpTable;

    public static byte[] Reconstruct(IReadOnlyList<Share> shares, int threshold)
    {
        if (shares is null) throw new ArgumentNullException(nameof(shares));
        if (threshold < 1) throw new ArgumentOutOfRangeException(nameof(threshold));
        if (shares.Count < threshold)
        {
            throw new ArgumentException(
                $"need at least {threshold} shares; got {shares.Count}.",
                nameof(shares));
        }

        // Shares are taken in input order, and for a repeated index only the first one counts. The
        // scan stops as soon as threshold distinct shares are found, so later entries are neither
        // checked nor used.
        var distinct = new List<Share>(threshold);
        var seenIndices = new HashSet<byte>();
        foreach (Share s in shares)
        {
            if (s is null) throw new ArgumentException("share entry is null.", nameof(shares));
            // Index 0 is rejected because x = 0 is where the secret sits. Distinct indices keep
            // every Lagrange denominator nonzero, so GfInverse cannot throw here.
            if (s.Index == 0)
                throw new ArgumentException("share index must be in [1,255].", nameof(shares));
            if (s.Y is null || s.Y.Length == 0)
                throw new ArgumentException("share Y must be non-empty.", nameof(shares));
            if (seenIndices.Add(s.Index))
            {
                distinct.Add(s);
                if (distinct.Count == threshold) break;
            }
        }
        if (distinct.Count < threshold)
        {
            throw new ArgumentException(
                $"need at least {threshold} DISTINCT-index shares; got {distinct.Count}.",
                nameof(shares));
        }

        int shareLength = distinct[0].Y.Length;
        for (int i = 1; i < distinct.Count; i++)
        {
            if (distinct[i].Y.Length != shareLength)
                throw new ArgumentException("share lengths disagree.", nameof(shares));
        }

        var result = new byte[shareLength];
        var xs = new byte[threshold];
        var ys = new byte[threshold];

        // With threshold 1 the j loop never runs, basis stays 1, and each result byte equals that
        // share's Y byte.
        for (int byteIdx = 0; byteIdx < shareLength; byteIdx++)
        {
            for (int j = 0; j < threshold; j++)
            {
                xs[j] = distinct[j].Index;
                ys[j] = distinct[j].Y[byteIdx];
            }
            byte secret = 0;
            for (int i = 0; i < threshold; i++)
            {
                // Lagrange basis L_i(0) = prod_{j != i} x_j / (x_i ^ x_j)
                byte numerator = 1;
                byte denominator = 1;
                for (int j = 0; j < threshold; j++)
                {
                    if (j == i) continue;
                    // Subtraction is XOR here, so the textbook factor (0 - x_j) reduces to x_j.
                    // That is why the numerator multiplies the raw indices.
                    numerator = GfMul(numerator, xs[j]);
                    denominator = GfMul(denominator, GfSub(xs[j], xs[i]));
                }
                byte basis = GfMul(numerator, GfInverse(denominator));
                byte term = GfMul(ys[i], basis);
                secret = GfAdd(secret, term);
            }
            result[byteIdx] = secret;
        }

        return result;
    }

    static ShamirSecretSharing()
    {
        // Each step doubles x, reducing by 0x1B when the top bit spills out, then XORs in the
        // previous value, so x becomes x·3. The sequence starts 1, 3, 5. Because 3 generates all
        // 255 nonzero elements, each one gets exactly one LogTable entry.
        ExpTable = new byte[512];
        LogTable = new byte[256];
        byte x = 1;
        for (int i = 0; i < 255; i++)
        {
            ExpTable[i] = x;
            LogTable[x] = (byte)i;
            byte hi = (byte)(x & 0x80);
            x = (byte)(x << 1);
            if (hi != 0)
            {
                x = (byte)(x ^ 0x1B); // AES reduction polynomial
            }
            x = (byte)(x ^ ExpTable[i]);
        }
        for (int i = 255; i < 512; i++)
        {
            ExpTable[i] = ExpTable[i - 255];
        }
    }

    private static byte GfAdd(byte a, byte b) => (byte)(a ^ b);
    private static byte GfSub(byte a, byte b) => (byte)(a ^ b); // add and sub are identical in GF(2^n)

    private static byte GfMul(byte a, byte b)
    {
        if (a == 0 || b == 0) return 0;
        // log a + log b is at most 508; ExpTable has 512 entries — no modulo needed
        return ExpTable[LogTable[a] + LogTable[b]];
    }

    private static byte GfInverse(byte a)
    {
        // Every nonzero a satisfies a^255 = 1, and log a lies in 0..254, so the index stays within
        // 1..255. For a = 1 the lookup is ExpTable[255], which is 1.
        if (a == 0)
            throw new InvalidOperationException("GF inverse of zero is undefined.");
        // a^(-1) = exp(255 - log(a))  for a != 0
        return ExpTable[255 - LogTable[a]];
    }

    private static byte EvalPolyAt(ReadOnlySpan<byte> coeffs, byte x)
    {
        // Horner: coeffs[0] + coeffs[1]*x + ... + coeffs[k]*x^k
        if (coeffs.Length == 0) return 0;
        byte acc = coeffs[coeffs.Length - 1];
        for (int i = coeffs.Length - 2; i >= 0; i--)
        {
            acc = GfAdd(GfMul(acc, x), coeffs[i]);
        }
        return acc;
    }

    /// <summary>
    /// One Shamir share — the index ∈ [1..255] (share #0 is reserved for the
    /// secret itself) and the field-element bytes.
    /// </summary>
    public sealed record Share(byte Index, byte[] Y);
}
