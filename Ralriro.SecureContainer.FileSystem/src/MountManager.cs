using System;
using System.Threading;
using Ralriro.SecureContainer.Persistence.Vault;
using DokanNet;
using DokanNet.Logging;

namespace Ralriro.SecureContainer.FileSystem.Windows;

/// <summary>
/// Wraps a live Dokan mount around a Vault. Owns the Dokan instance and Dokan
/// context; disposes both, together with the Vault, when this is disposed.
/// </summary>
public sealed class MountManager : IDisposable
{
    private readonly Vault _vault;
    private readonly DokanInstance _dokan;
    private readonly Dokan _dokanContext;
    private readonly ContainerFileSystem _fs;
    private readonly NullLogger _logger = new NullLogger();
    private bool _disposed;

    public string MountPoint { get; }
    public ContainerFileSystem FileSystem => _fs;

    private MountManager(Vault vault, DokanInstance dokan, Dokan dokanContext, ContainerFileSystem fs, string mountPoint)
    {
        _vault = vault;
        _dokan = dokan;
        _dokanContext = dokanContext;
        _fs = fs;
        MountPoint = mountPoint;
    }

    /// <summary>
    /// Mount a Vault as a Windows drive (or folder). Blocks the current thread until
    /// Dokan signals ready or <paramref name="readyTimeoutSec"/> elapses.
    /// <paramref name="mountPoint"/> is typically a drive-letter path like "L:\".
    /// </summary>
    public static MountManager Mount(Vault vault, string mountPoint, bool readOnly = false, int readyTimeoutSec = 15)
    {
        if (vault == null) throw new ArgumentNullException(nameof(vault));
        if (string.IsNullOrEmpty(mountPoint)) throw new ArgumentException("mountPoint required.", nameof(mountPoint));

        var fs = new ContainerFileSystem(vault, readOnly);
        var logger = new NullLogger();
        var dokan = new Dokan(logger);
        var drive = new DokanInstanceBuilder(dokan)
            .ConfigureLogger(() => logger)
            .ConfigureOptions(o =>
            {
                o.MountPoint = mountPoint;
                // REMOVABLE (0x20) | MOUNT_MANAGER (0x40); WRITE_PROTECTION (0x8)
                // added for read-only mounts.
                o.Options = DokanNet.DokanOptions.RemovableDrive
                          | DokanNet.DokanOptions.MountManager;
                if (readOnly) o.Options |= DokanNet.DokanOptions.WriteProtection;
                // Callbacks may run on several threads at once.
                o.SingleThread = false;
            });

        DokanInstance dokanInstance;
        try
        {
            dokanInstance = drive.Build(fs);
        }
        catch
        {
            // If Build throws, only the Dokan context is released; the vault is not disposed here.
            dokan.Dispose();
            throw;
        }

        // Build can return before the file system reports it is mounted. On timeout, the instance
        // and context are disposed with their errors ignored, so the TimeoutException is what
        // surfaces; the vault stays with the caller.
        if (!fs.MountedSignal.Wait(TimeSpan.FromSeconds(readyTimeoutSec)))
        {
            try { dokanInstance.Dispose(); } catch { }
            try { dokan.Dispose(); } catch { }
            throw new TimeoutException($"Dokan did not signal Mounted within {readyTimeoutSec}s for {mountPoint}.");
        }
        return new MountManager(vault, dokanInstance, dokan, fs, mountPoint);
    }

    /// <summary>Block until the mount is torn down (by Unmount or external eject).</summary>
    public void WaitForUnmount(CancellationToken cancellationToken = default)
    {
        // Cancellation returns normally, like an unmount; check the token to tell them apart.
        try { _fs.UnmountedSignal.Wait(cancellationToken); }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        // The mount is torn down before the vault it reads from is disposed. _disposed is set
        // last, so if the vault throws, a later call repeats every step.
        if (_disposed) return;
        try { _dokan.Dispose(); } catch { }
        try { _dokanContext.Dispose(); } catch { }
        _vault.Dispose();
        _disposed = true;
    }
}
