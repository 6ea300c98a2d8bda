/*
 * Stand-in for the native engine elletor_core: written from its callers (Core/Native/ElletorNative.cs
 * and the code that uses it), not the real library.
 */
#ifndef ELLETOR_CORE_H
#define ELLETOR_CORE_H

#include <stdint.h>

#define ELLETOR_API __attribute__((visibility("default")))
#define ELLETOR_ABI_VERSION 3
#define ELLETOR_EDITION     1
#define ELLETOR_ERR_LICENSE  (-1)
#define ELLETOR_ERR_INPUT    (-2)
#define ELLETOR_ERR_INTERNAL (-3)

typedef struct elletor_params { int32_t licensed; } elletor_params_t;
typedef struct elletor_zip_aes_state elletor_zip_aes_state;

ELLETOR_API int32_t elletor_abi_version(void);
ELLETOR_API int32_t elletor_edition(void);
ELLETOR_API int32_t elletor_calculate(const char *in_json, char *out, int32_t cap);
ELLETOR_API int32_t elletor_refund(const char *in_json, char *out, int32_t cap);
ELLETOR_API int32_t elletor_random(uint8_t *out, int32_t len);
ELLETOR_API elletor_zip_aes_state *elletor_zip_aes_new(
        const uint8_t *password, int32_t password_len, const uint8_t *salt, int32_t salt_len,
        int32_t key_len, int32_t encrypt, uint8_t verifier_out[2]);
ELLETOR_API int32_t elletor_zip_aes_update(elletor_zip_aes_state *s, uint8_t *buf, int32_t len);
ELLETOR_API int32_t elletor_zip_aes_auth_code(elletor_zip_aes_state *s, uint8_t out[10]);
ELLETOR_API void    elletor_zip_aes_free(elletor_zip_aes_state *s);
ELLETOR_API int32_t elletor_password_hash(const uint8_t *password, int32_t password_len,
                                          char *out, int32_t cap);
ELLETOR_API int32_t elletor_password_verify(const uint8_t *password, int32_t password_len,
                                            const char *stored);
ELLETOR_API int32_t elletor_activate(const char *name, const char *email, const char *key,
                                     char *out, int32_t cap);
ELLETOR_API int32_t elletor_status(char *out, int32_t cap);
ELLETOR_API int32_t elletor_reset(void);
ELLETOR_API int32_t elletor_buy_url(char *out, int32_t cap);
ELLETOR_API void    elletor_params(elletor_params_t *out);

/* Size protocol: returns strlen(s) + 1 and copies s only when it fits in cap. */
int32_t elletor_put(const char *s, char *out, int32_t cap);

#endif
