/*
 * Drives ContainerFileSystem only through IDokanOperations, making the calls in the order the
 * driver makes them: CreateFile, then ReadFile or WriteFile, then Cleanup and CloseFile. It then
 * checks the NtStatus results and the backing Vault's file list. Each test makes a fresh 2 MiB
 * vault. The Write, Read and List helpers wrap the common call sequences. One DriverFileInfo is
 * shared across a test's calls, while deletes finish with a separate instance whose DeletePending
 * is set, as the driver flags a pending delete at cleanup.
 */
using DokanNet;
using Ralriro.SecureContainer.Crypto.Encryption;
using Ralriro.SecureContainer.Crypto.Kdf;
using Ralriro.SecureContainer.FileSystem.Windows;
using Ralriro.SecureContainer.Persistence;
using Ralriro.SecureContainer.Persistence.Vault;
using DokanFileAccess = DokanNet.FileAccess;

namespace Ralriro.SecureContainer.Tests;

/// <summary>
/// ContainerFileSystem driven through its IDokanOperations, as the driver calls them.
/// </summary>
public class FileSystemTests : TempFolder
{
    private readonly DriverFileInfo _info = new();

    private Vault NewVault()
    {
        // A KDF of 8 MB, one iteration and one lane keeps container creation cheap.
        var (container, _) = ContainerWriter.Create(PathOf("fs.rsc"), "pw", "Drive", 2 * 1024 * 1024, MkvAlgorithm.Mkv128, new KdfParameters(8, 1, 1));
        return new Vault(container);
    }

    private NtStatus Write(ContainerFileSystem fs, string name, byte[] content)
    {
        // CreateNew makes a name that already exists return its collision status before anything
        // is written. The helper then writes at offset 0 and calls Cleanup, without CloseFile.
        NtStatus status = fs.CreateFile(name, DokanFileAccess.GenericWrite, FileShare.None, FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, _info);
        if (status != NtStatus.Success)
            return status;
        status = fs.WriteFile(name, content, out _, 0, _info);
        fs.Cleanup(name, _info);
        return status;
    }

    private byte[] Read(ContainerFileSystem fs, string name)
    {
        byte[] buffer = new byte[64 * 1024];
        // One read at offset 0 into a 64 KiB buffer, so only files up to that size come back
        // whole.
        Assert.Equal(NtStatus.Success, fs.ReadFile(name, buffer, out int read, 0, _info));
        return buffer[..read];
    }

    private IEnumerable<string> List(ContainerFileSystem fs, string folder)
    {
        Assert.Equal(NtStatus.Success, fs.FindFiles(folder, out IList<FileInformation> files, _info));
        // Folder names get a trailing "/" so assertions can tell folders from files in one sorted
        // list.
        return files.Select(f => (f.Attributes & FileAttributes.Directory) != 0 ? f.FileName + "/" : f.FileName).Order();
    }

    [Fact]
    public void A_file_written_onto_the_drive_reads_back()
    {
        using var vault = NewVault();
        var fs = new ContainerFileSystem(vault);

        Assert.Equal(NtStatus.Success, Write(fs, "\\hello.txt", "hello drive"u8.ToArray()));

        Assert.Equal("hello drive"u8.ToArray(), Read(fs, "\\hello.txt"));
        // A second Write to the same name stops at CreateFile with ObjectNameCollision, so the
        // 11-byte content is kept.
        Assert.Equal(NtStatus.ObjectNameCollision, Write(fs, "\\hello.txt", [1]));
        Assert.Equal(NtStatus.Success, fs.GetFileInformation("\\hello.txt", out FileInformation information, _info));
        Assert.Equal(11, information.Length);
    }

    [Fact]
    public void Listing_shows_files_and_subfolders()
    {
        using var vault = NewVault();
        var fs = new ContainerFileSystem(vault);
        Write(fs, "\\top.txt", [1]);
        // Writing a file under \docs\deep is enough to create both folders. They then appear in
        // listings although no folder was created on its own.
        Write(fs, "\\docs\\a.txt", [2]);
        Write(fs, "\\docs\\deep\\b.txt", [3]);

        Assert.Equal(["docs/", "top.txt"], List(fs, "\\"));
        Assert.Equal(["a.txt", "deep/"], List(fs, "\\docs"));
        // With IsDirectory set, opening an existing folder succeeds and a missing one gives
        // ObjectPathNotFound. A folder that still holds files cannot be deleted.
        _info.IsDirectory = true;
        Assert.Equal(NtStatus.Success, fs.CreateFile("\\docs", DokanFileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Directory, _info));
        Assert.Equal(NtStatus.ObjectPathNotFound, fs.CreateFile("\\nowhere", DokanFileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Directory, _info));
        Assert.Equal(NtStatus.DirectoryNotEmpty, fs.DeleteDirectory("\\docs", _info));
    }

