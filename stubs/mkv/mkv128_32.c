/*
 * Stand-in for the MKV native library mkv128_32 (16-byte block), which no package registry
 * serves. It exports the four calls that Mkv128BlockCipher declares and hands the block cipher
 * on to OpenSSL's AES, so the managed code runs unchanged on Linux. Not the real MKV cipher.
 *
 * The round keys are an OpenSSL AES_KEY written into the caller's 128-word buffer.
 * Each call returns 1 on success and 0 for a key length that is not 128, 192 or 256 bits.
 */
#include <openssl/aes.h>

_Static_assert(sizeof(AES_KEY) <= 128 * sizeof(unsigned int), "round-key buffer too small");

static int valid_bits(int bits) { return bits == 128 || bits == 192 || bits == 256; }

int KeyExpansion128(int keyLen, const unsigned char *masterKey, unsigned int *rKey)
{
    return valid_bits(keyLen) && AES_set_encrypt_key(masterKey, keyLen, (AES_KEY *)rKey) == 0;
}

int InvKeyExpansion128(int keyLen, const unsigned char *masterKey, unsigned int *irKey)
{
    return valid_bits(keyLen) && AES_set_decrypt_key(masterKey, keyLen, (AES_KEY *)irKey) == 0;
}

int EncryptOneBlock128(int keyLen, const unsigned int *rKey, const unsigned char *in, unsigned char *out)
{
    if (!valid_bits(keyLen)) return 0;
    AES_encrypt(in, out, (const AES_KEY *)rKey);
    return 1;
}

int DecryptOneBlock128(int keyLen, const unsigned int *irKey, const unsigned char *in, unsigned char *out)
{
    if (!valid_bits(keyLen)) return 0;
    AES_decrypt(in, out, (const AES_KEY *)irKey);
    return 1;
}
