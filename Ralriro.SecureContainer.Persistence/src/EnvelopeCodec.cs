using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Ralriro.SecureContainer.Crypto.Encryption;

namespace Ralriro.SecureContainer.Persistence;

/// <summary>
/// Seals a payload, together with its original filename, into a self-describing encrypted and authenticated envelope; only someone who
/// holds the key can verify and decrypt it.
/// </summary>
/// <remarks>
/// Envelope layout:
///   magic      16 bytes   "RALRIRO-ENV-V1\0" (15 bytes) and a zero byte
///   algorithm   1 byte    1 = MKV128, 2 = MKV256
///   reserved    1 byte    0
///   nameLen     2 bytes   uint16 LE — UTF-8 length of original filename (so we can restore it)
///   nonce      24 bytes   CTR seed (generated per-seal)
///   totalLen    8 bytes   uint64 LE — length of the ciphertext
///   filename    nameLen bytes, UTF-8
///   ciphertext  totalLen bytes
///   tag         16 / 32 bytes   CMAC tag over (everything before tag)
/// </remarks>
public static class EnvelopeCodec
{
    static readonly byte[] Magic = "RALRIRO-ENV-V1\0"u8.ToArray();     // 15 bytes; MagicLen's 16th stays 0
    static readonly byte[] SealInfo = "ralriro-envelope-seal-v1"u8.ToArray();

    const int MagicLen = 16;
    const int HeaderLen = MagicLen + 1 + 1 + 2 + NonceCap + 8;    // 52
    const int NonceCap = 24;

    /// <summary>
    /// True iff the file starts with the envelope magic. Cheap — reads only the magic.
    /// </summary>
    public static bool LooksLikeEnvelope(ReadOnlySpan<byte> head) =>
        head.Length >= MagicLen && head[..Magic.Length].SequenceEqual(Magic);

    /// <summary>Seal <paramref name="payload"/> under <paramref name="dek"/>, embedding <paramref name="filename"/> in the header so the original extension survives the round trip.</summary>
    public static byte[] Wrap(ReadOnlySpan<byte> dek, MkvAlgorithm algorithm, string filename, ReadOnlySpan<byte> payload)
    {
        if (dek.IsEmpty) throw new ArgumentException("dek required.", nameof(dek));
        if (string.IsNullOrEmpty(filename)) throw new ArgumentException("filename required.", nameof(filename));
        var nameBytes = Encoding.UTF8.GetBytes(filename);
        // nameLen is stored as a uint16, so a longer UTF-8 name could not be recorded in the
        // header.
        if (nameBytes.Length > ushort.MaxValue) throw new ArgumentException("filename too long (>64 KiB UTF-8).", nameof(filename));

        var sealKey = DeriveSealKey(dek, KeySizeFor(algorithm));
        try
        {
            var nonce = new byte[NonceCap];
            RandomNumberGenerator.Fill(nonce);

            var tagSize = TagSizeFor(algorithm);
            // Example: name "a.txt" (5 bytes), 100-byte payload, MKV256 gives 52 + 5 + 100 + 32 =
            // 189 bytes.
            var total = HeaderLen + nameBytes.Length + payload.Length + tagSize;
            var envelope = new byte[total];

            // Header
            Magic.CopyTo(envelope.AsSpan(0, MagicLen));
            envelope[MagicLen]      = (byte)((algorithm == MkvAlgorithm.Mkv256) ? 2 : 1);  // 1=MKV128, 2=MKV256
            envelope[MagicLen + 1]  = 0;
            BinaryPrimitives.WriteUInt16LittleEndian(envelope.AsSpan(MagicLen + 2, 2), (ushort)nameBytes.Length);
            nonce.CopyTo(envelope.AsSpan(MagicLen + 4, NonceCap));
            BinaryPrimitives.WriteUInt64LittleEndian(envelope.AsSpan(MagicLen + 4 + NonceCap, 8), (ulong)payload.Length);
            nameBytes.CopyTo(envelope.AsSpan(HeaderLen, nameBytes.Length));

            // Encrypt payload directly into envelope
            var ctOffset = HeaderLen + nameBytes.Length;
            using (var blockCipher = MkvBlockCipherFactory.Create(algorithm, sealKey))
            using (var ctr = new MkvCtrCipher(blockCipher))
            {
                // Counter starts at 0 for each seal; a fresh random nonce per call keeps the
                // keystream from repeating under the same seal key.
                ctr.Transform(nonce.AsSpan(0, ctr.NonceSizeBytes), 0UL, payload, envelope.AsSpan(ctOffset, payload.Length));

                using var cmac = new MkvCmac(blockCipher);
                // The tag is computed after encryption, over the header, filename and ciphertext,
                // in that order, as TryUnwrap expects.
                cmac.Update(envelope.AsSpan(0, ctOffset + payload.Length));
                var tagFull = new byte[cmac.TagSizeBytes];
                cmac.Finish(tagFull);
                // The tag is the first tagSize bytes of the CMAC output; with MKV256 this
                // presumes TagSizeBytes is at least 32.
                tagFull.AsSpan(0, tagSize).CopyTo(envelope.AsSpan(ctOffset + payload.Length, tagSize));
                return envelope;
            }
        }
        finally { CryptographicOperations.ZeroMemory(sealKey); }
    }

