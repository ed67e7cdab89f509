/*
 * Stand-in for the native "shim" library that SslWrapper and Fido2Wrapper bind to.
 * It is not the product's library: it offers only the functions the C# code calls, built on
 * Debian's OpenSSL 3 and zlib. Connections are TCP + TLS (no DTLS or QUIC), verified against the
 * Base64 PEM CA when one is given. With `tunnel` set and a hostname given it sends
 * "CONNECT host:port HTTP/1.1" after the handshake and expects "HTTP/1.1 200". Single packet
 * authorization is not sent, and there is no multi-user filter (shim_mum_enable answers NO_DLL).
 *
 * It also holds the plain stand-in for the native sdp proxy: it keeps gateways, routes and DNS
 * entries, reads each registered tunnel and hands every 0xfa control packet to the control
 * callback, calls the close callback when a tunnel ends, reports its PAC URL, and sdp_proxy_run
 * blocks until stopped. It carries no user traffic: IP packets from the tunnels are dropped.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#include <openssl/bio.h>
#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/ssl.h>
#include <openssl/x509v3.h>
#include <zlib.h>

/* Must match Shared.Ssl.SslWrapper.ConnectArgs / SpaArgs and Shared.Vpn.VpnDriverError. */
typedef struct {
    const char *id;
    const char *hostname;
    const char *ip;
    int port;
    int timeout;
    int tunnel;
    int dtls;
    int quic;
    int no_crl;
    const char *p12;
    const char *ca;
    const char *realip;
    const char *client_version;
    const char *connection_brokers;
} connect_args;

typedef struct {
    const char *mode;
    const char *name;
    const char *key;
} spa_args;

enum { ERR_NONE = 0, ERR_GENERIC = 1, ERR_BAD_CA = 2, ERR_BAD_CLIENT_CERT = 3, ERR_BAD_SERVER_CERT = 4, ERR_SERVER_NAME = 5 };

typedef struct {
    int code;
    char message[256];
} vpn_driver_error;

typedef void (*log_callback)(const char *text);

typedef struct {
    int used;
    int fd;
    SSL *ssl;
    SSL_CTX *ctx;
    pthread_mutex_t ssl_lock;   /* every SSL_* call on this connection */
    pthread_mutex_t write_lock; /* one whole packet per shim_write */
    vpn_driver_error error;
} connection;

#define MAX_CONNECTIONS 1024

static connection connections[MAX_CONNECTIONS];
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;
static log_callback log_function;
static int log_level = -1;
static log_callback fido2_log_function;

static void shim_log(const char *format, ...)
{
    char text[512];
    va_list args;
    if (log_function == NULL || log_level < 1) {
        return;
    }
    va_start(args, format);
    vsnprintf(text, sizeof text, format, args);
    va_end(args);
    log_function(text);
}

static void set_error(vpn_driver_error *error, int code, const char *format, ...)
{
    va_list args;
    if (error == NULL) {
        return;
    }
    error->code = code;
    va_start(args, format);
    vsnprintf(error->message, sizeof error->message, format, args);
    va_end(args);
    shim_log("error %d: %s", code, error->message);
}

static connection *lookup(unsigned int handle)
{
    if (handle == 0 || handle > MAX_CONNECTIONS || !connections[handle - 1].used) {
        return NULL;
    }
    return &connections[handle - 1];
}

static long remaining_ms(const struct timespec *deadline)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    long ms = (deadline->tv_sec - now.tv_sec) * 1000 + (deadline->tv_nsec - now.tv_nsec) / 1000000;
    return ms < 0 ? 0 : ms;
}

static void deadline_in(struct timespec *deadline, int seconds)
{
    clock_gettime(CLOCK_MONOTONIC, deadline);
    deadline->tv_sec += seconds > 0 ? seconds : 0;
}

/* Waits until the socket is ready for what OpenSSL asked; 0 on time-out. */
static int wait_for(int fd, int ssl_error, const struct timespec *deadline)
{
    struct pollfd pfd = { .fd = fd, .events = ssl_error == SSL_ERROR_WANT_WRITE ? POLLOUT : POLLIN };
    int r;
    do {
        r = poll(&pfd, 1, (int)remaining_ms(deadline));
    } while (r < 0 && errno == EINTR);
    return r > 0;
}

static unsigned char *base64_decode(const char *text, int *length)
{
    size_t in = strlen(text);
    unsigned char *out = malloc(in / 4 * 3 + 4);
    EVP_ENCODE_CTX *ctx = EVP_ENCODE_CTX_new();
    int n = 0, tail = 0;
    EVP_DecodeInit(ctx);
    if (EVP_DecodeUpdate(ctx, out, &n, (const unsigned char *)text, (int)in) < 0 ||
        EVP_DecodeFinal(ctx, out + n, &tail) < 0) {
        EVP_ENCODE_CTX_free(ctx);
        free(out);
        return NULL;
    }
    EVP_ENCODE_CTX_free(ctx);
    *length = n + tail;
    return out;
}

