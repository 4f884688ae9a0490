/*
 * Tests the cryptographic building blocks one at a time, each with fresh random keys:
 * MkvEncryptionService for authenticated encryption and per-sector encryption, and MkvCmac against
 * the published RFC 4493 AES-128 vectors. DekEnvelope wraps a data key under a password-derived
 * KEK or a recovery-key KEK, each bound to a label. The other tests cover KeyDerivationFactory's
 * choice of KDF, the password entropy scores, and Shamir reconstruction with shares built so the
 * secret is known. No test depends on another's state.
 */
using System.Security.Cryptography;
using System.Text;
using Ralriro.SecureContainer.Crypto.Encryption;
using Ralriro.SecureContainer.Crypto.Kdf;
using Ralriro.SecureContainer.Crypto.Password;
using Ralriro.SecureContainer.Crypto.Shamir;
using Ralriro.SecureContainer.Domain.Enums;

namespace Ralriro.SecureContainer.Tests;

public class CryptoTests
{
    /// <summary>
    /// Passed as associated data when sealing. Decrypt must get the same bytes, as the wrong-AAD
    /// case below shows.
    /// </summary>
    private static readonly byte[] Aad = "header"u8.ToArray();

    [Theory]
    [InlineData(MkvAlgorithm.Mkv128)]
    [InlineData(MkvAlgorithm.Mkv256)]
    public void Encrypt_then_decrypt_gives_the_plaintext(MkvAlgorithm algorithm)
    {
        var aead = new MkvEncryptionService(algorithm);
        var key = RandomNumberGenerator.GetBytes(aead.KeySizeBytes);
        var plaintext = Encoding.UTF8.GetBytes("forty-one bytes of text that span blocks");

        var sealedBytes = aead.Encrypt(key, plaintext, Aad);

        Assert.Equal(plaintext, aead.Decrypt(key, sealedBytes, Aad));
        // Sealing the same plaintext twice under the same key gives different bytes, so each
        // Encrypt call brings fresh randomness into its output.
        Assert.NotEqual(sealedBytes, aead.Encrypt(key, plaintext, Aad));
    }

    [Fact]
    public void Decrypt_refuses_a_changed_byte_a_wrong_key_and_wrong_aad()
    {
        var aead = new MkvEncryptionService(MkvAlgorithm.Mkv128);
        var key = RandomNumberGenerator.GetBytes(aead.KeySizeBytes);
        var sealedBytes = aead.Encrypt(key, new byte[20], Aad);

        var changed = (byte[])sealedBytes.Clone();
        // Flips one bit inside the sealed bytes.
        changed[10] ^= 1;
        Assert.Throws<CryptographicException>(() => aead.Decrypt(key, changed, Aad));
        Assert.Throws<CryptographicException>(() => aead.Decrypt(RandomNumberGenerator.GetBytes(aead.KeySizeBytes), sealedBytes, Aad));
        Assert.Throws<CryptographicException>(() => aead.Decrypt(key, sealedBytes, "other"u8.ToArray()));
        // Cutting the output back to the plaintext's 20 bytes drops whatever Encrypt adds, and
        // that must also be refused rather than returned.
        Assert.Throws<CryptographicException>(() => aead.Decrypt(key, sealedBytes[..20], Aad));
    }

    [Fact]
    public void Sectors_round_trip_and_the_index_selects_the_keystream()
    {
        var aead = new MkvEncryptionService(MkvAlgorithm.Mkv256);
        var key = RandomNumberGenerator.GetBytes(aead.KeySizeBytes);
        var sector = RandomNumberGenerator.GetBytes(4096);
        var at3 = new byte[4096];
        var at4 = new byte[4096];
        var back = new byte[4096];

        // Sector encryption keeps the 4096-byte size and takes the sector index as input. The same
        // plaintext at sectors 3 and 4 must differ, and decrypting at index 3 restores it.
        aead.EncryptSector(key, 3, sector, at3);
        aead.EncryptSector(key, 4, sector, at4);
        aead.DecryptSector(key, 3, at3, back);

        Assert.Equal(sector, back);
        Assert.NotEqual(at3, at4);
    }

