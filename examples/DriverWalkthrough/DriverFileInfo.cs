using System.Security.Principal;
using DokanNet;

/// <summary>
/// The file information the driver hands in with each call. DokanNet's MockDokanFileInfo asks
/// Windows for the current user as it is built, so it cannot be made on other systems.
/// </summary>
public sealed class DriverFileInfo : IDokanFileInfo
{
    public object? Context { get; set; }
    public bool DeletePending { get; set; }
    public bool IsDirectory { get; set; }
    public bool NoCache => false;
    public bool PagingIo => false;
    public int ProcessId { get; init; } = Environment.ProcessId;
    public bool SynchronousIo => true;
    public bool WriteToEndOfFile => false;

    public WindowsIdentity GetRequestor() => WindowsIdentity.GetCurrent();

    public bool TryResetTimeout(int milliseconds) => true;
}