    [Fact]
    public void Move_and_delete_change_the_vault()
    {
        using var vault = NewVault();
        var fs = new ContainerFileSystem(vault);
        Write(fs, "\\a.txt", "A"u8.ToArray());
        Write(fs, "\\b.txt", "B"u8.ToArray());

        // Without replace, moving onto an existing file gives ObjectNameCollision. Moving into a
        // new subfolder needs no folder to exist first.
        Assert.Equal(NtStatus.ObjectNameCollision, fs.MoveFile("\\a.txt", "\\b.txt", false, _info));
        Assert.Equal(NtStatus.Success, fs.MoveFile("\\a.txt", "\\sub\\c.txt", false, _info));
        Assert.Equal(NtStatus.Success, fs.DeleteFile("\\b.txt", _info));
        // b.txt leaves the vault only once Cleanup sees DeletePending.
        fs.Cleanup("\\b.txt", new DriverFileInfo { DeletePending = true });

        // Vault paths use "/" and no leading separator, so \sub\c.txt is stored as "sub/c.txt".
        Assert.Equal(["sub/c.txt"], vault.Files.Select(f => f.Path));
        Assert.Equal("A"u8.ToArray(), Read(fs, "\\sub\\c.txt"));
        Assert.Equal(NtStatus.ObjectNameNotFound, fs.DeleteFile("\\b.txt", _info));
    }

    [Fact]
    public void A_file_opened_and_written_at_an_offset_keeps_its_other_bytes()
    {
        using var vault = NewVault();
        var fs = new ContainerFileSystem(vault);
        Write(fs, "\\note.txt", "hello world"u8.ToArray());

        // Opening with FileMode.Open keeps the content. A one-byte write at offset 0 then replaces
        // only that byte: "hello world" becomes "Jello world" and the length stays 11.
        Assert.Equal(NtStatus.Success, fs.CreateFile("\\note.txt", DokanFileAccess.GenericWrite, FileShare.None, FileMode.Open, FileOptions.None, FileAttributes.Normal, _info));
        fs.WriteFile("\\note.txt", "J"u8.ToArray(), out _, 0, _info);
        fs.Cleanup("\\note.txt", _info);

        Assert.Equal("Jello world"u8.ToArray(), Read(fs, "\\note.txt"));
    }

    [Fact]
    public void A_file_being_written_exists_reads_back_and_stays_deleted_once_deleted()
    {
        using var vault = NewVault();
        var fs = new ContainerFileSystem(vault);
        // No Cleanup follows this write. The test then expects the still-open file to report
        // length 5 and read back, so written bytes are visible before the handle is cleaned up.
        fs.CreateFile("\\draft.txt", DokanFileAccess.GenericWrite, FileShare.None, FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, _info);
        fs.WriteFile("\\draft.txt", "draft"u8.ToArray(), out _, 0, _info);

        Assert.Equal(NtStatus.Success, fs.GetFileInformation("\\draft.txt", out FileInformation information, _info));
        Assert.Equal(5, information.Length);
        Assert.Equal("draft"u8.ToArray(), Read(fs, "\\draft.txt"));
        Assert.Equal(NtStatus.Success, fs.CreateFile("\\draft.txt", DokanFileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, _info));

        // A file that is still open for writing can be deleted, and after the DeletePending
        // cleanup the vault holds no files.
        Assert.Equal(NtStatus.Success, fs.DeleteFile("\\draft.txt", _info));
        fs.Cleanup("\\draft.txt", new DriverFileInfo { DeletePending = true });
        Assert.Empty(vault.Files);
    }

