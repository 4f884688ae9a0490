namespace Ralriro.SecureContainer.Persistence;

/// <summary>
/// The first container format: header magic, footer magic and version number. V2 keeps the
/// layout and adds the lockout fields to the footer.
/// </summary>
public static class ContainerFormatV1
{
    public const int FormatVersion = 1;

    /// <summary>
    /// 15 bytes, the length of V2's magic, so ContainerHeaderV1.Parse can compare one slice with
    /// both; byte 15 of the header stays zero.
    /// </summary>
    public static readonly byte[] Magic = "RALRIRO-MKV-V1\0"u8.ToArray();

    /// <summary>
    /// Footer bytes 0–15, ahead of the integrity tag at 16.
    /// </summary>
    public static readonly byte[] FooterMagic = "RALRIRO-MKV-FTR\0"u8.ToArray();
}