static int load_ca(SSL_CTX *ctx, const char *ca, vpn_driver_error *error)
{
    int length = 0, count = 0;
    unsigned char *pem = base64_decode(ca, &length);
    if (pem == NULL) {
        set_error(error, ERR_BAD_CA, "CA is not Base64");
        return 0;
    }
    BIO *bio = BIO_new_mem_buf(pem, length);
    X509_STORE *store = SSL_CTX_get_cert_store(ctx);
    X509 *certificate;
    while ((certificate = PEM_read_bio_X509(bio, NULL, NULL, NULL)) != NULL) {
        X509_STORE_add_cert(store, certificate);
        X509_free(certificate);
        count++;
    }
    ERR_clear_error();
    BIO_free(bio);
    free(pem);
    if (count == 0) {
        set_error(error, ERR_BAD_CA, "CA holds no PEM certificate");
    }
    return count > 0;
}

static int load_client_certificate(SSL_CTX *ctx, const char *p12, vpn_driver_error *error)
{
    int length = 0, ok = 0;
    unsigned char *der = base64_decode(p12, &length);
    const unsigned char *cursor = der;
    PKCS12 *pkcs12 = der == NULL ? NULL : d2i_PKCS12(NULL, &cursor, length);
    EVP_PKEY *key = NULL;
    X509 *certificate = NULL;
    if (pkcs12 != NULL && (PKCS12_parse(pkcs12, "", &key, &certificate, NULL) || PKCS12_parse(pkcs12, NULL, &key, &certificate, NULL))) {
        ok = SSL_CTX_use_certificate(ctx, certificate) == 1 && SSL_CTX_use_PrivateKey(ctx, key) == 1;
    }
    if (!ok) {
        set_error(error, ERR_BAD_CLIENT_CERT, "client PKCS#12 could not be used");
    }
    EVP_PKEY_free(key);
    X509_free(certificate);
    PKCS12_free(pkcs12);
    free(der);
    return ok;
}

static int tcp_connect(const connect_args *args, const struct timespec *deadline, vpn_driver_error *error)
{
    char port[16];
    struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *addresses = NULL;
    snprintf(port, sizeof port, "%d", args->port);
    if (args->ip == NULL || getaddrinfo(args->ip, port, &hints, &addresses) != 0 || addresses == NULL) {
        set_error(error, ERR_GENERIC, "cannot resolve '%s'", args->ip ? args->ip : "");
        return -1;
    }
    int fd = socket(addresses->ai_family, SOCK_STREAM, 0);
    if (fd >= 0 && args->realip != NULL && args->realip[0] != '\0') {
        struct addrinfo *source = NULL;
        if (getaddrinfo(args->realip, NULL, &hints, &source) != 0 || bind(fd, source->ai_addr, source->ai_addrlen) != 0) {
            set_error(error, ERR_GENERIC, "cannot bind source address '%s'", args->realip);
            close(fd);
            fd = -1;
        }
        if (source != NULL) {
            freeaddrinfo(source);
        }
    }
    if (fd >= 0) {
        fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) | O_NONBLOCK);
        if (connect(fd, addresses->ai_addr, addresses->ai_addrlen) != 0 && errno != EINPROGRESS) {
            set_error(error, ERR_GENERIC, "connect to %s:%d failed: %s", args->ip, args->port, strerror(errno));
            close(fd);
            fd = -1;
        } else {
            int so_error = 0;
            socklen_t size = sizeof so_error;
            if (!wait_for(fd, SSL_ERROR_WANT_WRITE, deadline) ||
                getsockopt(fd, SOL_SOCKET, SO_ERROR, &so_error, &size) != 0 || so_error != 0) {
                set_error(error, ERR_GENERIC, "connect to %s:%d failed: %s", args->ip, args->port,
                          so_error ? strerror(so_error) : "timed out");
                close(fd);
                fd = -1;
            }
        }
    }
    freeaddrinfo(addresses);
    return fd;
}

