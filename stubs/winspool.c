/*
 * Stand-in for the Windows print spooler (winspool.drv) and the slide printer behind it, for
 * machines without either. It exports only the spooler functions PrintLabel calls. A printer name
 * is taken as a path: printer NAME is installed when the file NAME.in exists. Every byte written
 * to the printer is appended to NAME.out, and each read takes up to the asked count of bytes off
 * the front of NAME.in, which holds what the printer would answer.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *in; char *out; } printer;

static char *with_suffix(const char *name, const char *suffix)
{
    char *path = malloc(strlen(name) + strlen(suffix) + 1);
    strcpy(path, name);
    return strcat(path, suffix);
}

int OpenPrinterA(const char *name, printer **handle, void *defaults)
{
    FILE *f;
    (void)defaults;
    *handle = NULL;
    if (name == NULL) return 0;
    char *in = with_suffix(name, ".in");
    if ((f = fopen(in, "rb")) == NULL) { free(in); return 0; }
    fclose(f);
    *handle = malloc(sizeof(printer));
    (*handle)->in = in;
    (*handle)->out = with_suffix(name, ".out");
    return 1;
}

int ClosePrinter(printer *p)
{
    if (p == NULL) return 0;
    free(p->in);
    free(p->out);
    free(p);
    return 1;
}

int StartDocPrinterA(printer *p, int level, void *docInfo) { (void)level; (void)docInfo; return p != NULL; }
int EndDocPrinter(printer *p) { return p != NULL; }
int StartPagePrinter(printer *p) { return p != NULL; }
int EndPagePrinter(printer *p) { return p != NULL; }

int WritePrinter(printer *p, const void *bytes, int count, int *written)
{
    FILE *f = fopen(p->out, "ab");
    *written = 0;
    if (f == NULL) return 0;
    *written = (int)fwrite(bytes, 1, (size_t)count, f);
    fclose(f);
    return *written == count;
}

int ReadPrinter(printer *p, void *buffer, int count, int *read)
{
    FILE *f = fopen(p->in, "rb");
    long size;
    char *rest;
    int ok;
    *read = 0;
    if (f == NULL) return 0;
    *read = (int)fread(buffer, 1, (size_t)count, f);
    fseek(f, 0, SEEK_END);
    size = ftell(f) - *read;
    rest = malloc(size > 0 ? (size_t)size : 1);
    fseek(f, *read, SEEK_SET);
    size = (long)fread(rest, 1, (size_t)size, f);
    fclose(f);
    f = fopen(p->in, "wb");
    ok = f != NULL;
    if (ok) { fwrite(rest, 1, (size_t)size, f); fclose(f); }
    free(rest);
    return ok;
}
