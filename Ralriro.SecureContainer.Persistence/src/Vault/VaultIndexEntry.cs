namespace Ralriro.SecureContainer.Persistence.Vault;

/// <summary>
/// One file in the vault: its path, byte length and the run of data sectors holding it.
/// </summary>
public sealed record VaultIndexEntry(
    string Path,
    long SizeBytes,
    long StartSector,
    long SectorCount,
    long CreatedUnix,
    long ModifiedUnix);