static void handshake_error(SSL *ssl, vpn_driver_error *error)
{
    long verify = SSL_get_verify_result(ssl);
    unsigned long reason = ERR_GET_REASON(ERR_peek_last_error());
    switch (verify) {
    case X509_V_OK:
        if (reason == SSL_R_SSLV3_ALERT_BAD_CERTIFICATE || reason == SSL_R_TLSV13_ALERT_CERTIFICATE_REQUIRED ||
            reason == SSL_R_SSLV3_ALERT_CERTIFICATE_UNKNOWN || reason == SSL_R_TLSV1_ALERT_UNKNOWN_CA) {
            set_error(error, ERR_BAD_CLIENT_CERT, "server refused the client certificate");
        } else {
            set_error(error, ERR_GENERIC, "TLS handshake failed: %s", ERR_reason_error_string(ERR_peek_last_error()));
        }
        break;
    case X509_V_ERR_HOSTNAME_MISMATCH:
    case X509_V_ERR_IP_ADDRESS_MISMATCH:
        set_error(error, ERR_SERVER_NAME, "server name does not match its certificate");
        break;
    case X509_V_ERR_CERT_HAS_EXPIRED:
    case X509_V_ERR_CERT_NOT_YET_VALID:
        set_error(error, ERR_BAD_SERVER_CERT, "server certificate: %s", X509_verify_cert_error_string(verify));
        break;
    default:
        set_error(error, ERR_BAD_CA, "CA does not verify the server: %s", X509_verify_cert_error_string(verify));
        break;
    }
    ERR_clear_error();
}

static int ssl_io(connection *c, int writing, void *buffer, int length, int timeout)
{
    struct timespec deadline;
    deadline_in(&deadline, timeout);
    for (;;) {
        pthread_mutex_lock(&c->ssl_lock);
        int n = writing ? SSL_write(c->ssl, buffer, length) : SSL_read(c->ssl, buffer, length);
        int ssl_error = n > 0 ? SSL_ERROR_NONE : SSL_get_error(c->ssl, n);
        unsigned long detail = ERR_peek_last_error();
        ERR_clear_error();
        pthread_mutex_unlock(&c->ssl_lock);
        if (n > 0) {
            return n;
        }
        if (ssl_error != SSL_ERROR_WANT_READ && ssl_error != SSL_ERROR_WANT_WRITE) {
            set_error(&c->error, ERR_GENERIC, "%s failed: %s", writing ? "write" : "read",
                      ssl_error == SSL_ERROR_ZERO_RETURN ? "closed by peer" : detail ? ERR_reason_error_string(detail) : strerror(errno));
            return -1;
        }
        if (!wait_for(c->fd, ssl_error, &deadline)) {
            set_error(&c->error, ERR_GENERIC, "%s timed out", writing ? "write" : "read");
            return 0;
        }
    }
}

/* Sends CONNECT and reads the answer's head byte by byte, so no tunnel data is consumed. */
static int http_connect(connection *c, const connect_args *args, vpn_driver_error *error)
{
    char request[512], answer[1024];
    int length = snprintf(request, sizeof request, "CONNECT %s:%d HTTP/1.1\r\nHost: %s:%d\r\n\r\n",
                          args->hostname, args->port, args->hostname, args->port);
    if (ssl_io(c, 1, request, length, args->timeout) != length) {
        set_error(error, ERR_GENERIC, "CONNECT could not be sent");
        return 0;
    }
    int used = 0;
    while (used < (int)sizeof answer - 1 && (used < 4 || memcmp(answer + used - 4, "\r\n\r\n", 4) != 0)) {
        if (ssl_io(c, 0, answer + used, 1, args->timeout) != 1) {
            set_error(error, ERR_GENERIC, "no answer to CONNECT");
            return 0;
        }
        used++;
    }
    answer[used] = '\0';
    if (strncmp(answer, "HTTP/1.1 200", 12) != 0 && strncmp(answer, "HTTP/1.0 200", 12) != 0) {
        set_error(error, ERR_GENERIC, "CONNECT refused: %.40s", answer);
        return 0;
    }
    return 1;
}

static void release(connection *c)
{
    if (c->ssl != NULL) {
        SSL_free(c->ssl);
    }
    if (c->ctx != NULL) {
        SSL_CTX_free(c->ctx);
    }
    if (c->fd >= 0) {
        close(c->fd);
    }
    pthread_mutex_destroy(&c->ssl_lock);
    pthread_mutex_destroy(&c->write_lock);
    pthread_mutex_lock(&table_lock);
    memset(c, 0, sizeof *c);
    pthread_mutex_unlock(&table_lock);
}

