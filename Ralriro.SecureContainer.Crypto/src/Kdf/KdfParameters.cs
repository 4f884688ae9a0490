/*
 * Key-derivation cost settings (megabytes, iterations, parallelism), with presets ranging from 32
 * MB and 2 iterations up to 512 MB and 6.
 */
namespace Ralriro.SecureContainer.Crypto.Kdf;

public sealed record KdfParameters(int MemoryMB, int Iterations, int Parallelism)
{
    public static KdfParameters Default { get; } = new(128, 4, 2);
    public static KdfParameters Strong { get; } = new(512, 6, 4);
    public static KdfParameters Fast { get; } = new(32, 2, 1);
}
