/*
 * Stand-in for the native engine elletor_core, written from its callers (Core/Native/ElletorNative.cs,
 * ZipAes.cs, PasswordHasher.cs, ConsoleLicense.cs, Cart.cs, SalesService): not the real library.
 * This file: version checks, random bytes, WinZip AES, password hashing and the licence exports,
 * which never grant anything. Pricing and refunds are in pricing.c.
 */
#include <string.h>
#include <stdlib.h>
#include <openssl/crypto.h>
#include <openssl/evp.h>
#include <openssl/params.h>
#include <openssl/rand.h>
#include "elletor_core.h"

int32_t elletor_put(const char *s, char *out, int32_t cap)
{
    size_t n = strlen(s) + 1;
    if (n > INT32_MAX) return ELLETOR_ERR_INTERNAL;
    if (out != NULL && cap > 0 && n <= (size_t)cap) memcpy(out, s, n);
    return (int32_t)n;
}

ELLETOR_API int32_t elletor_abi_version(void) { return ELLETOR_ABI_VERSION; }
ELLETOR_API int32_t elletor_edition(void) { return ELLETOR_EDITION; }

ELLETOR_API int32_t elletor_random(uint8_t *out, int32_t len)
{
    if (len == 0) return 0;
    if (out == NULL || len < 0) return ELLETOR_ERR_INPUT;
    return RAND_bytes(out, len) == 1 ? 0 : ELLETOR_ERR_INTERNAL;
}

/* ---- WinZip AES: PBKDF2-HMAC-SHA1 keys, AES-CTR with a little-endian counter from 1, HMAC-SHA1 ---- */

struct elletor_zip_aes_state {
    EVP_CIPHER_CTX *aes;  /* AES-ECB, used to make the CTR keystream */
    EVP_MAC_CTX *mac;     /* HMAC-SHA1 over the ciphertext */
    uint8_t ctr[16], ks[16];
    int pos, encrypt;     /* pos: used bytes of ks (16 = a new block is needed) */
};

static EVP_MAC_CTX *hmac_sha1(const uint8_t *key, size_t len)
{
    EVP_MAC *m = EVP_MAC_fetch(NULL, "HMAC", NULL);
    EVP_MAC_CTX *c = m ? EVP_MAC_CTX_new(m) : NULL;
    OSSL_PARAM p[] = { OSSL_PARAM_construct_utf8_string("digest", (char *)"SHA1", 0), OSSL_PARAM_construct_end() };
    EVP_MAC_free(m);
    if (c != NULL && EVP_MAC_init(c, key, len, p) != 1) { EVP_MAC_CTX_free(c); c = NULL; }
    return c;
}

ELLETOR_API elletor_zip_aes_state *elletor_zip_aes_new(
        const uint8_t *password, int32_t password_len, const uint8_t *salt, int32_t salt_len,
        int32_t key_len, int32_t encrypt, uint8_t verifier_out[2])
{
    const EVP_CIPHER *cipher = key_len == 16 && salt_len == 8 ? EVP_aes_128_ecb()
        : key_len == 24 && salt_len == 12 ? EVP_aes_192_ecb()
        : key_len == 32 && salt_len == 16 ? EVP_aes_256_ecb() : NULL;
    if (cipher == NULL || salt == NULL || verifier_out == NULL || password_len < 0
        || (password == NULL && password_len > 0)) return NULL;
    uint8_t dk[66];
    int n = 2 * key_len + 2;
    if (PKCS5_PBKDF2_HMAC_SHA1(password ? (const char *)password : "", password_len, salt, salt_len,
                               1000, n, dk) != 1) return NULL;
    elletor_zip_aes_state *s = calloc(1, sizeof *s);
    if (s != NULL) {
        s->aes = EVP_CIPHER_CTX_new();
        s->mac = hmac_sha1(dk + key_len, (size_t)key_len);
        s->pos = 16;
        s->encrypt = encrypt != 0;
        if (s->aes == NULL || s->mac == NULL || EVP_EncryptInit_ex(s->aes, cipher, NULL, dk, NULL) != 1
            || EVP_CIPHER_CTX_set_padding(s->aes, 0) != 1) { elletor_zip_aes_free(s); s = NULL; }
        else memcpy(verifier_out, dk + 2 * key_len, 2);
    }
    OPENSSL_cleanse(dk, sizeof dk);
    return s;
}

static int ctr_xor(elletor_zip_aes_state *s, uint8_t *buf, int32_t len)
{
    for (int32_t i = 0; i < len; i++) {
        if (s->pos == 16) {
            int outl;
            for (int k = 0; k < 16 && ++s->ctr[k] == 0; k++) {}
            if (EVP_EncryptUpdate(s->aes, s->ks, &outl, s->ctr, 16) != 1 || outl != 16) return ELLETOR_ERR_INTERNAL;
            s->pos = 0;
        }
        buf[i] ^= s->ks[s->pos++];
    }
    return 0;
}

ELLETOR_API int32_t elletor_zip_aes_update(elletor_zip_aes_state *s, uint8_t *buf, int32_t len)
{
    if (s == NULL || len < 0 || (buf == NULL && len > 0)) return ELLETOR_ERR_INPUT;
    if (len == 0) return 0;
    if (s->encrypt && ctr_xor(s, buf, len) != 0) return ELLETOR_ERR_INTERNAL;
    if (EVP_MAC_update(s->mac, buf, (size_t)len) != 1) return ELLETOR_ERR_INTERNAL;
    return s->encrypt ? 0 : ctr_xor(s, buf, len);
}

