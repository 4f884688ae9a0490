/*
 * Declares an empty internal memory-service type that holds no state and does no work.
 */
namespace Ralriro.SecureContainer.Crypto.Memory;

internal class SecureMemoryService
{
    public SecureMemoryService() { }
}
