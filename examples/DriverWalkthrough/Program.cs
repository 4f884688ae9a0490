// Does the Dokan driver's part, which machines without the driver lack: it calls the
// IDokanOperations of a ContainerFileSystem as the driver would for a user who copies every file
// of a folder onto the drive, lists it, reads the files back, renames one and deletes one.
//
//   dotnet run --project examples/DriverWalkthrough -- CONTAINER PASSWORD FOLDER
using DokanNet;
using Ralriro.SecureContainer.FileSystem.Windows;
using Ralriro.SecureContainer.Persistence;
using Ralriro.SecureContainer.Persistence.Vault;
using DokanFileAccess = DokanNet.FileAccess;

// Exactly three arguments are needed. Any other count prints the usage line and exits with 64.
if (args.Length != 3)
{
    Console.Error.WriteLine("usage: DriverWalkthrough CONTAINER PASSWORD FOLDER");
    return 64;
}

// The vault is disposed when the program ends. ContainerFileSystem works on it throughout.
using var vault = new Vault(ContainerReader.OpenWithPassword(args[0], args[1]));
var fs = new ContainerFileSystem(vault);
var info = new DriverFileInfo();
// Only the folder's top-level files are used. They are sorted so the first and last, renamed and
// deleted below, are the same on every run.
string[] files = Directory.GetFiles(args[2]).Order().ToArray();
int failures = 0;

// Counts every non-Success status. The count decides the exit code on the last line.
void Expect(NtStatus status, string what)
{
    Console.WriteLine($"{what}: {status}");
    if (status != NtStatus.Success)
        failures++;
}

void List()
{
    fs.FindFiles("\\", out IList<FileInformation> listing, info);
    Console.WriteLine("drive root:");
    foreach (FileInformation entry in listing)
        Console.WriteLine($"  {entry.FileName,-40} {entry.Length,12:N0} bytes");
}

List();
foreach (string file in files)
{
    string name = "\\" + Path.GetFileName(file);
    // CreateNew makes a name already on the drive return ObjectNameCollision. That case is
    // reported and skipped, not counted as a failure, so the walkthrough can run again on the same
    // container.
    NtStatus created = fs.CreateFile(name, DokanFileAccess.GenericWrite, FileShare.None, FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, info);
    if (created == NtStatus.ObjectNameCollision)
    {
        Console.WriteLine($"copy {name}: already on the drive");
        continue;
    }
    Expect(created, $"copy {name}");
    // Writes the whole file at offset 0, then calls Cleanup and CloseFile as the driver does when
    // a handle closes.
    fs.WriteFile(name, File.ReadAllBytes(file), out _, 0, info);
    fs.Cleanup(name, info);
    fs.CloseFile(name, info);
}
List();

foreach (string file in files)
{
    string name = "\\" + Path.GetFileName(file);
    fs.CreateFile(name, DokanFileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, info);
    using var copy = new MemoryStream();
    byte[] buffer = new byte[64 * 1024];
    // Each read starts where the copy ends, and the loop stops at a non-Success status or a
    // zero-byte read.
    while (fs.ReadFile(name, buffer, out int read, copy.Length, info) == NtStatus.Success && read > 0)
        copy.Write(buffer, 0, read);
    fs.Cleanup(name, info);
    fs.CloseFile(name, info);
    bool same = copy.ToArray().AsSpan().SequenceEqual(File.ReadAllBytes(file));
    // A mismatch is passed to Expect as DataError so that it counts as a failure.
    Expect(same ? NtStatus.Success : NtStatus.DataError, $"read back {name} matches");
}

if (files.Length > 0)
{
    string first = "\\" + Path.GetFileName(files[0]);
    Expect(fs.MoveFile(first, first + ".renamed", replace: true, info), $"rename {first} to {first}.renamed");
}
// Needs at least two files, so the deleted file is not the one just renamed.
if (files.Length > 1)
{
    string last = "\\" + Path.GetFileName(files[^1]);
    // Deleting follows the driver's order: open with Delete access, mark with DeleteFile, then
    // Cleanup and CloseFile with an info object whose DeletePending is set.
    fs.CreateFile(last, DokanFileAccess.Delete, FileShare.Delete, FileMode.Open, FileOptions.None, FileAttributes.Normal, info);
    Expect(fs.DeleteFile(last, info), $"delete {last}");
    var deleting = new DriverFileInfo { DeletePending = true };
    fs.Cleanup(last, deleting);
    fs.CloseFile(last, deleting);
}

List();
fs.GetDiskFreeSpace(out long free, out long total, out _, info);
Console.WriteLine($"free {free:N0} of {total:N0} bytes");
// Exits with 0 only if every status passed to Expect was Success, and with 1 otherwise.
return failures == 0 ? 0 : 1;
