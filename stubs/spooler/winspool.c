/* Stand-in for the Windows print spooler (winspool.drv), a device here.
 * Built as libwinspool.drv.so, which Mono loads for DllImport("winspool.drv").
 * A printer is a folder under the folder named by the NORLATIA_SPOOL setting
 * (environment variable); each RAW job is written to <printer>/<job id>.prn.
 * An unknown printer fails OpenPrinterW with ERROR_INVALID_PRINTER_NAME. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PRINTER_NAME 1801

typedef struct { char pasta[4096]; FILE *arquivo; int trabalho; } Impressora;
typedef struct { const uint16_t *nome, *saida, *tipo; } DOC_INFO_1;

/* UTF-16 from the caller to UTF-8 for the file system. */
static void utf8(const uint16_t *s, char *d, size_t max)
{
    size_t n = 0;
    for (; *s && n + 4 < max; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) d[n++] = (char)c;
        else if (c < 0x800) { d[n++] = 0xC0 | (c >> 6); d[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { d[n++] = 0xE0 | (c >> 12); d[n++] = 0x80 | ((c >> 6) & 63); d[n++] = 0x80 | (c & 63); }
        else { d[n++] = 0xF0 | (c >> 18); d[n++] = 0x80 | ((c >> 12) & 63); d[n++] = 0x80 | ((c >> 6) & 63); d[n++] = 0x80 | (c & 63); }
    }
    d[n] = 0;
}

int OpenPrinterW(const uint16_t *nome, Impressora **saida, void *padrao)
{
    char n[2048]; struct stat st; const char *raiz = getenv("NORLATIA_SPOOL");
    *saida = NULL;
    if (!nome || !raiz) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    utf8(nome, n, sizeof n);
    Impressora *p = calloc(1, sizeof *p);
    snprintf(p->pasta, sizeof p->pasta, "%s/%s", raiz, n);
    if (strchr(n, '/') || stat(p->pasta, &st) != 0 || !S_ISDIR(st.st_mode)) { free(p); errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    *saida = p;
    return 1;
}

int StartDocPrinterW(Impressora *p, int nivel, DOC_INFO_1 *doc)
{
    char arquivo[4200]; struct stat st;
    if (!p || p->arquivo) { errno = ERROR_INVALID_HANDLE; return 0; }
    for (p->trabalho = 1;; p->trabalho++) {
        snprintf(arquivo, sizeof arquivo, "%s/%d.prn", p->pasta, p->trabalho);
        if (stat(arquivo, &st) != 0) break;
    }
    if (!(p->arquivo = fopen(arquivo, "wb"))) return 0;
    return p->trabalho;
}

int StartPagePrinter(Impressora *p) { if (!p || !p->arquivo) { errno = ERROR_INVALID_HANDLE; return 0; } return 1; }
int EndPagePrinter(Impressora *p) { if (!p || !p->arquivo) { errno = ERROR_INVALID_HANDLE; return 0; } return fflush(p->arquivo) == 0; }

int WritePrinter(Impressora *p, const void *dados, int tamanho, int *escritos)
{
    *escritos = 0;
    if (!p || !p->arquivo) { errno = ERROR_INVALID_HANDLE; return 0; }
    *escritos = (int)fwrite(dados, 1, (size_t)tamanho, p->arquivo);
    return *escritos > 0;
}

int EndDocPrinter(Impressora *p)
{
    if (!p || !p->arquivo) { errno = ERROR_INVALID_HANDLE; return 0; }
    int ok = fclose(p->arquivo) == 0;
    p->arquivo = NULL;
    return ok;
}

int ClosePrinter(Impressora *p) { if (!p) return 0; if (p->arquivo) fclose(p->arquivo); free(p); return 1; }
