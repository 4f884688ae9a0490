/*
 * Tests the container format and the layers built on it. ContainerWriter creates a container on
 * disk, and ContainerReader opens it by password or recovery key, with or without lockout, or
 * reads only its header. The header serializes in both format versions, and integrity checking
 * detects a changed data byte. EnvelopeCodec and FolderArchive are tested as standalone encoders,
 * and Vault keeps a file index inside an opened container. Each test creates a uniquely named 2
 * MiB container with a very cheap KDF and disposes it before reopening, so every check reads what
 * actually reached the file.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Ralriro.SecureContainer.Crypto.Encryption;
using Ralriro.SecureContainer.Crypto.Kdf;
using Ralriro.SecureContainer.Persistence;
using Ralriro.SecureContainer.Persistence.Vault;

namespace Ralriro.SecureContainer.Tests;

public class PersistenceTests : TempFolder
{
    /// <summary>
    /// Memory in MB, iterations and parallelism. The peek test reads these three values back from
    /// the header as KdfMemoryMB, KdfIterations and KdfParallelism.
    /// </summary>
    private static readonly KdfParameters QuickKdf = new(8, 1, 1);
    private const long TwoMiB = 2 * 1024 * 1024;

    private (string Path, byte[] RecoveryKey) NewContainer(MkvAlgorithm algorithm = MkvAlgorithm.Mkv128)
    {
        string path = PathOf("c-" + Guid.NewGuid() + ".rsc");
        var (container, recoveryKey) = ContainerWriter.Create(path, "pw-right", "Work", TwoMiB, algorithm, QuickKdf);
        // The writer's container is disposed at once, so every test reopens the container from
        // disk.
        container.Dispose();
        return (path, recoveryKey);
    }

    [Fact]
    public void Create_then_open_by_password_and_by_recovery_key()
    {
        var (path, recoveryKey) = NewContainer(MkvAlgorithm.Mkv256);

        using (Container byPassword = ContainerReader.OpenWithPassword(path, "pw-right"))
        {
            Assert.True(byPassword.IsV2);
            // An Mkv256 container records a key size of 64 bytes in its header.
            Assert.Equal(64, byPassword.Header.KeySizeBytes);
            Assert.True(byPassword.VerifyIntegrity());
        }
        using (Container byRecovery = ContainerReader.OpenWithRecoveryKey(path, recoveryKey))
            Assert.True(byRecovery.VerifyIntegrity());

        // The header's TotalFileLength must equal the real file length.
        Assert.Equal(ContainerReader.PeekHeader(path).TotalFileLength, new FileInfo(path).Length);
        Assert.Throws<IOException>(() => ContainerWriter.Create(path, "pw", "again", TwoMiB, MkvAlgorithm.Mkv128, QuickKdf));
    }

    [Fact]
    public void Wrong_password_and_wrong_recovery_key_are_refused()
    {
        var (path, _) = NewContainer();

        Assert.ThrowsAny<CryptographicException>(() => ContainerReader.OpenWithPassword(path, "pw-wrong"));
        Assert.ThrowsAny<CryptographicException>(() => ContainerReader.OpenWithRecoveryKey(path, DekEnvelope.GenerateRecoveryKey()));
    }

    [Fact]
    public void Lockout_after_max_attempts_refuses_until_it_runs_out_and_a_right_password_clears_it()
    {
        var (path, _) = NewContainer();

        // Allows at most 2 failed attempts, then locks for 3600 seconds. After two wrong
        // passwords, even the right one is refused with BruteforceLockedException, which reports 2
        // failures.
        Assert.ThrowsAny<CryptographicException>(() => ContainerReader.OpenWithPasswordHardened(path, "pw-wrong", 2, 3600));
        Assert.ThrowsAny<CryptographicException>(() => ContainerReader.OpenWithPasswordHardened(path, "pw-wrong", 2, 3600));
        var locked = Assert.Throws<BruteforceLockedException>(() => ContainerReader.OpenWithPasswordHardened(path, "pw-right", 2, 3600));
        Assert.Equal(2u, locked.FailedCount);

        // Let the lockout run out by moving its end into the past.
        long footerOffset = ContainerReader.PeekHeader(path).TotalFileLength - 4096;
        using (var file = File.OpenWrite(path))
        {
            file.Seek(footerOffset + ContainerFormatV2.FooterOffsets.BruteforceLockedUntilUnix, SeekOrigin.Begin);
            // Writes a lockout end one second in the past at the field's offset within the footer,
            // so the lock has already run out.
            file.Write(BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1));
        }

        using (Container opened = ContainerReader.OpenWithPasswordHardened(path, "pw-right", 2, 3600))
        {
            // A successful open resets the footer to 0 failures and no lockout end. The container
            // still passes its integrity check after the footer was edited on disk.
            Assert.Equal((0u, 0L), opened.ReadFooterBruteforce());
            Assert.True(opened.VerifyIntegrity());
        }
    }

    [Fact]
    public void Peek_reads_the_header_without_a_password()
    {
        var (path, recoveryKey) = NewContainer(MkvAlgorithm.Mkv256);

        ContainerHeaderV1 header = ContainerReader.PeekHeader(path);

        // Mkv256 is recorded as algorithm 2. 2 MiB with 4096-byte sectors gives 512 data sectors.
        Assert.Equal((2, "Work", 4096, 512L), (header.Algorithm, header.Label, header.SectorSize, header.DataSectorCount));
        Assert.Equal((8, 1, 1), (header.KdfMemoryMB, header.KdfIterations, header.KdfParallelism));
        Assert.Equal(DekEnvelope.FingerprintRecoveryKey(recoveryKey), header.RecoveryKeyFingerprint);
    }

    [Fact]
    public void Integrity_fails_after_one_data_byte_changes_on_disk()
    {
        var (path, _) = NewContainer();
        using (var file = File.OpenWrite(path))
        {
            // Skips the first 4096 bytes and 300 sectors of 4096 bytes, then changes byte 17 of
            // that sector: offset 1,232,913.
            file.Seek(4096 + 300 * 4096 + 17, SeekOrigin.Begin);
            file.WriteByte(0x5A);
        }

        using Container container = ContainerReader.OpenWithPassword(path, "pw-right");
        Assert.False(container.VerifyIntegrity());
    }

    /// <summary>
    /// FormatVersionFound selects which format version Serialize writes, so one sample serves both
    /// rows. The recovery wrap is left empty.
    /// </summary>
    private static ContainerHeaderV1 SampleHeader(int version) => new()
    {
        Algorithm = 1, KeySizeBytes = 32, SectorSize = 4096, DataSectorCount = 300, CreatedAtUnix = 1_700_000_000,
        Label = "L", KdfSalt = new byte[32], KdfMemoryMB = 8, KdfIterations = 1, KdfParallelism = 1,
        KekWrappedDek = [1, 2, 3], RecoveryKekWrappedDek = [], RecoveryKeyFingerprint = new byte[32],
        FormatVersionFound = version,
    };

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void V1_and_v2_headers_parse_back(int version)
    {
        byte[] bytes = SampleHeader(version).Serialize();

        ContainerHeaderV1 parsed = ContainerHeaderV1.Parse(bytes);

        Assert.Equal(version, parsed.FormatVersionFound);
        Assert.Equal(new byte[] { 1, 2, 3 }, parsed.KekWrappedDek);
        // In both versions byte 15 is zero, and IsKnownMagic accepts the serialized bytes.
        Assert.Equal(0, bytes[15]);
        Assert.True(ContainerFormatV2.IsKnownMagic(bytes));
    }

    [Fact]
    public void A_foreign_magic_is_refused()
    {
        byte[] bytes = SampleHeader(2).Serialize();
        // Overwrites the first 15 bytes. IsKnownMagic then says no, and Parse throws
        // InvalidDataException instead of reading on.
        Encoding.ASCII.GetBytes("NOT-A-CONTAINER").CopyTo(bytes, 0);

        Assert.False(ContainerFormatV2.IsKnownMagic(bytes));
        Assert.Throws<InvalidDataException>(() => ContainerHeaderV1.Parse(bytes));
    }

    [Theory]
    [InlineData(MkvAlgorithm.Mkv128)]
    [InlineData(MkvAlgorithm.Mkv256)]
    public void Envelope_unwraps_and_a_changed_byte_gives_null(MkvAlgorithm algorithm)
    {
        byte[] dek = RandomNumberGenerator.GetBytes(32);
        byte[] payload = RandomNumberGenerator.GetBytes(100);

        // Only the last part of the path survives in the envelope: "dir/report.pdf" unwraps as
        // "report.pdf".
        byte[] envelope = EnvelopeCodec.Wrap(dek, algorithm, "dir/report.pdf", payload);

        Assert.True(EnvelopeCodec.LooksLikeEnvelope(envelope));
        var extracted = EnvelopeCodec.TryUnwrap(dek, envelope);
        Assert.NotNull(extracted);
        Assert.Equal("report.pdf", extracted.Name);
        Assert.Equal(payload, extracted.Bytes);
        envelope[^1] ^= 1;
        // A changed last byte or a different DEK makes TryUnwrap return null instead of throwing.
        Assert.Null(EnvelopeCodec.TryUnwrap(dek, envelope));
        Assert.Null(EnvelopeCodec.TryUnwrap(RandomNumberGenerator.GetBytes(32), EnvelopeCodec.Wrap(dek, algorithm, "a", payload)));
    }

    [Fact]
    public void Folder_archive_round_trips_and_skips_a_traversal_entry()
    {
        string source = Directory.CreateDirectory(PathOf("src")).FullName;
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        Directory.CreateDirectory(Path.Combine(source, "empty"));
        // The source holds a file in sub and an empty folder. The unpacked output must contain
        // both, with two entries returned.
        File.WriteAllText(Path.Combine(source, "sub", "a.txt"), "alpha");

        byte[] archive = FolderArchive.PackDirectory(source);
        var unpacked = FolderArchive.UnpackToDirectory(archive, PathOf("out"));

        Assert.Equal("alpha", File.ReadAllText(PathOf(Path.Combine("out", "sub", "a.txt"))));
        Assert.True(Directory.Exists(PathOf(Path.Combine("out", "empty"))));
        Assert.Equal(2, unpacked.Count);

        using var hostile = new MemoryStream();
        using (var writer = new BinaryWriter(hostile))
        {
            // Builds an archive by hand: magic, a uint entry count of 2, then for each entry a
            // ushort name length, the UTF-8 name, a ulong size of 1 and one content byte.
            // Name.Length matches the byte count because both names are ASCII.
            writer.Write(FolderArchive.Magic);
            writer.Write(2u);
            foreach (var name in new[] { "../evil.txt", "ok.txt" })
            {
                writer.Write((ushort)name.Length);
                writer.Write(Encoding.UTF8.GetBytes(name));
                writer.Write(1UL);
                writer.Write((byte)'x');
            }
        }
        // "../evil.txt" under dest would land at PathOf("evil.txt"). That entry is skipped, and
        // only ok.txt is unpacked and returned.
        var entries = FolderArchive.UnpackToDirectory(hostile.ToArray(), PathOf("dest"));

        Assert.Equal("ok.txt", Assert.Single(entries).RelativePath);
        Assert.False(File.Exists(PathOf("evil.txt")));
    }

    [Fact]
    public void Vault_adds_reads_replaces_removes_and_survives_reopen()
    {
        var (path, _) = NewContainer();
        // 3 * 4096 + 5 = 12,293 bytes: three full sectors plus 5 bytes in a fourth.
        byte[] big = RandomNumberGenerator.GetBytes(3 * 4096 + 5);

        using (var vault = new Vault(ContainerReader.OpenWithPassword(path, "pw-right")))
        {
            Assert.Empty(vault.Files);
            vault.AddFile("docs/big.bin", new MemoryStream(big), big.Length);
            vault.AddFile("note.txt", new MemoryStream("v1"u8.ToArray()), 2);
            // Adding under an existing path replaces the file. Removing the same path a second
            // time returns false.
            vault.AddFile("note.txt", new MemoryStream("version 2"u8.ToArray()), 9);
            Assert.Equal("version 2"u8.ToArray(), vault.ReadAllBytes("note.txt"));
            Assert.True(vault.TryRemove("docs/big.bin"));
            Assert.False(vault.TryRemove("docs/big.bin"));
            vault.AddFile("reuse.bin", new MemoryStream(big), big.Length);
        }

        using (var vault = new Vault(ContainerReader.OpenWithPassword(path, "pw-right")))
        {
            Assert.Equal(["note.txt", "reuse.bin"], vault.Files.Select(f => f.Path).Order());
            // After reopening, reuse.bin must start at ContainerWriter.ReservedSectors, so the
            // sectors freed by removing big.bin are handed out again.
            Assert.Equal(ContainerWriter.ReservedSectors, vault.Files.Single(f => f.Path == "reuse.bin").StartSector);
            using var stream = vault.OpenRead("reuse.bin");
            // The read stream is seekable, and position 4096 reads the first byte of the file's
            // second sector.
            stream.Position = 4096;
            Assert.Equal(big[4096], (byte)stream.ReadByte());
            Assert.Throws<FileNotFoundException>(() => vault.ReadAllBytes("docs/big.bin"));
        }
        // The vault's writes and removals leave a container that still passes the integrity check.
        using (Container container = ContainerReader.OpenWithPassword(path, "pw-right"))
            Assert.True(container.VerifyIntegrity());
    }

    [Fact]
    public void Vault_wraps_its_files_as_envelopes_and_unwraps_only_its_own()
    {
        var (path, _) = NewContainer();
        var (otherPath, _) = NewContainer();
        using var vault = new Vault(ContainerReader.OpenWithPassword(path, "pw-right"));
        using var other = new Vault(ContainerReader.OpenWithPassword(otherPath, "pw-right"));
        vault.AddFile("in/secret.txt", new MemoryStream("hidden"u8.ToArray()), 6);

        // The envelope is sealed with this vault's DEK, so another vault cannot open it.
        byte[] envelope = vault.WrapFileAsEnvelope("in/secret.txt");

        Assert.Null(other.TryUnwrapIntoVault(envelope));
        // Unwrapping drops the folder and stores the content under "secret.txt" at the vault root.
        Assert.Equal("secret.txt", vault.TryUnwrapIntoVault(envelope)!.Name);
        Assert.Equal("hidden"u8.ToArray(), vault.ReadAllBytes("secret.txt"));
        // Bytes that are not an envelope give null rather than an exception, while wrapping a
        // missing file throws FileNotFoundException.
        Assert.Null(vault.TryUnwrapIntoVault("plain text, not an envelope"u8));
        Assert.Throws<FileNotFoundException>(() => vault.WrapFileAsEnvelope("missing.txt"));
        // Bytes sealed with this vault's DEK come back unchanged through UnsealBytesWithDek.
        Assert.Equal("blob"u8.ToArray(), vault.UnsealBytesWithDek(vault.SealBytesWithDek("label", "blob"u8.ToArray()))!.Bytes);
    }
}
