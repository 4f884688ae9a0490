/*
 * Declares an empty internal integrity-service type that holds no state and does no work.
 */
namespace Ralriro.SecureContainer.Crypto.Integrity;

internal class HmacIntegrityService
{
    public HmacIntegrityService() { }
}