unsigned int shim_connect(const connect_args *args, const spa_args *spa, vpn_driver_error *error)
{
    struct timespec deadline;
    unsigned int handle = 0;
    memset(error, 0, sizeof *error);
    deadline_in(&deadline, args->timeout);
    if (spa != NULL && spa->mode != NULL && strcmp(spa->mode, "none") != 0) {
        shim_log("SPA mode '%s' is not sent by this stand-in", spa->mode);
    }

    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < MAX_CONNECTIONS; i++) {
        if (!connections[i].used) {
            connections[i].used = 1;
            connections[i].fd = -1;
            handle = (unsigned int)i + 1;
            break;
        }
    }
    pthread_mutex_unlock(&table_lock);
    if (handle == 0) {
        set_error(error, ERR_GENERIC, "too many connections");
        return 0;
    }
    connection *c = &connections[handle - 1];
    pthread_mutex_init(&c->ssl_lock, NULL);
    pthread_mutex_init(&c->write_lock, NULL);

    c->ctx = SSL_CTX_new(TLS_client_method());
    SSL_CTX_set_mode(c->ctx, SSL_MODE_ENABLE_PARTIAL_WRITE | SSL_MODE_ACCEPT_MOVING_WRITE_BUFFER);
    int verify = args->ca != NULL && args->ca[0] != '\0';
    if ((verify && !load_ca(c->ctx, args->ca, error)) ||
        (args->p12 != NULL && args->p12[0] != '\0' && !load_client_certificate(c->ctx, args->p12, error)) ||
        (c->fd = tcp_connect(args, &deadline, error)) < 0) {
        release(c);
        return 0;
    }

    c->ssl = SSL_new(c->ctx);
    SSL_set_fd(c->ssl, c->fd);
    /* The server is known by the hostname given, else by the address connected to; id only names
     * the connection in logs. */
    const char *name = args->hostname != NULL && args->hostname[0] != '\0' ? args->hostname : args->ip;
    if (name != NULL && name[0] != '\0') {
        struct in6_addr address;
        int is_ip = inet_pton(AF_INET, name, &address) == 1 || inet_pton(AF_INET6, name, &address) == 1;
        if (!is_ip) {
            SSL_set_tlsext_host_name(c->ssl, name);
        }
        if (verify) {
            X509_VERIFY_PARAM *param = SSL_get0_param(c->ssl);
            if (is_ip) {
                X509_VERIFY_PARAM_set1_ip_asc(param, name);
            } else {
                X509_VERIFY_PARAM_set1_host(param, name, 0);
            }
        }
    }
    SSL_set_verify(c->ssl, verify ? SSL_VERIFY_PEER : SSL_VERIFY_NONE, NULL);

    for (;;) {
        int r = SSL_connect(c->ssl);
        if (r == 1) {
            break;
        }
        int ssl_error = SSL_get_error(c->ssl, r);
        if ((ssl_error != SSL_ERROR_WANT_READ && ssl_error != SSL_ERROR_WANT_WRITE) || !wait_for(c->fd, ssl_error, &deadline)) {
            if (ssl_error == SSL_ERROR_WANT_READ || ssl_error == SSL_ERROR_WANT_WRITE) {
                set_error(error, ERR_GENERIC, "TLS handshake timed out");
            } else {
                handshake_error(c->ssl, error);
            }
            release(c);
            return 0;
        }
    }

    if (args->tunnel && args->hostname != NULL && args->hostname[0] != '\0' && !http_connect(c, args, error)) {
        release(c);
        return 0;
    }
    shim_log("connected %s:%d as handle %u (%s)", args->ip, args->port, handle, SSL_get_version(c->ssl));
    return handle;
}

void shim_disconnect(unsigned int handle)
{
    connection *c = lookup(handle);
    if (c == NULL) {
        return;
    }
    pthread_mutex_lock(&c->ssl_lock);
    SSL_shutdown(c->ssl);
    pthread_mutex_unlock(&c->ssl_lock);
    shutdown(c->fd, SHUT_RDWR);
    release(c);
}

void shim_get_last_error(unsigned int handle, vpn_driver_error *error)
{
    connection *c = lookup(handle);
    if (c == NULL) {
        set_error(error, ERR_GENERIC, "no connection %u", handle);
        return;
    }
    *error = c->error;
}

int shim_read(unsigned int handle, unsigned char *buffer, int length, int timeout)
{
    connection *c = lookup(handle);
    return c == NULL ? -1 : ssl_io(c, 0, buffer, length, timeout);
}

int shim_write(unsigned int handle, unsigned char *buffer, int length, int timeout)
{
    connection *c = lookup(handle);
    int written = 0;
    if (c == NULL) {
        return -1;
    }
    pthread_mutex_lock(&c->write_lock);
    while (written < length) {
        int n = ssl_io(c, 1, buffer + written, length - written, timeout > 0 ? timeout : 30);
        if (n <= 0) {
            break;
        }
        written += n;
    }
    pthread_mutex_unlock(&c->write_lock);
    return written;
}

const char *shim_get_nat_mode(unsigned int handle)
{
    (void)handle;
    return NULL;
}

