/* Stand-in for Windows' kernel32.dll under Mono (not the real one): only the two calls that
 * src/Program.cs imports. LoadLibraryW dlopens the library so that the fbclient.dll imports bind
 * to it; SetDllDirectoryW has nothing to do here. */
#include <dlfcn.h>
#include <stdint.h>

/* Mono passes the path as UTF-16 (CharSet.Unicode); Linux wants it as UTF-8. */
void *LoadLibraryW(const uint16_t *caminho)
{
    unsigned char nome[4096];
    int n = 0;
    for (; *caminho && n < (int)sizeof(nome) - 5; caminho++)
    {
        uint32_t c = *caminho;
        if (c >= 0xD800 && c < 0xDC00 && caminho[1] >= 0xDC00 && caminho[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++caminho - 0xDC00);
        if (c < 0x80) nome[n++] = c;
        else if (c < 0x800) { nome[n++] = 0xC0 | c >> 6; nome[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { nome[n++] = 0xE0 | c >> 12; nome[n++] = 0x80 | (c >> 6 & 0x3F); nome[n++] = 0x80 | (c & 0x3F); }
        else { nome[n++] = 0xF0 | c >> 18; nome[n++] = 0x80 | (c >> 12 & 0x3F); nome[n++] = 0x80 | (c >> 6 & 0x3F); nome[n++] = 0x80 | (c & 0x3F); }
    }
    nome[n] = 0;
    return dlopen((const char *)nome, RTLD_NOW | RTLD_GLOBAL);
}

int SetDllDirectoryW(const uint16_t *pasta)
{
    (void)pasta;
    return 1;
}
