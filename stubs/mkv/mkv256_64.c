/*
 * Stand-in for the MKV native library mkv256_64 (32-byte block), which no package registry
 * serves and no served library matches. It exports the four calls that Mkv256BlockCipher
 * declares and builds an invertible keyed permutation of 32-byte blocks on OpenSSL's AES:
 * a four-round Feistel network over the two 16-byte halves whose round functions are AES-256
 * under keys SHA-256(round || master key). Not the real MKV cipher.
 *
 * The round keys are four OpenSSL AES_KEYs written into the caller's 128-qword buffer; the
 * decryption schedule is the same, run backwards. Each call returns 1 on success and 0 for a key
 * length that is not 256, 384 or 512 bits.
 */
#include <string.h>
#include <openssl/aes.h>
#include <openssl/sha.h>

#define ROUNDS 4
#define HALF 16

_Static_assert(ROUNDS * sizeof(AES_KEY) <= 128 * sizeof(unsigned long long), "round-key buffer too small");

static int valid_bits(int bits) { return bits == 256 || bits == 384 || bits == 512; }

static int expand(int keyLen, const unsigned char *masterKey, unsigned long long *rKey)
{
    if (!valid_bits(keyLen)) return 0;
    AES_KEY *schedules = (AES_KEY *)rKey;
    unsigned char input[1 + 64], roundKey[SHA256_DIGEST_LENGTH];
    for (int r = 0; r < ROUNDS; r++)
    {
        input[0] = (unsigned char)r;
        memcpy(input + 1, masterKey, keyLen / 8);
        SHA256(input, 1 + keyLen / 8, roundKey);
        if (AES_set_encrypt_key(roundKey, 256, &schedules[r]) != 0) return 0;
    }
    memset(input, 0, sizeof input);
    memset(roundKey, 0, sizeof roundKey);
    return 1;
}

/* One Feistel round: (L, R) becomes (R, L xor F(R)). */
static void round_forward(const AES_KEY *key, unsigned char *left, unsigned char *right)
{
    unsigned char f[HALF], saved[HALF];
    AES_encrypt(right, f, key);
    memcpy(saved, right, HALF);
    for (int i = 0; i < HALF; i++) right[i] = left[i] ^ f[i];
    memcpy(left, saved, HALF);
}

/* The inverse round: (L', R') becomes (R' xor F(L'), L'). */
static void round_backward(const AES_KEY *key, unsigned char *left, unsigned char *right)
{
    unsigned char f[HALF], saved[HALF];
    AES_encrypt(left, f, key);
    memcpy(saved, left, HALF);
    for (int i = 0; i < HALF; i++) left[i] = right[i] ^ f[i];
    memcpy(right, saved, HALF);
}

int KeyExpansion256(int keyLen, const unsigned char *masterKey, unsigned long long *rKey)
{
    return expand(keyLen, masterKey, rKey);
}

int InvKeyExpansion256(int keyLen, const unsigned char *masterKey, unsigned long long *irKey)
{
    return expand(keyLen, masterKey, irKey);
}

int EncryptOneBlock256(int keyLen, const unsigned long long *rKey, const unsigned char *in, unsigned char *out)
{
    if (!valid_bits(keyLen)) return 0;
    const AES_KEY *schedules = (const AES_KEY *)rKey;
    unsigned char block[2 * HALF];
    memcpy(block, in, sizeof block);
    for (int r = 0; r < ROUNDS; r++) round_forward(&schedules[r], block, block + HALF);
    memcpy(out, block, sizeof block);
    return 1;
}

int DecryptOneBlock256(int keyLen, const unsigned long long *irKey, const unsigned char *in, unsigned char *out)
{
    if (!valid_bits(keyLen)) return 0;
    const AES_KEY *schedules = (const AES_KEY *)irKey;
    unsigned char block[2 * HALF];
    memcpy(block, in, sizeof block);
    for (int r = ROUNDS - 1; r >= 0; r--) round_backward(&schedules[r], block, block + HALF);
    memcpy(out, block, sizeof block);
    return 1;
}