char *shim_get_ssl_version(void)
{
    return strdup(OpenSSL_version(OPENSSL_VERSION));
}

void shim_set_log_callback(log_callback callback, int level)
{
    log_function = callback;
    log_level = level;
}

void shim_fido2_set_log_callback(log_callback callback, int level)
{
    fido2_log_function = level >= 1 ? callback : NULL;
}

void shim_log_device(const char *message)
{
    shim_log("device: %s", message);
}

/* Algorithm 2 is zlib. The result goes to out + outpos and must fit in outlen bytes. */
int shim_pack(unsigned char algorithm, const unsigned char *in, int inlen, unsigned char *out, int outpos, int outlen)
{
    uLongf size = (uLongf)outlen;
    if (algorithm != 2 || compress2(out + outpos, &size, in, (uLong)inlen, Z_BEST_SPEED) != Z_OK) {
        return -1;
    }
    return (int)size;
}

int shim_unpack(unsigned char algorithm, const unsigned char *in, int inpos, int inlen, unsigned char *out, int outlen)
{
    uLongf size = (uLongf)outlen;
    if (algorithm != 2 || uncompress(out, &size, in + inpos, (uLong)inlen) != Z_OK) {
        return -1;
    }
    return (int)size;
}

static char *base64_encode(const unsigned char *data, int length)
{
    char *out = malloc((size_t)(length + 2) / 3 * 4 + 1);
    EVP_EncodeBlock((unsigned char *)out, data, length);
    return out;
}

static char *bio_to_string(BIO *bio)
{
    char *data = NULL;
    long length = BIO_get_mem_data(bio, &data);
    char *out = malloc((size_t)length + 1);
    memcpy(out, data, (size_t)length);
    out[length] = '\0';
    return out;
}

/* A new RSA key as PKCS#8 PEM text; NULL on failure. */
char *shim_rsa_keygen(int bits)
{
    EVP_PKEY *key = EVP_RSA_gen((unsigned int)bits);
    BIO *bio = BIO_new(BIO_s_mem());
    char *pem = NULL;
    if (key != NULL && PEM_write_bio_PrivateKey(bio, key, NULL, NULL, 0, NULL, NULL) == 1) {
        pem = bio_to_string(bio);
    }
    BIO_free(bio);
    EVP_PKEY_free(key);
    return pem;
}

/* The FIDO2 key stands in as one software authenticator: a P-256 key pair, kept by the caller as
 * PEM text, encrypted with the PIN when one is given. */
char *shim_fido2_make_key(const char *pin)
{
    EVP_PKEY *key = EVP_EC_gen("P-256");
    BIO *bio = BIO_new(BIO_s_mem());
    char *pem = NULL;
    int has_pin = pin != NULL && *pin != '\0';
    if (key != NULL && PEM_write_bio_PrivateKey(bio, key, has_pin ? EVP_aes_256_cbc() : NULL, NULL, 0, NULL,
                                                (void *)(has_pin ? pin : NULL)) == 1) {
        pem = bio_to_string(bio);
    }
    if (fido2_log_function != NULL) {
        fido2_log_function(pem != NULL ? "fido2: key made" : "fido2: no key made");
    }
    BIO_free(bio);
    EVP_PKEY_free(key);
    return pem;
}

/* Signs the challenge (ECDSA, SHA-256) with the key that the PIN opens: Base64 of the signature,
 * and with_public_key, "." and Base64 of the public key's PEM; NULL when the PIN does not open it. */
char *shim_fido2_sign(const char *key_pem, const char *pin, const char *challenge, int with_public_key)
{
    BIO *in = BIO_new_mem_buf(key_pem, -1);
    EVP_PKEY *key = PEM_read_bio_PrivateKey(in, NULL, NULL, (void *)(pin != NULL ? pin : ""));
    BIO_free(in);
    EVP_MD_CTX *context = EVP_MD_CTX_new();
    unsigned char signature[256];
    size_t signature_length = sizeof signature;
    char *result = NULL;
    if (key != NULL && EVP_DigestSignInit(context, NULL, EVP_sha256(), NULL, key) == 1 &&
        EVP_DigestSign(context, signature, &signature_length, (const unsigned char *)challenge, strlen(challenge)) == 1) {
        char *signed_part = base64_encode(signature, (int)signature_length);
        char *public_part = NULL;
        BIO *bio = BIO_new(BIO_s_mem());
        if (with_public_key && PEM_write_bio_PUBKEY(bio, key) == 1) {
            char *pem = bio_to_string(bio);
            public_part = base64_encode((const unsigned char *)pem, (int)strlen(pem));
            free(pem);
        }
        BIO_free(bio);
        result = malloc(strlen(signed_part) + (public_part != NULL ? strlen(public_part) + 1 : 0) + 1);
        sprintf(result, public_part != NULL ? "%s.%s" : "%s", signed_part, public_part);
        free(signed_part);
        free(public_part);
    }
    if (fido2_log_function != NULL) {
        fido2_log_function(result != NULL ? "fido2: challenge signed" : "fido2: the PIN does not open the key");
    }
    ERR_clear_error();
    EVP_MD_CTX_free(context);
    EVP_PKEY_free(key);
    return result;
}

