/* Replacement for libprxopenssl: the host's side of a Diffie-Hellman exchange, on OpenSSL's
   BIGNUM. Sessions are kept by id; numbers are big-endian bytes, padded to the size of p. */
#include <openssl/bn.h>
#include <pthread.h>
#include <string.h>

#define PRXOPENSSL_SUCCESS 0
#define PRXOPENSSL_ERR_SYSTEM 1001
#define PRXOPENSSL_ERR_NO_SESSION 1002
#define PRXOPENSSL_ERR_BUFFER 1003
#define PRXOPENSSL_BAD_PARAMS 1004
#define MAX_SESSIONS 256

typedef struct { BIGNUM *p, *g, *x; } dh_session;

static dh_session *sessions[MAX_SESSIONS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void free_session(dh_session *s)
{
    if (!s)
        return;
    BN_free(s->p);
    BN_free(s->g);
    BN_clear_free(s->x);
    OPENSSL_free(s);
}

static dh_session *find(int id)
{
    return id >= 1 && id <= MAX_SESSIONS ? sessions[id - 1] : NULL;
}

/* p and g big-endian; l the private key's length in bits (0: one bit less than p). */
int prxopensll_dh_create(int *dh_session_id, const unsigned char *p, int p_size, const unsigned char *g, int g_size, int l)
{
    dh_session *s;
    int i, rc = PRXOPENSSL_ERR_SYSTEM;
    if (!dh_session_id || !p || p_size <= 0 || !g || g_size <= 0 || l < 0)
        return PRXOPENSSL_BAD_PARAMS;
    s = OPENSSL_zalloc(sizeof *s);
    if (!s)
        return PRXOPENSSL_ERR_SYSTEM;
    s->p = BN_bin2bn(p, p_size, NULL);
    s->g = BN_bin2bn(g, g_size, NULL);
    s->x = BN_new();
    if (!s->p || !s->g || !s->x)
        goto fail;
    if (BN_num_bits(s->p) < 2 || BN_is_zero(s->g) || BN_cmp(s->g, s->p) >= 0) {
        rc = PRXOPENSSL_BAD_PARAMS;
        goto fail;
    }
    if (l == 0 || l >= BN_num_bits(s->p))
        l = BN_num_bits(s->p) - 1;
    do {
        if (!BN_rand(s->x, l, BN_RAND_TOP_ANY, BN_RAND_BOTTOM_ANY))
            goto fail;
    } while (BN_is_zero(s->x) || BN_is_one(s->x));
    pthread_mutex_lock(&lock);
    for (i = 0; i < MAX_SESSIONS && sessions[i]; i++)
        ;
    if (i < MAX_SESSIONS) {
        sessions[i] = s;
        *dh_session_id = i + 1;
    }
    pthread_mutex_unlock(&lock);
    if (i < MAX_SESSIONS)
        return PRXOPENSSL_SUCCESS;
fail:
    free_session(s);
    return rc;
}

/* Writes value padded to the size of p; without a buffer large enough, reports that size. */
static int put(dh_session *s, const BIGNUM *value, unsigned char *buf, int buf_size, int *size)
{
    int need = BN_num_bytes(s->p);
    *size = need;
    if (!buf || buf_size < need)
        return PRXOPENSSL_ERR_BUFFER;
    return BN_bn2binpad(value, buf, need) == need ? PRXOPENSSL_SUCCESS : PRXOPENSSL_ERR_SYSTEM;
}

/* The public key g^x mod p. */
int prxopensll_dh_create_key_exchange(int dh_session_id, unsigned char *public_key_buf, int public_key_buf_size, int *public_key_size)
{
    int rc = PRXOPENSSL_ERR_SYSTEM;
    BN_CTX *ctx;
    BIGNUM *y;
    dh_session *s;
    if (!public_key_size)
        return PRXOPENSSL_BAD_PARAMS;
    pthread_mutex_lock(&lock);
    s = find(dh_session_id);
    if (!s) {
        pthread_mutex_unlock(&lock);
        return PRXOPENSSL_ERR_NO_SESSION;
    }
    ctx = BN_CTX_new();
    y = BN_new();
    if (ctx && y && BN_mod_exp(y, s->g, s->x, s->p, ctx))
        rc = put(s, y, public_key_buf, public_key_buf_size, public_key_size);
    BN_free(y);
    BN_CTX_free(ctx);
    pthread_mutex_unlock(&lock);
    return rc;
}

/* The shared secret peer^x mod p; a peer key outside 2..p-2 is refused. */
int prxopensll_dh_decrypt_key_exchange(int dh_session_id, const unsigned char *peer_public_key, int peer_public_key_size,
                                       unsigned char *pre_master_secret_buf, int pre_master_secret_buf_size, int *pre_master_secret_size)
{
    int rc = PRXOPENSSL_ERR_SYSTEM;
    BN_CTX *ctx = NULL;
    BIGNUM *peer = NULL, *z = NULL, *limit = NULL;
    dh_session *s;
    if (!pre_master_secret_size)
        return PRXOPENSSL_BAD_PARAMS;
    pthread_mutex_lock(&lock);
    s = find(dh_session_id);
    if (!s) {
        rc = PRXOPENSSL_ERR_NO_SESSION;
        goto done;
    }
    *pre_master_secret_size = BN_num_bytes(s->p);
    if (!pre_master_secret_buf || pre_master_secret_buf_size < *pre_master_secret_size) {
        rc = PRXOPENSSL_ERR_BUFFER;
        goto done;
    }
    if (!peer_public_key || peer_public_key_size <= 0) {
        rc = PRXOPENSSL_BAD_PARAMS;
        goto done;
    }
    ctx = BN_CTX_new();
    z = BN_new();
    limit = BN_dup(s->p);
    peer = BN_bin2bn(peer_public_key, peer_public_key_size, NULL);
    if (!ctx || !z || !limit || !peer || !BN_sub_word(limit, 1))
        goto done;
    if (BN_is_zero(peer) || BN_is_one(peer) || BN_cmp(peer, limit) >= 0) {
        rc = PRXOPENSSL_BAD_PARAMS;
        goto done;
    }
    if (BN_mod_exp(z, peer, s->x, s->p, ctx))
        rc = put(s, z, pre_master_secret_buf, pre_master_secret_buf_size, pre_master_secret_size);
done:
    BN_clear_free(z);
    BN_free(peer);
    BN_free(limit);
    BN_CTX_free(ctx);
    pthread_mutex_unlock(&lock);
    return rc;
}

int prxopensll_dh_destroy(int dh_session_id)
{
    dh_session *s;
    pthread_mutex_lock(&lock);
    s = find(dh_session_id);
    if (s)
        sessions[dh_session_id - 1] = NULL;
    pthread_mutex_unlock(&lock);
    if (!s)
        return PRXOPENSSL_ERR_NO_SESSION;
    free_session(s);
    return PRXOPENSSL_SUCCESS;
}
