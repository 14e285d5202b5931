/*
 * STAND-IN de MomCore64.dll / MomCore32.dll, el componente de seguridad nativo del fabricante que carga
 * MomCrypto (src/launcher/tools/MomDotNetGuard.cs). No es el real: firma con HMAC-SHA-256 (CNG, bcrypt.dll)
 * y una llave de DESARROLLO, solo para que el launcher funcione en pruebas. Se compila con mingw-w64 de Debian
 * (lo hace PlayGame.csproj) y va embebido en el exe.
 * Cada funcion devuelve 1 si va bien y 0 si el buffer de salida es pequeno (o falla CNG).
 */
#include <windows.h>
#include <bcrypt.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __declspec(dllexport)

static const unsigned char DevKey[] = "MomCore stand-in: llave de desarrollo, no es la del servidor";
#define DEVKEY_LEN (sizeof(DevKey) - 1)

static int Digest(const unsigned char *key, ULONG keyLen, const unsigned char *data, ULONG len, unsigned char out[32])
{
    BCRYPT_ALG_HANDLE alg = NULL;
    BCRYPT_HASH_HANDLE h = NULL;
    int ok = 0;
    if (BCryptOpenAlgorithmProvider(&alg, BCRYPT_SHA256_ALGORITHM, NULL, key ? BCRYPT_ALG_HANDLE_HMAC_FLAG : 0) != 0) return 0;
    if (BCryptCreateHash(alg, &h, NULL, 0, (PUCHAR)key, key ? keyLen : 0, 0) == 0 &&
        BCryptHashData(h, (PUCHAR)data, len, 0) == 0 &&
        BCryptFinishHash(h, out, 32, 0) == 0) ok = 1;
    if (h) BCryptDestroyHash(h);
    BCryptCloseAlgorithmProvider(alg, 0);
    return ok;
}

static void Hex(const unsigned char *b, int n, char *out)
{
    static const char d[] = "0123456789abcdef";
    for (int i = 0; i < n; i++) { out[i * 2] = d[b[i] >> 4]; out[i * 2 + 1] = d[b[i] & 15]; }
    out[n * 2] = 0;
}

/* Hex (64) del HMAC de text con la llave de desarrollo. */
static int HmacHex(const char *text, char out[65])
{
    unsigned char mac[32];
    if (!Digest(DevKey, DEVKEY_LEN, (const unsigned char *)text, (ULONG)strlen(text), mac)) return 0;
    Hex(mac, 32, out);
    return 1;
}

EXPORT int __cdecl MomSelfTest(void)
{
    /* RFC 4231, caso 1 */
    unsigned char key[20], mac[32];
    char hex[65];
    memset(key, 0x0b, sizeof key);
    if (!Digest(key, sizeof key, (const unsigned char *)"Hi There", 8, mac)) return 0;
    Hex(mac, 32, hex);
    return strcmp(hex, "b0344c61d8db38535ca8afceaf0bf12b881dc200c9833da726e9376c2e32cff7") == 0;
}

EXPORT int __cdecl MomKeyId(char *out, int size)
{
    unsigned char sha[32];
    char hex[65];
    if (!out || size < 17 || !Digest(NULL, 0, DevKey, DEVKEY_LEN, sha)) return 0;
    Hex(sha, 32, hex);
    memcpy(out, hex, 16);
    out[16] = 0;
    return 1;
}

EXPORT int __cdecl MomSignMessage(const char *kind, const char *hwid, const char *extra, char *out, int size)
{
    char secs[24], mac[65];
    snprintf(secs, sizeof secs, "%lld", (long long)_time64(NULL));
    size_t len = strlen(kind) + strlen(hwid) + strlen(extra) + strlen(secs) + 4;
    char *text = (char *)malloc(len);
    if (!text) return 0;
    snprintf(text, len, "%s|%s|%s|%s", kind, hwid, extra, secs);
    int ok = HmacHex(text, mac);
    free(text);
    if (!ok || !out || size < (int)(strlen(secs) + 66)) return 0;
    snprintf(out, size, "%s.%s", secs, mac);
    return 1;
}

EXPORT int __cdecl MomAnswer(const char *challenge, unsigned int pid, char *out, int size)
{
    char mac[65];
    size_t len = strlen(challenge) + 16;
    char *text = (char *)malloc(len);
    if (!text) return 0;
    snprintf(text, len, "%s|%u", challenge, pid);
    int ok = HmacHex(text, mac);
    free(text);
    if (!ok || !out || size < 65) return 0;
    memcpy(out, mac, 65);
    return 1;
}

EXPORT int __cdecl MomVerify(const char *text, const char *sig)
{
    char mac[65];
    return text && sig && HmacHex(text, mac) && _stricmp(mac, sig) == 0;
}

EXPORT int __cdecl MomStatus(char *out, int size)
{
    char id[17], line[96];
    if (!MomKeyId(id, sizeof id)) return 0;
    snprintf(line, sizeof line, "MomCore stand-in (desarrollo), clave %s", id);
    if (!out || size < (int)strlen(line) + 1) return 0;
    memcpy(out, line, strlen(line) + 1);
    return 1;
}