    /// <summary>
    /// Try to verify + decrypt <paramref name="envelope"/>. Returns null on any failure (no magic, truncated, MAC mismatch).
    /// Never throws on AuthFail.
    /// </summary>
    public static Extracted? TryUnwrap(ReadOnlySpan<byte> dek, ReadOnlySpan<byte> envelope)
    {
        // The smallest envelope is a 52-byte header, an empty name and payload, and the shorter
        // 16-byte tag; anything below that cannot be parsed.
        if (envelope.Length < HeaderLen + 16) return null;          // smaller than minimal tag
        if (!envelope[..Magic.Length].SequenceEqual(Magic)) return null;

        var algTag = envelope[MagicLen];
        var algorithm = algTag switch { 1 => MkvAlgorithm.Mkv128, 2 => MkvAlgorithm.Mkv256, _ => (MkvAlgorithm?)null };
        if (algorithm is null) return null;

        var nameLen = BinaryPrimitives.ReadUInt16LittleEndian(envelope.Slice(MagicLen + 2, 2));
        var nonce = envelope.Slice(MagicLen + 4, NonceCap);
        var totalLen64 = BinaryPrimitives.ReadUInt64LittleEndian(envelope.Slice(MagicLen + 4 + NonceCap, 8));
        // The length is checked against int.MaxValue before the cast, so a huge or
        // negative-looking value is refused instead of wrapping.
        if (totalLen64 > int.MaxValue) return null;
        var totalLen = (int)totalLen64;

        var tagSize = TagSizeFor(algorithm.Value);
        // The declared lengths must account for every byte exactly; trailing or missing bytes
        // reject the envelope before any key work. Example: name 8, ciphertext 100, MKV128 gives
        // 52 + 8 + 100 + 16 = 176.
        var expectedSize = HeaderLen + nameLen + totalLen + tagSize;
        if (envelope.Length != expectedSize) return null;

        var name = Encoding.UTF8.GetString(envelope.Slice(HeaderLen, nameLen));
        // Checked only after decoding, so a zero nameLen also rejects the envelope; Wrap never
        // writes an empty name.
        if (string.IsNullOrEmpty(name)) return null;

        var ctOffset = HeaderLen + nameLen;
        var sealKey = DeriveSealKey(dek, KeySizeFor(algorithm.Value));
        try
        {
            using var blockCipher = MkvBlockCipherFactory.Create(algorithm.Value, sealKey);

            // Verify MAC first (constant-time): tampering is indistinguishable from wrong password -- collapse to null.
            using (var cmac = new MkvCmac(blockCipher))
            {
                // The MAC covers the header and filename as well as the ciphertext, so a changed
                // algorithm byte, nonce or name fails verification.
                cmac.Update(envelope[..(ctOffset + totalLen)]);
                Span<byte> reference = stackalloc byte[cmac.TagSizeBytes];
                cmac.Finish(reference);
                // Only the first tagSize bytes of the full CMAC output are compared, matching the
                // truncation done in Wrap.
                if (!CryptographicOperations.FixedTimeEquals(reference[..tagSize], envelope.Slice(ctOffset + totalLen, tagSize)))
                    return null;
            }

            var bytes = new byte[totalLen];
            using var ctr = new MkvCtrCipher(blockCipher);
            // Decryption runs only after the tag matched, so unauthenticated ciphertext is never
            // turned into plaintext.
            ctr.Transform(nonce[..ctr.NonceSizeBytes], 0UL, envelope.Slice(ctOffset, totalLen), bytes);
            return new Extracted(SanitizeName(name), bytes);
        }
        finally { CryptographicOperations.ZeroMemory(sealKey); }
    }

    static int KeySizeFor(MkvAlgorithm a) => a == MkvAlgorithm.Mkv256 ? 32 : 16;
    static int TagSizeFor(MkvAlgorithm a) => a == MkvAlgorithm.Mkv256 ? 32 : 16;

    static byte[] DeriveSealKey(ReadOnlySpan<byte> dek, int keyBytes)
    {
        // HMAC-SHA256 over a fixed seal label, keyed by the DEK; HKDF-Expand only when more key bytes are needed. Keeps the seal-key
        // domain separate from other keys derived from the same DEK.
        using var hmac = new HMACSHA256(dek.ToArray());
        var prk = hmac.ComputeHash(SealInfo);
        // For 16- or 32-byte keys the HMAC output is cut directly and HKDF is never reached; the
        // returned slice is a new array, which callers zero.
        if (keyBytes <= prk.Length) return prk[..keyBytes];
        var output = new byte[keyBytes];
        HKDF.Expand(HashAlgorithmName.SHA256, prk, output, SealInfo);
        CryptographicOperations.ZeroMemory(prk);
        return output;
    }

    static string SanitizeName(string name)
    {
        // Strip any path -- a hostile envelope on disk shouldn't be able to make us write outside the user's chosen
        // save directory.
        var leaf = Path.GetFileName(name);
        // Path.GetFileName returns empty for a name ending in a separator; the raw name is then
        // used, and separators are replaced below.
        if (string.IsNullOrEmpty(leaf)) leaf = name;
        var sb = new StringBuilder(leaf.Length);
        foreach (var ch in leaf)
        {
            if (ch is '\0' or '\\' or '/' or '\r' or '\n') { sb.Append('_'); continue; }
            sb.Append(ch);
        }

        // A name that sanitizes to nothing falls back to a fixed default so the caller always gets
        // a usable filename.
        return sb.Length == 0 ? "envelope.bin" : sb.ToString();
    }

    /// <summary>
    /// Result of <see cref="TryUnwrap"/> — the original payload bytes and the filename that was embedded at seal time.
    /// </summary>
    public sealed record Extracted(string Name, byte[] Bytes);
}
