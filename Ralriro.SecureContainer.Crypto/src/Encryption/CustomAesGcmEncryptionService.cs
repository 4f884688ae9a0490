/*
 * Declares an empty internal type with no state or behavior, marked obsolete in favor of
 * MkvEncryptionService.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Ralriro.SecureContainer.Domain.Abstractions;

namespace Ralriro.SecureContainer.Crypto.Encryption;

[Obsolete("Use MkvEncryptionService instead.")]
internal class CustomAesGcmEncryptionService
{
    public CustomAesGcmEncryptionService() { }
}