/* Joins a certificate (PEM, or Base64 of PEM) and its private key (PEM) into Base64 DER
 * PKCS#12 without a password; NULL when they do not fit together. */
char *shim_pkcs12_create(const char *client_certificate, const char *client_private_key)
{
    int length = 0;
    unsigned char *decoded = NULL;
    const char *pem = client_certificate;
    if (strstr(client_certificate, "-----BEGIN") == NULL) {
        decoded = base64_decode(client_certificate, &length);
        if (decoded == NULL) {
            return NULL;
        }
        decoded = realloc(decoded, (size_t)length + 1);
        decoded[length] = '\0';
        pem = (const char *)decoded;
    }
    BIO *certificate_bio = BIO_new_mem_buf(pem, -1);
    BIO *key_bio = BIO_new_mem_buf(client_private_key, -1);
    X509 *certificate = PEM_read_bio_X509(certificate_bio, NULL, NULL, NULL);
    EVP_PKEY *key = PEM_read_bio_PrivateKey(key_bio, NULL, NULL, NULL);
    char *result = NULL;
    if (certificate != NULL && key != NULL && X509_check_private_key(certificate, key) == 1) {
        PKCS12 *pkcs12 = PKCS12_create("", NULL, key, certificate, NULL, 0, 0, 0, 0, 0);
        unsigned char *der = NULL;
        int der_length = pkcs12 == NULL ? -1 : i2d_PKCS12(pkcs12, &der);
        if (der_length > 0) {
            result = base64_encode(der, der_length);
        }
        OPENSSL_free(der);
        PKCS12_free(pkcs12);
    }
    ERR_clear_error();
    X509_free(certificate);
    EVP_PKEY_free(key);
    BIO_free(certificate_bio);
    BIO_free(key_bio);
    free(decoded);
    return result;
}

/* No multi-user filter driver on this machine. */
int shim_mum_enable(void)
{
    return -2;
}

int shim_mum_add_mapping(const char *ip)
{
    (void)ip;
    return -2;
}

int shim_mum_remove_mapping(void)
{
    return -2;
}

/* ---- sdp proxy stand-in ---- */

typedef void (*proxy_log_callback)(const char *message, int level);
typedef void (*proxy_error_callback)(const char *message, void *param);
typedef void (*proxy_pac_callback)(const char *url);
typedef void (*vpn_ctrl_callback)(long long id, const unsigned char *buf, int len, void *param);
typedef void (*vpn_close_callback)(long long id, void *param);

#define MAX_GATEWAYS 64
#define MAX_ENTRIES 256
#define PROXY_LOG_INFO 3

typedef struct {
    long long id;
    int active;
    unsigned int tunnel;
    char name[128];
    vpn_ctrl_callback ctrl;
    void *ctrl_param;
    vpn_close_callback close;
    void *close_param;
    pthread_t reader;
    int has_reader;
    int detached; /* removed by its own reader, through the close callback */
} proxy_gateway;

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t stopped;
    int stop;
    char pac_host[128];
    unsigned short pac_port;
    proxy_log_callback log;
    proxy_error_callback error;
    void *error_param;
    proxy_pac_callback pac;
    long long next_id;
    proxy_gateway gateways[MAX_GATEWAYS];
    int routes, excluded_routes, dns_servers, search_domains;
} sdp_proxy;

static void proxy_log(sdp_proxy *proxy, const char *format, ...)
{
    char text[512];
    va_list args;
    if (proxy->log == NULL) {
        return;
    }
    va_start(args, format);
    vsnprintf(text, sizeof text, format, args);
    va_end(args);
    proxy->log(text, PROXY_LOG_INFO);
}

void *sdp_proxy_new(void)
{
    sdp_proxy *proxy = calloc(1, sizeof *proxy);
    pthread_mutex_init(&proxy->lock, NULL);
    pthread_cond_init(&proxy->stopped, NULL);
    strcpy(proxy->pac_host, "localhost");
    proxy->next_id = 1;
    return proxy;
}

void sdp_proxy_set_listen_host(sdp_proxy *proxy, const char *host) { (void)proxy; (void)host; }
void sdp_proxy_set_listen_port_range(sdp_proxy *proxy, unsigned short port, signed char count) { (void)proxy; (void)port; (void)count; }

