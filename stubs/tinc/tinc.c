/*
 * Stand-in for tinc.dll (the native Tink signature library), which can't be had here.
 * Exports VerifyPublicKey as TinkInterop declares it and verifies for real with OpenSSL: it reads
 * the serialized Tink keyset it is given, takes each enabled ECDSA NIST P-256 / SHA-256 / DER key,
 * strips the signature prefix its output prefix type gives (TINK: 0x01 and the 4-byte big-endian
 * key id; RAW: none) and checks the DER signature over the payload. Anything it can't read or that
 * does not verify is false.
 */
#include <stdbool.h>
#include <stddef.h>
#include <stdint.h>
#include <string.h>

#include <openssl/bn.h>
#include <openssl/ec.h>
#include <openssl/ecdsa.h>
#include <openssl/obj_mac.h>
#include <openssl/sha.h>

/* Values of Tink's protobuf enums. */
enum { KEY_STATUS_ENABLED = 1, PREFIX_TINK = 1, PREFIX_RAW = 3 };
enum { HASH_SHA256 = 3, CURVE_NIST_P256 = 2, ENCODING_DER = 2 };

static const char kEcdsaPublicKeyUrl[] = "type.googleapis.com/google.crypto.tink.EcdsaPublicKey";

typedef struct {
    const uint8_t *data;
    size_t size;
} Bytes;

/* One protobuf field: its number, and either its varint value or its length-delimited bytes. */
typedef struct {
    uint32_t number;
    uint64_t varint;
    Bytes bytes;
} Field;

static bool ReadVarint(Bytes *in, uint64_t *value) {
    *value = 0;
    for (int shift = 0; shift < 64 && in->size > 0; shift += 7) {
        uint8_t b = *in->data++;
        in->size--;
        *value |= (uint64_t)(b & 0x7f) << shift;
        if (b < 0x80) {
            return true;
        }
    }
    return false;
}

/* Reads the next field of a message; false at its end or on malformed input. */
static bool NextField(Bytes *in, Field *field, bool *malformed) {
    uint64_t tag;
    *malformed = false;
    if (in->size == 0) {
        return false;
    }
    if (!ReadVarint(in, &tag)) {
        *malformed = true;
        return false;
    }
    field->number = (uint32_t)(tag >> 3);
    field->varint = 0;
    field->bytes.data = NULL;
    field->bytes.size = 0;
    switch (tag & 7) {
        case 0:
            *malformed = !ReadVarint(in, &field->varint);
            break;
        case 1:
        case 5: {
            size_t width = (tag & 7) == 1 ? 8 : 4;
            *malformed = in->size < width;
            if (!*malformed) {
                in->data += width;
                in->size -= width;
            }
            break;
        }
        case 2: {
            uint64_t length;
            *malformed = !ReadVarint(in, &length) || length > in->size;
            if (!*malformed) {
                field->bytes.data = in->data;
                field->bytes.size = (size_t)length;
                in->data += length;
                in->size -= length;
            }
            break;
        }
        default:
            *malformed = true;
    }
    return !*malformed;
}

typedef struct {
    Bytes x;
    Bytes y;
    uint64_t hash;
    uint64_t curve;
    uint64_t encoding;
} EcdsaKey;

/* Reads an EcdsaPublicKey message: params (2: hash 1, curve 2, encoding 3), x (3), y (4). */
static bool ReadEcdsaKey(Bytes in, EcdsaKey *key) {
    Field field;
    bool malformed;
    memset(key, 0, sizeof(*key));
    while (NextField(&in, &field, &malformed)) {
        if (field.number == 2) {
            Bytes params = field.bytes;
            Field param;
            while (NextField(&params, &param, &malformed)) {
                if (param.number == 1) key->hash = param.varint;
                if (param.number == 2) key->curve = param.varint;
                if (param.number == 3) key->encoding = param.varint;
            }
            if (malformed) return false;
        } else if (field.number == 3) {
            key->x = field.bytes;
        } else if (field.number == 4) {
            key->y = field.bytes;
        }
    }
    return !malformed;
}