    [Fact]
    public void Writes_from_many_driver_threads_to_one_file_all_land()
    {
        using var vault = NewVault();
        var fs = new ContainerFileSystem(vault);
        // 256 KiB whose bytes change with each 1 KiB, so a block written at the wrong offset
        // shows. Byte 0 is 0, while byte 1024 is (7168 + 1) mod 256 = 1.
        byte[] content = Enumerable.Range(0, 256 * 1024).Select(i => (byte)(i * 7 + i / 1024)).ToArray();

        for (int round = 0; round < 8; round++)
        {
            // FileMode.Create opens the same file again in each of the 8 rounds.
            fs.CreateFile("\\big.bin", DokanFileAccess.GenericWrite, FileShare.None, FileMode.Create, FileOptions.None, FileAttributes.Normal, _info);
            // 1024 parallel writes, each of 256 bytes at offset block * 256, share one file and
            // one info object. After Cleanup the vault must hold exactly the original content.
            Parallel.For(0, 1024, block => fs.WriteFile("\\big.bin", content[(block * 256)..((block + 1) * 256)], out _, block * 256, _info));
            fs.Cleanup("\\big.bin", _info);

            Assert.Equal(content, vault.ReadAllBytes("big.bin"));
        }
    }

    [Fact]
    public void A_folder_opens_without_the_directory_flag_and_moves_with_its_files()
    {
        using var vault = NewVault();
        var fs = new ContainerFileSystem(vault);
        Write(fs, "\\docs\\a.txt", [1]);
        Write(fs, "\\docs\\deep\\b.txt", [2]);
        var folderInfo = new DriverFileInfo();

        // The info object arrives without IsDirectory and with OpenOrCreate. CreateFile must find
        // the existing folder, open it and set IsDirectory, rather than create a file named docs.
        Assert.Equal(NtStatus.Success, fs.CreateFile("\\docs", DokanFileAccess.GenericRead, FileShare.Read, FileMode.OpenOrCreate, FileOptions.None, FileAttributes.Normal, folderInfo));
        Assert.True(folderInfo.IsDirectory);
        fs.Cleanup("\\docs", folderInfo);

        // Moving the folder renames every file beneath it, including the ones in nested folders.
        Assert.Equal(NtStatus.Success, fs.MoveFile("\\docs", "\\papers", false, _info));
        Assert.Equal(["papers/a.txt", "papers/deep/b.txt"], vault.Files.Select(f => f.Path).Order());
    }

    [Fact]
    public void A_read_only_drive_refuses_writes_with_media_write_protected()
    {
        using var vault = NewVault();
        // The file is added straight through the Vault, because the read-only drive accepts no
        // writes.
        vault.AddFile("kept.txt", new MemoryStream([7]), 1);
        var fs = new ContainerFileSystem(vault, readOnly: true);

        // Pins the numeric status value that the read-only checks rely on.
        Assert.Equal((NtStatus)0xC00000A2, NtStatus.MediaWriteProtected);
        // Creating, writing, moving and deleting all give MediaWriteProtected, and the existing
        // file still reads back unchanged.
        Assert.Equal(NtStatus.MediaWriteProtected, Write(fs, "\\new.txt", [1]));
        Assert.Equal(NtStatus.MediaWriteProtected, fs.WriteFile("\\kept.txt", [1], out _, 0, _info));
        Assert.Equal(NtStatus.MediaWriteProtected, fs.MoveFile("\\kept.txt", "\\moved.txt", false, _info));
        Assert.Equal(NtStatus.MediaWriteProtected, fs.DeleteFile("\\kept.txt", _info));
        Assert.Equal(new byte[] { 7 }, Read(fs, "\\kept.txt"));
    }

    [Fact]
    public void An_envelope_written_onto_the_drive_is_unwrapped_into_the_vault()
    {
        using var vault = NewVault();
        var fs = new ContainerFileSystem(vault);
        // The envelope is sealed with this vault's own DEK and carries the name report.txt.
        byte[] envelope = vault.SealBytesWithDek("report.txt", "sealed content"u8.ToArray());

        // Writing the envelope onto the drive also adds its unsealed content as report.txt. The
        // written file itself keeps the envelope bytes unchanged.
        Assert.Equal(NtStatus.Success, Write(fs, "\\incoming.env", envelope));

        Assert.Equal("sealed content"u8.ToArray(), Read(fs, "\\report.txt"));
        Assert.Equal(envelope, Read(fs, "\\incoming.env"));
    }
}