void sdp_proxy_set_pac_listen_host(sdp_proxy *proxy, const char *host)
{
    snprintf(proxy->pac_host, sizeof proxy->pac_host, "%s", host);
}

void sdp_proxy_set_pac_listen_port_range(sdp_proxy *proxy, unsigned short port, signed char count)
{
    (void)count;
    proxy->pac_port = port;
}

void sdp_proxy_set_logcallback(sdp_proxy *proxy, proxy_log_callback callback, int level) { (void)level; proxy->log = callback; }
void sdp_proxy_set_errorcallback(sdp_proxy *proxy, proxy_error_callback callback, void *param) { proxy->error = callback; proxy->error_param = param; }
void sdp_proxy_set_paccallback(sdp_proxy *proxy, proxy_pac_callback callback) { proxy->pac = callback; }
void sdp_proxy_set_current_pac_script(sdp_proxy *proxy, const char *script) { proxy_log(proxy, "fallback PAC script of %zu bytes", strlen(script)); }
void sdp_proxy_update_current_pac_script(sdp_proxy *proxy, const char *script) { proxy_log(proxy, "policy PAC script of %zu bytes", strlen(script)); }
void sdp_proxy_set_default_proxy(sdp_proxy *proxy, const char *host_port) { proxy_log(proxy, "upstream proxy %s", host_port); }
void sdp_proxy_add_noproxy_regexp(sdp_proxy *proxy, const char *regexp) { proxy_log(proxy, "no proxy for %s", regexp); }

/* Reports the PAC URL, then blocks until sdp_proxy_stop. */
int sdp_proxy_run(sdp_proxy *proxy)
{
    char url[256];
    snprintf(url, sizeof url, "http://%s:%u/sdp_proxy_pac_%d", proxy->pac_host, proxy->pac_port, (int)getpid());
    if (proxy->pac != NULL) {
        proxy->pac(url);
    }
    pthread_mutex_lock(&proxy->lock);
    while (!proxy->stop) {
        pthread_cond_wait(&proxy->stopped, &proxy->lock);
    }
    pthread_mutex_unlock(&proxy->lock);
    return 0;
}

void sdp_proxy_stop(sdp_proxy *proxy)
{
    pthread_mutex_lock(&proxy->lock);
    proxy->stop = 1;
    pthread_cond_broadcast(&proxy->stopped);
    pthread_mutex_unlock(&proxy->lock);
}

/* Length of the packet at the start of data: a control packet by its header, else an IP packet
 * by its own header; 0 when more bytes are needed, -1 when it is neither. */
static int packet_length(const unsigned char *data, int used)
{
    if (used < 4) {
        return 0;
    }
    if (data[0] == 0xfa) {
        return 4 + (data[2] << 8 | data[3]);
    }
    if ((data[0] >> 4) == 4) {
        return data[2] << 8 | data[3];
    }
    if ((data[0] >> 4) == 6) {
        return used < 6 ? 0 : 40 + (data[4] << 8 | data[5]);
    }
    return -1;
}

typedef struct {
    sdp_proxy *proxy;
    int slot;
} reader_args;

/* Reads the tunnel until the gateway is deleted or the tunnel ends. */
static void *tunnel_reader(void *argument)
{
    reader_args args = *(reader_args *)argument;
    free(argument);
    proxy_gateway *gateway = &args.proxy->gateways[args.slot];
    unsigned char *data = malloc(4 + 65535 + 16384);
    int used = 0, closed = 0;
    while (gateway->active) {
        connection *c = lookup(gateway->tunnel);
        if (c == NULL) {
            closed = 1;
            break;
        }
        int n = ssl_io(c, 0, data + used, 4 + 65535 + 16384 - used, 1);
        if (n < 0) {
            closed = 1;
            break;
        }
        used += n;
        int length;
        while ((length = packet_length(data, used)) > 0 && length <= used) {
            if (data[0] == 0xfa && gateway->ctrl != NULL) {
                gateway->ctrl(gateway->id, data, length, gateway->ctrl_param);
            }
            memmove(data, data + length, (size_t)(used - length));
            used -= length;
        }
        if (length < 0) {
            used = 0;
        }
    }
    free(data);
    if (closed && gateway->active) {
        gateway->active = 0;
        proxy_log(args.proxy, "tunnel of %s closed", gateway->name);
        if (gateway->close != NULL) {
            gateway->close(gateway->id, gateway->close_param);
        }
    }
    if (gateway->detached) {
        /* The slot is free only once this thread no longer uses it. */
        gateway->detached = 0;
        gateway->has_reader = 0;
    }
    return NULL;
}