static bool VerifyEcdsa(const EcdsaKey *key, const uint8_t *payload, size_t payloadSize,
                        const uint8_t *signature, size_t signatureSize) {
    if (key->hash != HASH_SHA256 || key->curve != CURVE_NIST_P256 || key->encoding != ENCODING_DER ||
        key->x.size == 0 || key->y.size == 0) {
        return false;
    }
    bool verified = false;
    EC_KEY *ecKey = EC_KEY_new_by_curve_name(NID_X9_62_prime256v1);
    BIGNUM *x = BN_bin2bn(key->x.data, (int)key->x.size, NULL);
    BIGNUM *y = BN_bin2bn(key->y.data, (int)key->y.size, NULL);
    uint8_t digest[SHA256_DIGEST_LENGTH];
    if (ecKey != NULL && x != NULL && y != NULL &&
        EC_KEY_set_public_key_affine_coordinates(ecKey, x, y) == 1 &&
        SHA256(payload, payloadSize, digest) != NULL) {
        verified = ECDSA_verify(0, digest, sizeof(digest), signature, (int)signatureSize, ecKey) == 1;
    }
    BN_free(x);
    BN_free(y);
    EC_KEY_free(ecKey);
    return verified;
}

/* Checks the signature against one Key message: key_data (1), status (2), key_id (3), prefix (4). */
static bool VerifyWithKey(Bytes in, const uint8_t *payload, size_t payloadSize,
                          const uint8_t *signature, size_t signatureSize) {
    Field field;
    bool malformed;
    Bytes keyData = {NULL, 0};
    uint64_t status = 0, keyId = 0, prefixType = 0;
    while (NextField(&in, &field, &malformed)) {
        if (field.number == 1) keyData = field.bytes;
        if (field.number == 2) status = field.varint;
        if (field.number == 3) keyId = field.varint;
        if (field.number == 4) prefixType = field.varint;
    }
    if (malformed || status != KEY_STATUS_ENABLED) {
        return false;
    }

    /* KeyData: type_url (1), value (2). */
    Bytes typeUrl = {NULL, 0}, value = {NULL, 0};
    while (NextField(&keyData, &field, &malformed)) {
        if (field.number == 1) typeUrl = field.bytes;
        if (field.number == 2) value = field.bytes;
    }
    EcdsaKey key;
    if (malformed || typeUrl.size != strlen(kEcdsaPublicKeyUrl) ||
        memcmp(typeUrl.data, kEcdsaPublicKeyUrl, typeUrl.size) != 0 || !ReadEcdsaKey(value, &key)) {
        return false;
    }

    if (prefixType == PREFIX_TINK) {
        const uint8_t prefix[5] = {0x01, (uint8_t)(keyId >> 24), (uint8_t)(keyId >> 16), (uint8_t)(keyId >> 8),
                                   (uint8_t)keyId};
        if (signatureSize <= sizeof(prefix) || memcmp(signature, prefix, sizeof(prefix)) != 0) {
            return false;
        }
        return VerifyEcdsa(&key, payload, payloadSize, signature + sizeof(prefix), signatureSize - sizeof(prefix));
    }
    if (prefixType == PREFIX_RAW) {
        return VerifyEcdsa(&key, payload, payloadSize, signature, signatureSize);
    }
    return false;
}

/* Keyset: primary_key_id (1), key (2, repeated). True when one enabled key verifies. */
__attribute__((visibility("default"))) bool VerifyPublicKey(size_t payloadSize, const uint8_t *payload,
                                                            size_t signatureSize, const uint8_t *signature,
                                                            size_t publicKeySize, const uint8_t *publicKey) {
    if (payload == NULL || signature == NULL || publicKey == NULL) {
        return false;
    }
    Bytes keyset = {publicKey, publicKeySize};
    Field field;
    bool malformed;
    while (NextField(&keyset, &field, &malformed)) {
        if (field.number == 2 && VerifyWithKey(field.bytes, payload, payloadSize, signature, signatureSize)) {
            return true;
        }
    }
    return false;
}