    /// <summary>
    /// RFC 4493 section 4, AES-128: empty, one full block, a partial last block, four blocks.
    /// </summary>
    [Theory]
    [InlineData(0, "bb1d6929e95937287fa37d129b756746")]
    [InlineData(16, "070a16b46b4d4144f79bdd9dd04a287c")]
    [InlineData(40, "dfa66747de9ae63030ca32611497c827")]
    [InlineData(64, "51f0bebf7e3b9d92fc49741779363cfe")]
    public void Cmac_matches_rfc4493(int length, string expectedHex)
    {
        var key = Convert.FromHexString("2b7e151628aed2a6abf7158809cf4f3c");
        // The 64-byte RFC message is cut to each row's length, giving the empty, 16-, 40- and
        // 64-byte cases.
        var message = Convert.FromHexString(
            "6bc1bee22e409f96e93d7e117393172aae2d8a571e03ac9c9eb76fac45af8e51" +
            "30c81c46a35ce411e5fbc1191a0a52eff69f2445df4f9b17ad2b417be66c3710")[..length];
        using var cipher = MkvBlockCipherFactory.Create(MkvAlgorithm.Mkv128, key);
        using var cmac = new MkvCmac(cipher);

        Assert.Equal(expectedHex, Convert.ToHexStringLower(cmac.ComputeTag(message)));
        // Fed in pieces, the same tag comes out.
        cmac.Update(message[..Math.Min(length, 5)]);
        cmac.Update(message[Math.Min(length, 5)..]);
        var tag = new byte[16];
        cmac.Finish(tag);
        Assert.Equal(expectedHex, Convert.ToHexStringLower(tag));
    }

    [Fact]
    public void Dek_wraps_under_a_password_kek_and_bound_to_its_label()
    {
        var envelope = new DekEnvelope(MkvAlgorithm.Mkv128);
        var dek = envelope.GenerateDek();
        var salt = RandomNumberGenerator.GetBytes(32);
        // Deriving again from the same password and salt must give a KEK that unwraps the DEK.
        var kek = envelope.DeriveKekFromPassword("correct horse", salt, KdfParameters.Fast);

        var wrapped = envelope.WrapDek(kek, dek);

        Assert.Equal(dek, envelope.UnwrapDek(envelope.DeriveKekFromPassword("correct horse", salt, KdfParameters.Fast), wrapped));
        // The wrap was made under the default label, so unwrapping with RecoveryWrapLabel fails
        // even with the right KEK.
        Assert.Throws<CryptographicException>(() => envelope.UnwrapDek(kek, wrapped, DekEnvelope.RecoveryWrapLabel));
        Assert.Throws<CryptographicException>(() => envelope.UnwrapDek(envelope.DeriveKekFromPassword("wrong", salt, KdfParameters.Fast), wrapped));
        // A 16-byte value is refused as a DEK for this envelope before any wrapping happens.
        Assert.Throws<ArgumentException>(() => envelope.WrapDek(kek, new byte[16]));
    }

    [Fact]
    public void Dek_wraps_under_a_recovery_kek()
    {
        var envelope = new DekEnvelope(MkvAlgorithm.Mkv256);
        var dek = envelope.GenerateDek();
        var recoveryKey = DekEnvelope.GenerateRecoveryKey();

        var wrapped = envelope.WrapDek(envelope.DeriveKekFromRecoveryKey(recoveryKey), dek, DekEnvelope.RecoveryWrapLabel);

        Assert.Equal(dek, envelope.UnwrapDek(envelope.DeriveKekFromRecoveryKey(recoveryKey), wrapped, DekEnvelope.RecoveryWrapLabel));
        Assert.Throws<CryptographicException>(() =>
            envelope.UnwrapDek(envelope.DeriveKekFromRecoveryKey(DekEnvelope.GenerateRecoveryKey()), wrapped, DekEnvelope.RecoveryWrapLabel));
        // The fingerprint depends only on the key's bytes, so a cloned array gives the same value.
        Assert.Equal(DekEnvelope.FingerprintRecoveryKey(recoveryKey), DekEnvelope.FingerprintRecoveryKey((byte[])recoveryKey.Clone()));
    }