long long sdp_proxy_add_gateway(sdp_proxy *proxy, const char *name, const char *ip4, const char *ip6, unsigned int tunnel,
                                vpn_ctrl_callback ctrl, void *ctrl_param, vpn_close_callback close, void *close_param)
{
    pthread_mutex_lock(&proxy->lock);
    int slot = -1;
    for (int i = 0; i < MAX_GATEWAYS; i++) {
        if (!proxy->gateways[i].active && !proxy->gateways[i].has_reader) {
            slot = i;
            break;
        }
    }
    if (slot < 0) {
        pthread_mutex_unlock(&proxy->lock);
        return -1;
    }
    proxy_gateway *gateway = &proxy->gateways[slot];
    memset(gateway, 0, sizeof *gateway);
    gateway->id = proxy->next_id++;
    gateway->active = 1;
    gateway->tunnel = tunnel;
    snprintf(gateway->name, sizeof gateway->name, "%s", name);
    gateway->ctrl = ctrl;
    gateway->ctrl_param = ctrl_param;
    gateway->close = close;
    gateway->close_param = close_param;
    reader_args *args = malloc(sizeof *args);
    args->proxy = proxy;
    args->slot = slot;
    gateway->has_reader = pthread_create(&gateway->reader, NULL, tunnel_reader, args) == 0;
    long long id = gateway->id;
    pthread_mutex_unlock(&proxy->lock);
    proxy_log(proxy, "gateway %lld for %s (%s %s) on tunnel %u", id, name, ip4, ip6, tunnel);
    return id;
}

/* Stops reading the gateway's tunnel without telling of a close; the caller closes the tunnel. */
static void remove_gateway(sdp_proxy *proxy, proxy_gateway *gateway)
{
    gateway->active = 0;
    if (gateway->has_reader) {
        if (pthread_equal(gateway->reader, pthread_self())) {
            pthread_detach(gateway->reader);
            gateway->detached = 1;
        } else {
            pthread_join(gateway->reader, NULL);
            gateway->has_reader = 0;
        }
    }
    proxy_log(proxy, "gateway %lld removed", gateway->id);
}

void sdp_proxy_del_gateway(sdp_proxy *proxy, long long id)
{
    for (int i = 0; i < MAX_GATEWAYS; i++) {
        if (proxy->gateways[i].id == id && (proxy->gateways[i].active || (proxy->gateways[i].has_reader && !proxy->gateways[i].detached))) {
            remove_gateway(proxy, &proxy->gateways[i]);
        }
    }
}

void sdp_proxy_reset(sdp_proxy *proxy)
{
    for (int i = 0; i < MAX_GATEWAYS; i++) {
        if (proxy->gateways[i].active || (proxy->gateways[i].has_reader && !proxy->gateways[i].detached)) {
            remove_gateway(proxy, &proxy->gateways[i]);
        }
    }
    proxy->routes = proxy->excluded_routes = 0;
}

void sdp_proxy_add_route(sdp_proxy *proxy, const char *ip, const char *prefix, long long id) { proxy->routes++; proxy_log(proxy, "route %s/%s via %lld", ip, prefix, id); }
void sdp_proxy_del_route(sdp_proxy *proxy, const char *ip, const char *prefix, long long id) { proxy->routes--; proxy_log(proxy, "no route %s/%s via %lld", ip, prefix, id); }
void sdp_proxy_add_excluded_route(sdp_proxy *proxy, const char *ip, const char *prefix, long long id) { proxy->excluded_routes++; proxy_log(proxy, "excluded route %s/%s via %lld", ip, prefix, id); }
void sdp_proxy_del_excluded_route(sdp_proxy *proxy, const char *ip, const char *prefix, long long id) { proxy->excluded_routes--; proxy_log(proxy, "no excluded route %s/%s via %lld", ip, prefix, id); }
void sdp_proxy_add_dns_server(sdp_proxy *proxy, const char *ip) { proxy->dns_servers++; proxy_log(proxy, "DNS server %s", ip); }
void sdp_proxy_add_dns_search_domain(sdp_proxy *proxy, const char *domain) { proxy->search_domains++; proxy_log(proxy, "DNS search domain %s", domain); }
void sdp_proxy_setup_dns_rewriter(sdp_proxy *proxy, const char *servers, const char *entries) { proxy_log(proxy, "DNS rewriter %s: %s", servers, entries); }

void sdp_proxy_free(sdp_proxy *proxy)
{
    sdp_proxy_reset(proxy);
    pthread_mutex_destroy(&proxy->lock);
    pthread_cond_destroy(&proxy->stopped);
    free(proxy);
}
