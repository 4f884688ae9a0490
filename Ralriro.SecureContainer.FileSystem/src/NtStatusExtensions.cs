using DokanNet;

namespace Ralriro.SecureContainer.FileSystem.Windows;

/// <summary>
/// NT status codes that DokanNet's NtStatus does not name.
/// </summary>
public static class NtStatusExtensions
{
    extension(NtStatus)
    {
        /// <summary>
        /// STATUS_MEDIA_WRITE_PROTECTED: the answer of a read-only mount to any write.
        /// </summary>
        public static NtStatus MediaWriteProtected => (NtStatus)0xC00000A2;
    }
}
