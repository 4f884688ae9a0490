/*
 * Carries the failed unlock count and the Unix-seconds time a container stays locked until, and
 * repeats both values in the exception message.
 */
namespace Ralriro.SecureContainer.Persistence;

public sealed class BruteforceLockedException : Exception
{
    public uint FailedCount { get; }

    public long LockedUntilUnix { get; }

    public BruteforceLockedException(uint failedCount, long lockedUntilUnix)
        : base("Container is locked due to too many failed unlock attempts. " +
               $"failed={failedCount}, locked_until_unix={lockedUntilUnix}.")
    {
        FailedCount = failedCount;
        LockedUntilUnix = lockedUntilUnix;
    }
}