    [Fact]
    public void Key_derivation_factory_uses_argon2id_and_falls_back_to_pbkdf2()
    {
        Assert.IsType<Argon2KeyDerivationService>(KeyDerivationFactory.Create(KdfType.Argon2id));
        Assert.IsType<Pbkdf2KeyDerivationService>(KeyDerivationFactory.Create(KdfType.Pbkdf2));
        var argon = Assert.IsType<Argon2KeyDerivationService>(KeyDerivationFactory.Create(KdfParameters.Strong));
        // The Strong preset maps to Argon2id with 512 MB of memory, 6 iterations and a parallelism
        // of 4.
        Assert.Equal((512, 6, 4), (argon.MemoryMB, argon.Iterations, argon.Parallelism));
    }

    [Theory]
    [InlineData("aA1!", 26.2, "Weak", 26)]
    [InlineData("abcdefghijkl", 56.4, "Moderate", 56)]
    [InlineData("Abcdefghijkl1", 77.4, "Strong", 77)]
    [InlineData("密码密码", 20.0, "Weak", 20)]
    public void Password_entropy_strength_and_score(string password, double entropy, string strength, int score)
    {
        var bits = PasswordEntropyService.CalculateEntropy(password);

        // Bits are compared to one decimal place. In every row the score equals the whole part of
        // the bits, for example 77.4 gives 77.
        Assert.Equal(entropy, bits, 1);
        Assert.Equal(strength, PasswordEntropyService.GetStrength(bits));
        Assert.Equal(score, PasswordEntropyService.GetScore(bits));
    }

    [Fact]
    public void A_long_password_has_finite_entropy_and_the_top_score()
    {
        // A 202-character password must still give a finite bit count, the top strength and a
        // score capped at 100. An empty password gives 0 bits.
        var bits = PasswordEntropyService.CalculateEntropy(new string('a', 199) + "A1!");

        Assert.True(double.IsFinite(bits));
        Assert.Equal("Very Strong", PasswordEntropyService.GetStrength(bits));
        Assert.Equal(100, PasswordEntropyService.GetScore(bits));
        Assert.Equal(0, PasswordEntropyService.CalculateEntropy(""));
    }

    /// <summary>
    /// f(x) = s + x over GF(2^8): each share's Y is the secret XOR its index.
    /// </summary>
    private static ShamirSecretSharing.Share ShareOf(byte[] secret, byte index) =>
        new(index, secret.Select(b => (byte)(b ^ index)).ToArray());

    [Fact]
    public void Shamir_reconstructs_the_secret_from_threshold_shares()
    {
        var secret = "shamir"u8.ToArray();
        // Index 3 appears twice, so the four shares give three distinct points. The secret must
        // come back for a threshold of 2 and of 3.
        var shares = new[] { ShareOf(secret, 3), ShareOf(secret, 3), ShareOf(secret, 7), ShareOf(secret, 200) };

        Assert.Equal(secret, ShamirSecretSharing.Reconstruct(shares, 2));
        Assert.Equal(secret, ShamirSecretSharing.Reconstruct(shares, 3));
    }

    [Fact]
    public void Shamir_refuses_bad_share_sets()
    {
        var secret = new byte[] { 1, 2, 3 };
        var one = ShareOf(secret, 1);

        // Each case must be refused: fewer shares than the threshold, two shares with the same
        // index, a share at index 0, shares whose Y lengths differ, and a threshold of 0.
        Assert.Throws<ArgumentException>(() => ShamirSecretSharing.Reconstruct([one], 2));
        Assert.Throws<ArgumentException>(() => ShamirSecretSharing.Reconstruct([one, ShareOf(secret, 1)], 2));
        Assert.Throws<ArgumentException>(() => ShamirSecretSharing.Reconstruct([one, ShareOf(secret, 0)], 2));
        Assert.Throws<ArgumentException>(() => ShamirSecretSharing.Reconstruct([one, new(2, [5])], 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => ShamirSecretSharing.Reconstruct([one], 0));
    }
}