ELLETOR_API int32_t elletor_zip_aes_auth_code(elletor_zip_aes_state *s, uint8_t out[10])
{
    if (s == NULL || out == NULL) return ELLETOR_ERR_INPUT;
    uint8_t md[EVP_MAX_MD_SIZE];
    size_t n = 0;
    EVP_MAC_CTX *c = EVP_MAC_CTX_dup(s->mac);  /* a copy, so the code can be read more than once */
    int ok = c != NULL && EVP_MAC_final(c, md, &n, sizeof md) == 1 && n >= 10;
    EVP_MAC_CTX_free(c);
    if (!ok) return ELLETOR_ERR_INTERNAL;
    memcpy(out, md, 10);
    return 0;
}

ELLETOR_API void elletor_zip_aes_free(elletor_zip_aes_state *s)
{
    if (s == NULL) return;
    EVP_CIPHER_CTX_free(s->aes);
    EVP_MAC_CTX_free(s->mac);
    OPENSSL_cleanse(s, sizeof *s);
    free(s);
}

/* ---- Passwords: pbkdf2-sha256$<iterations>$<salt base64>$<hash base64> ---- */

#define PW_ITER 10000

ELLETOR_API int32_t elletor_password_hash(const uint8_t *password, int32_t password_len, char *out, int32_t cap)
{
    if (password_len < 0 || (password == NULL && password_len > 0)) return ELLETOR_ERR_INPUT;
    uint8_t salt[16], dk[32];
    char text[160];
    if (RAND_bytes(salt, sizeof salt) != 1) return ELLETOR_ERR_INTERNAL;
    if (PKCS5_PBKDF2_HMAC(password ? (const char *)password : "", password_len, salt, sizeof salt, PW_ITER,
                          EVP_sha256(), sizeof dk, dk) != 1) return ELLETOR_ERR_INTERNAL;
    int n = sprintf(text, "pbkdf2-sha256$%d$", PW_ITER);
    n += EVP_EncodeBlock((unsigned char *)text + n, salt, sizeof salt);
    text[n++] = '$';
    EVP_EncodeBlock((unsigned char *)text + n, dk, sizeof dk);
    OPENSSL_cleanse(dk, sizeof dk);
    return elletor_put(text, out, cap);
}

/* Decodes padded standard base64 of length len; returns the byte count or -1. */
static int unbase64(const char *s, size_t len, uint8_t *out, size_t room)
{
    if (len == 0 || len % 4 != 0 || len / 4 * 3 > room) return -1;
    for (size_t i = 0; i < len; i++)
        if (!((s[i] >= 'A' && s[i] <= 'Z') || (s[i] >= 'a' && s[i] <= 'z') || (s[i] >= '0' && s[i] <= '9')
              || s[i] == '+' || s[i] == '/' || (s[i] == '=' && i + 2 >= len))) return -1;
    if (s[len - 2] == '=' && s[len - 1] != '=') return -1;
    int n = EVP_DecodeBlock(out, (const unsigned char *)s, (int)len);
    if (n < 0) return -1;
    return n - (s[len - 1] == '=') - (s[len - 2] == '=');
}

ELLETOR_API int32_t elletor_password_verify(const uint8_t *password, int32_t password_len, const char *stored)
{
    static const char prefix[] = "pbkdf2-sha256$";
    if (stored == NULL || password_len < 0 || (password == NULL && password_len > 0)) return 0;
    if (strncmp(stored, prefix, sizeof prefix - 1) != 0) return 0;
    const char *p = stored + sizeof prefix - 1, *salt, *hash;
    long iter = 0;
    if (*p < '1' || *p > '9') return 0;
    while (*p >= '0' && *p <= '9') { iter = iter * 10 + (*p++ - '0'); if (iter > INT32_MAX) return 0; }
    if (*p++ != '$') return 0;
    salt = p;
    if ((p = strchr(salt, '$')) == NULL) return 0;
    hash = p + 1;
    uint8_t sb[256], hb[256], dk[256];
    int sn = unbase64(salt, (size_t)(p - salt), sb, sizeof sb), hn = unbase64(hash, strlen(hash), hb, sizeof hb);
    if (sn <= 0 || hn <= 0) return 0;
    if (PKCS5_PBKDF2_HMAC(password ? (const char *)password : "", password_len, sb, sn, (int)iter,
                          EVP_sha256(), hn, dk) != 1) return 0;
    int ok = CRYPTO_memcmp(dk, hb, (size_t)hn) == 0;
    OPENSSL_cleanse(dk, sizeof dk);
    return ok;
}

/* ---- Licence: this stand-in never grants anything (unregistered, trial over) ---- */

ELLETOR_API int32_t elletor_status(char *out, int32_t cap)
{
    return elletor_put("{\"registered\":false,\"email\":\"\",\"code16\":\"\",\"expiry_date\":\"\",\"message\":\"\","
                       "\"trial_days_total\":0,\"trial_days_left\":0,\"trial_expired\":true,\"trial_tampered\":false,"
                       "\"trial_started\":false,\"trial_first_use\":0}", out, cap);
}

ELLETOR_API int32_t elletor_activate(const char *name, const char *email, const char *key, char *out, int32_t cap)
{
    static const char reason[] = "Registration failed: activation is not available in this build";
    (void)name; (void)email; (void)key;
    if (out != NULL && cap > 0) {
        size_t n = sizeof reason - 1 < (size_t)cap - 1 ? sizeof reason - 1 : (size_t)cap - 1;
        memcpy(out, reason, n);
        out[n] = '\0';
    }
    return ELLETOR_ERR_LICENSE;
}

ELLETOR_API int32_t elletor_reset(void) { return 0; }

ELLETOR_API int32_t elletor_buy_url(char *out, int32_t cap) { return elletor_put("https://retailpos.example/buy", out, cap); }

ELLETOR_API void elletor_params(elletor_params_t *out)
{
    if (out != NULL) out->licensed = 0;
}
