/* Stand-in for the Windows DLL CryptLib.dll, which can't be had here: only the entry point that
   Downloader calls (ordinal #3, GetMD5HashValue), mapped by DSS.UpdateManagerLibrary.dll.config.
   The path comes as UTF-16 and may be a Windows path with '\\' separators, as the library builds
   them; the MD5 itself is computed by libcrypto. */
#include <iconv.h>
#include <stdio.h>
#include <string.h>
#include <openssl/evp.h>

/* dest が NULL の時はハッシュ値の長さだけを返す。ファイルが読めない時は 0 (false) */
int GetMD5HashValue(const unsigned short *path, unsigned char *dest, unsigned int *destCount)
{
    char name[4096] = {0}, buffer[8192];
    size_t length = 0, nameLeft = sizeof(name) - 1;
    char *in = (char *)path, *out = name, *separator;
    iconv_t cd;
    FILE *fp;
    EVP_MD_CTX *ctx;
    size_t converted;
    int ok;

    if (dest == NULL) {
        *destCount = (unsigned int)EVP_MD_size(EVP_md5());
        return 1;
    }
    while (path[length] != 0) {
        length++;
    }
    length *= 2;
    cd = iconv_open("UTF-8", "UTF-16LE");
    if (cd == (iconv_t)-1) {
        return 0;
    }
    converted = iconv(cd, &in, &length, &out, &nameLeft);
    iconv_close(cd);
    if (converted == (size_t)-1) {
        return 0;
    }
    while ((separator = strchr(name, '\\')) != NULL) {
        *separator = '/';
    }
    fp = fopen(name, "rb");
    if (fp == NULL) {
        return 0;
    }
    ctx = EVP_MD_CTX_new();
    ok = EVP_DigestInit_ex(ctx, EVP_md5(), NULL);
    while (ok && (length = fread(buffer, 1, sizeof(buffer), fp)) > 0) {
        ok = EVP_DigestUpdate(ctx, buffer, length);
    }
    ok = ok && !ferror(fp) && EVP_DigestFinal_ex(ctx, dest, destCount);
    EVP_MD_CTX_free(ctx);
    fclose(fp);
    return ok;
}
